/*
 * Iterator helpers for tExceptionList, the same pattern: each method casts gx to gu, forwards to
 * cvb or cvc, and returns its argument.
 */
using DrvBaseLib;
using std;
partial class Module1
{
    internal unsafe static gx* cub(gx* A_,int _Off)
    {
        cvb((gu*)A_, _Off);
        gx* ret_val = A_;
        return ret_val;
    }
    internal unsafe static gx* cuc(gx* A_,tExceptionList* _Parg,_Container_base0* _Pvector)
    {
        cvc((gu*)A_, _Parg, _Pvector);
        return A_;
    }
}
