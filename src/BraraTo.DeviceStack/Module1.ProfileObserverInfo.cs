/*
 * Construct and destroy run blp and blq on the block that starts four bytes into the observer
 * record; construct returns the same pointer.
 */
using svdidata;
partial class Module1
{
    internal unsafe static SProfileObserverInfo* ConstructProfileObserverInfo(SProfileObserverInfo* A_)
    {
        blp((ldbmisc.Block*)((byte*)A_ + ((ulong)4)));
        return A_;
    }
    internal unsafe static void DestroyProfileObserverInfo(SProfileObserverInfo* A_)
    {
        blq((ldbmisc.Block*)((byte*)A_ + ((ulong)4)));
    }
}
