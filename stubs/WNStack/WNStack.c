/*
 * Stand-in for WNStack.dll, the native WaveNet stack library that WavenetConnector imports.
 * It keeps what is written per phi by appending each write as a line "<phi> <hex>" to the file
 * named by the environment variable WNSTACK_LOG (standard output when unset), answers every read
 * with zero bytes (no upstream record), and answers a sign request with the header bytes followed
 * by the payload bytes, in memory from malloc (the caller frees it with Marshal.FreeHGlobal).
 * Build: gcc -shared -fPIC -o <app folder>/WNStack.dll stubs/WNStack/WNStack.c
 */
#include <stdio.h>
#include <stdlib.h>
#include <string.h>
#include <stdint.h>

#define DATA_BUFFER_SIZE 150

typedef struct
{
    uint32_t Phi;
    uint32_t Slot;
    uint32_t Size;
    uint8_t Data[DATA_BUFFER_SIZE];
} ReadPacketData;

typedef struct
{
    uint32_t Phi;
    uint32_t Size;
    uint8_t Data[DATA_BUFFER_SIZE];
} SendPacketData;

static int vnObject;

void *WNAppCreate(void)
{
    return calloc(1, sizeof(int));
}

int WNAppStart(void *context)
{
    return 0;
}

int WNAppStop(void *context)
{
    return 0;
}

int WNAppDestroy(void *context)
{
    free(context);
    return 0;
}

void *VNCreateObj(void *context)
{
    return &vnObject;
}

int VNDestroyObj(void *context, void *obj)
{
    return 0;
}

int VNSendPacket(void *context, void *obj, SendPacketData *sendData)
{
    const char *path = getenv("WNSTACK_LOG");
    FILE *log = path ? fopen(path, "a") : stdout;
    uint32_t i;
    if (!log)
        return 1;
    fprintf(log, "%u ", sendData->Phi);
    for (i = 0; i < sendData->Size && i < DATA_BUFFER_SIZE; i++)
        fprintf(log, "%02X", sendData->Data[i]);
    fprintf(log, "\n");
    if (path)
        fclose(log);
    else
        fflush(log);
    return 0;
}

int VNReadPacket(void *context, void *obj, ReadPacketData *readData)
{
    readData->Size = 0;
    memset(readData->Data, 0, DATA_BUFFER_SIZE);
    return 0;
}

int VNExchangePacket(void *context, void *obj, int method, ReadPacketData *exchangeData)
{
    return 0;
}

int VNSignPacket(void *context, void *obj, int phi, int dataSet, int hdrSize, const uint8_t *hdrData,
                 int pldSize, const uint8_t *pldData, int *rplSize, uint8_t **rplData)
{
    *rplSize = hdrSize + pldSize;
    *rplData = malloc(*rplSize);
    memcpy(*rplData, hdrData, hdrSize);
    memcpy(*rplData + hdrSize, pldData, pldSize);
    return 0;
}
