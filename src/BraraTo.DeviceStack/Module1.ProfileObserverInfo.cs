using svdidata;
partial class Module1
{
    internal unsafe static SProfileObserverInfo* csq(SProfileObserverInfo* A_)
    {
        blp((ldbmisc.Block*)((byte*)A_ + ((ulong)4)));
        return A_;
    }
    internal unsafe static void csr(SProfileObserverInfo* A_)
    {
        blq((ldbmisc.Block*)((byte*)A_ + ((ulong)4)));
    }
}
