/*
 * Maps the pointer slots used by the exception-list functions to offsets 0, 4 and 8 from the base
 * returned by dkk or cug, and provides the release and spare-room checks. Tidy hands the block
 * back through cvf and then clears the first, end and third slots together.
 */
using DrvBaseLib;
using std;
using System.Runtime.InteropServices;
partial class Module1
{
    internal unsafe static tExceptionList** cud(gz* A_)
    {
        tExceptionList** ret_val = ((tExceptionList**)((byte*)dkk(A_) + ((ulong)8)));
        return ret_val;
    }
    internal unsafe static tExceptionList** cue(gz* A_)
    {
        tExceptionList** ret_val = ((tExceptionList**)((byte*)dkk(A_) + ((ulong)4)));
        return ret_val;
    }
    internal unsafe static tExceptionList** dki(gz* A_)
    {
        tExceptionList** ret_val = ((tExceptionList**)((byte*)cug(A_) + ((ulong)4)));
        return ret_val;
    }
    internal unsafe static tExceptionList** cuf(gz* A_)
    {
        tExceptionList** ret_val = ((tExceptionList**)(dkk(A_)));
        return ret_val;
    }
    internal unsafe static tExceptionList** dkj(gz* A_)
    {
        tExceptionList** ret_val = ((tExceptionList**)(cug(A_)));
        return ret_val;
    }
    internal unsafe static ha* cug(gz* A_)
    {
        ha* ret_val = cuz((hf*)A_);
        return ret_val;
    }
    internal unsafe static hb* cuh(gz* A_)
    {
        hb* ret_val = cva((hf*)A_);
        return ret_val;
    }
    internal unsafe static gz* cui(gz* A_)
    {
        _Zero_then_variadic_args_t _VARIADIC = default(_Zero_then_variadic_args_t);
        cwj((hf*)A_, _VARIADIC);
        return A_;
    }
    internal unsafe static void cuj(gw* A_, tExceptionList* __ignored0,tExceptionList* __ignored1) {}
    internal unsafe static void Tidy(gw* A_)
    {
        // cvd runs every time; the cleanup below happens only when the first-element slot is
        // non-null.
        cvd((gz*)A_);
        if(dkj((gz*)A_)[0] != null)
        {
            cve(A_, dkj((gz*)A_)[0], dki((gz*)A_)[0]);
            // Capacity is taken before the slots are set to null, so cvf receives the element
            // count of the block being released; for example, an offset-8 slot 96 bytes past first
            // gives 4.
            cvf(cuh((gz*)A_), dkj((gz*)A_)[0], Capacity(A_));
            dkj((gz*)A_)[0] = null;
            dki((gz*)A_)[0] = null;
            dkh((gz*)A_)[0] = null;
        }
    }
    [return: MarshalAs(UnmanagedType.U1)]
    internal unsafe static bool HasUnusedCapacity(gw* A_)
    {
        int ret_val;
        // True while the offset-8 slot differs from the offset-4 slot; when both are equal,
        // including both null, EmplaceBack takes the cvz path.
        if ((cud((gz*)A_)[0] != cue((gz*)A_)[0]))
        {
            ret_val = 1;
        }
        else
        {
            ret_val = 0;
        }
        return ret_val != 0;
    }
}
