partial class Module1
{
    /// <summary>
    /// Compares count bytes of both buffers from offsetBits on, and calls css at most once per
    /// 256-entry group counted from baseAddr*8, only when a byte in that group differs.
    /// </summary>
    internal unsafe static void MarkChangedBlocks(bool* oldP,bool* newP,int baseAddr,int offsetBits,int count,int Z)
    {
        bool blockChanged = false;
        int i = 0;
        while (i < count)
        {
            if (((byte*)oldP)[i + offsetBits] != ((byte*)newP)[i + offsetBits])
            {
                blockChanged = true;
            }
            if ((((baseAddr * 8 + i)%256)) == 255 || i == count - 1)
            {
                // Example: baseAddr 0 and i 255 give (31 + 0) / 32 = block 0; the flag then resets
                // so the next group starts clean.
                int blockno = ((i / 8 + baseAddr) / 32);
                if (blockChanged)
                {
                    css((ushort) blockno, Z);
                }
                blockChanged = false;
            }
            i++;
        }
    }
}
