/*
 * Reads the item count of an SAccessItems from the int at byte offset 4.
 */
using svdidata;
partial class Module1
{
    internal unsafe static uint GetAccessItemCount(SAccessItems* A_)
    {
        uint len = ((uint)(((int*)((byte*)A_ + ((ulong)4)))[0]));
        return len;
    }
}
