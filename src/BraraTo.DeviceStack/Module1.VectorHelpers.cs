/*
 * Container plumbing for tDaySchedules vectors, plus pass-through helpers that the exception-list
 * code also calls. Views such as hc, he and hg are one address reinterpreted. Iterators keep an
 * element pointer in their first field, and cvi moves it in 24-byte steps. cvo allocates a block
 * sized by cwn, and cvp releases one by passing count times 24 bytes to bkg.
 */
using DrvBaseLib;
using std;
partial class Module1
{
    internal unsafe static he* cvg(hg* A_)
    {
        he* ret_val = (he*)(A_);
        return ret_val;
    }
    internal unsafe static hc* cvh(hg* A_)
    {
        hc* ret_val = (hc*)(A_);
        return ret_val;
    }
    internal unsafe static hc* dku(hg* A_)
    {
        hc* ret_val = (hc*)(A_);
        return ret_val;
    }
    internal unsafe static gt* cvi(gt* A_,int _Off)
    {
        cvr(A_, _Off);
        *(byte**)A_ = *(byte**)A_ + _Off * 24;
        gt* ret_val = A_;
        return ret_val;
    }
    internal unsafe static gt* cvj(gt* A_,tDaySchedules* _Parg,_Container_base0* _Pvector)
    {
        *(tDaySchedules**)A_ = _Parg;
        crf((_Iterator_base0*)A_, (void*)_Pvector);
        return A_;
    }
    internal unsafe static tDaySchedules** dkm(hd* A_)
    {
        // Address of the field 8 bytes past the result of cus(A_).
        tDaySchedules** ret_val = ((tDaySchedules**)((byte*)cus(A_) + ((ulong)8)));
        return ret_val;
    }
    internal unsafe static he* dkp(hd* A_)
    {
        he* ret_val = dkt((hg*)A_);
        return ret_val;
    }
    internal unsafe static void cvk(hd* A_)
    {
        biv((_Container_base0*)cus(A_));
    }
    internal unsafe static void cvm(gv* A_,tDaySchedules* _First,tDaySchedules* _Last)
    {
        cwm(_First, _Last, dkq((hd*)A_));
    }
    internal unsafe static tDaySchedules* cvo(hc* A_,uint _Count)
    {
        // cwn turns the count into a byte size, clamped to uint.MaxValue for oversize counts, and
        // bkf receives that size.
        tDaySchedules* ret_val = ((tDaySchedules*)(bkf(cwn(_Count))));
        return ret_val;
    }
    internal unsafe static void cvp(hc* A_,tDaySchedules* _Ptr,uint _Count)
    {
        bkg(((void*)_Ptr), _Count * ((uint)24));
    }
    internal unsafe static ha* dkr(hf* A_)
    {
        ha* ret_val = (ha*)(A_);
        return ret_val;
    }
    /// <summary>
    /// Empty range-check hook for exception-list iterators, so cvb performs no bounds test.
    /// </summary>
    internal unsafe static void cvq(gu* A_,int _Off) {}
    internal unsafe static he* dkt(hg* A_)
    {
        he* ret_val = (he*)(A_);
        return ret_val;
    }
    internal unsafe static void cvr(gt* A_,int _Off) {}
    internal unsafe static uint cvs(hc* A_)
    {
        // Largest element count whose 24-byte size still fits in a uint; cwn uses the same limit.
        uint ret_val = ((uint)178956970);
        return ret_val;
    }
    internal unsafe static ha* cvt(ha* _Val)
    {
        ha* ret_val = _Val;
        return ret_val;
    }
    internal unsafe static tExceptionList* cvv(tExceptionList* _Ptr)
    {
        tExceptionList* ret_val = _Ptr;
        return ret_val;
    }
    internal unsafe static void cvw(hb* _0, tExceptionList* __ignored1) {}
    internal unsafe static tExceptionList* cvx(tExceptionList* _Arg)
    {
        tExceptionList* ret_val = _Arg;
        return ret_val;
    }
    internal unsafe static he* cwa(he* _Val)
    {
        he* ret_val = _Val;
        return ret_val;
    }
    internal unsafe static tDaySchedules* cwc(tDaySchedules* _Ptr)
    {
        tDaySchedules* ret_val = _Ptr;
        return ret_val;
    }
    internal unsafe static void cwd(hc* _0, tDaySchedules* __ignored1) {}
    internal unsafe static tDaySchedules* cwe(tDaySchedules* _Arg)
    {
        tDaySchedules* ret_val = _Arg;
        return ret_val;
    }
    internal unsafe static hd* cwh(hd* A_,hc* _Al)
    {
        _One_then_variadic_args_t _VARIADIC = default(_One_then_variadic_args_t);
        // Builds the hg at A_ from the one-then-variadic tag and the value cxk derives from _Al.
        cxl((hg*)A_, _VARIADIC, cxk(_Al));
        hd* ret_val = A_;
        return ret_val;
    }
    internal unsafe static tDaySchedules* cwi(gv* A_,tDaySchedules* _First,tDaySchedules* _Last,tDaySchedules* _Dest)
    {
        // Passes the range, the destination and dkq's result for this container to cxm, and
        // returns whatever cxm returns.
        tDaySchedules* ret_val = cxm(_First, _Last, _Dest, dkq((hd*)A_));
        return ret_val;
    }
    internal unsafe static hf* cwj(hf* A_, _Zero_then_variadic_args_t __ignored1)
    {
        cww((hb*)A_);
        cwo((ha*)A_);
        hf* ret_val = A_;
        return ret_val;
    }
    internal unsafe static hg* cwk(hg* A_, _Zero_then_variadic_args_t __ignored1)
    {
        // hc and he share hg's address, so both initializers run on the same pointer, hc first.
        cxc((hc*)A_);
        cwx((he*)A_);
        hg* ret_val = A_;
        return ret_val;
    }
    internal static uint cwn(uint _Count)
    {
        uint _Size;
        uint ret_val;
        uint _Maxsize = ((uint)178956970);
        // Byte size is count times 24; for example, 10 elements need 240 bytes.
        _Size = _Count * ((uint)24);
        // Counts above 178956970 would wrap: 178956971 * 24 overflows to 8, so the size is forced
        // to uint.MaxValue. The limit itself gives 4294967280, which still fits.
        if (_Maxsize < _Count)
            _Size = uint.MaxValue;
        ret_val = _Size;
        return ret_val;
    }
}
