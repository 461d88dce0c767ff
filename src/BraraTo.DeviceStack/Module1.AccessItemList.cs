/*
 * Returns the SAccessItem array pointer stored as an int at byte offset 12.
 */
using svdidata;
partial class Module1
{
    internal unsafe static SAccessItem* GetAccessItemList(SAccessItems* A_)
    {
        SAccessItem* itemList = ((SAccessItem*)(((int*)((byte*)A_ + ((ulong)12)))[0]));
        return itemList;
    }
}
