/*
 * Low-level helpers for tExceptionList storage with 24-byte elements. They cover pointer casts
 * between container views, advancing and binding iterators, and reaching a field past cug's
 * result. Release is by a byte size computed from an element count.
 */
using DrvBaseLib;
using std;
partial class Module1
{
    internal unsafe static ha* cuz(hf* A_)
    {
        ha* ret_val = (ha*)(A_);
        return ret_val;
    }
    internal unsafe static hb* cva(hf* A_)
    {
        hb* ret_val = (hb*)(A_);
        return ret_val;
    }
    internal unsafe static gu* cvb(gu* A_,int _Off)
    {
        cvq(A_, _Off);
        *(byte**)A_ = *(byte**)A_ + _Off * 24;
        gu* ret_val = A_;
        return ret_val;
    }
    internal unsafe static gu* cvc(gu* A_,tExceptionList* _Parg,_Container_base0* _Pvector)
    {
        *(tExceptionList**)A_ = _Parg;
        crf((_Iterator_base0*)A_, (void*)_Pvector);
        return A_;
    }
    internal unsafe static tExceptionList** dkh(gz* A_)
    {
        // Result points 8 bytes past the address cug returns for A_.
        tExceptionList** ret_val = ((tExceptionList**)((byte*)cug(A_) + ((ulong)8)));
        return ret_val;
    }
    internal unsafe static ha* dkk(gz* A_)
    {
        ha* ret_val = dkr((hf*)A_);
        return ret_val;
    }
    internal unsafe static void cvd(gz* A_)
    {
        biv((_Container_base0*)cug(A_));
    }
    internal unsafe static void cve(gw* A_,tExceptionList* _First,tExceptionList* _Last)
    {
        cwl(_First, _Last, cuh((gz*)A_));
    }
    internal unsafe static void cvf(hb* A_,tExceptionList* _Ptr,uint _Count)
    {
        // Byte size passed to bkg is _Count times the 24-byte element size, the same stride cvb
        // uses.
        bkg(((void*)_Ptr), _Count * ((uint)24));
    }
}
