/*
 * Groups nearby indices into blocks across calls, keeping its state in lastInd, blockStart and
 * firstID. An index more than 4 past the previous one closes the block from blockStart to lastInd.
 * That block's values are written as hex at EEAdr + blockStart, through dbl when handle is
 * positive or dbj otherwise, and the current index opens the next block.
 */
using DrvBaseLib;
partial class Module1
{
    internal unsafe static int WriteEaBlock(int handle,int* value,int index,int* lastInd,int* blockStart,cEA* EA,int EEAdr,int* firstID,ref string writtenBytes,int Z)
{
    string text = null;
    text = "";
    writtenBytes = "";
    int num = index - lastInd[0];
        int result;
        if (blockStart[0] < 0)
        {
            int numCode = cib(-2) + 1;
            blockStart[0] = index;
            result = numCode;
        }
        else if (num > 4)
        {
            // Example: blockStart 10, lastInd 13 and index 20 give a gap of 7, so values 10 to 13
            // are flushed (counter 4), firstID becomes 80 and index 20 starts the next block.
            int counter = lastInd[0] - blockStart[0] + 1;
            int i = blockStart[0];
            while (i < blockStart[0] + counter)
            {
                text = (text + IntToHexLE(value[i],2));
                i++;
            }
            int numCode = cib(-2) + 1;
            if (handle > 0)
            {
                // Nothing is written, and writtenBytes stays empty, unless EEAdr is positive.
                if (EEAdr > 0 && counter > 0)
                {
                    dbl(EA, handle, EEAdr + (*blockStart), text, Z);
                    writtenBytes = text;
                }
            }
            else if (EEAdr > 0 && counter > 0)
            {
                dbj(EA, EEAdr + (*blockStart), text);
                writtenBytes = text;
            }
            firstID[0] = blockStart[0] * 8;
            blockStart[0] = index;
            result = numCode;
        }
        else
        {
            result = num;
        }
        lastInd[0] = index;
        return result;
    }
}
