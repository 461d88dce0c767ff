/*
 * Copies a source range onto the end of a byte buffer and advances the caller's fill count, but
 * only when the bytes fit.
 */
using System.Runtime.InteropServices;
using System.Runtime.CompilerServices;    using System.Security;
partial class Module1
{
    [return: MarshalAs(UnmanagedType.U1)]
    internal unsafe static bool AppendToBuffer(byte* I_source, int I_sourceBytes, byte* I_buffer, int I_maxBufferLen, int* O_bytesInBuffer)
    {
        bool ret_val;
        // The new total must stay below I_maxBufferLen: with 90 bytes used and a max of 100, 10
        // more bytes are refused.
        if (O_bytesInBuffer[0] + I_sourceBytes >= I_maxBufferLen)
        {
            ret_val = false;
        }
        else
        {
            memcpy((void*)(I_buffer + O_bytesInBuffer[0]), (void*)I_source, (uint)I_sourceBytes);
            O_bytesInBuffer[0] = O_bytesInBuffer[0] + I_sourceBytes;
            ret_val = true;
        }
        return ret_val;
    }
 }
