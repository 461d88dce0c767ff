partial class Module1
{
    /// <summary>
    /// Packs a list of bools, one per byte, into ints with the least significant bit first, and
    /// flags each output byte whose bits differ between oldL and newL.
    /// </summary>
    internal unsafe static void BitListToBytes(bool* oldL,bool* newL,int* newM,bool* diff_in_Byte,int bits,int offsetBits)
    {
        int z = 0;
        int num2 = 0;
        int num3 = 0;
        int num4 = 0;
        bool flagsChanged = false;
        num4 = offsetBits;
        // Runs from offsetBits through offsetBits + bits + 8 inclusive; bits 1,0,1,1 from the
        // start give 1 + 4 + 8 = 13.
        while (num4 <= offsetBits + bits + 8)
        {
            if (((byte*)newL)[num4] != 0)
            {
                num2 = ((int)(num2 + ((int)(double)pow(2f, num3))));
            }
            if (((byte*)oldL)[num4] != ((byte*)newL)[num4])
            {
                flagsChanged = true;
            }
            num3++;
            if (num3 == 8)
            {
                newM[z] = num2;
                if (flagsChanged)
                {
                    // Entries are only ever set true, so diff_in_Byte must start cleared.
                    diff_in_Byte[z] = true;
                }
                flagsChanged = false;
                z++;
                num3 = 0;
                num2 = 0;
            }
            num4++;
        }
        // Stores the trailing partial byte after the loop.
        newM[z] = num2;
        if (flagsChanged)
        {
            diff_in_Byte[z] = true;
        }
    }
}
