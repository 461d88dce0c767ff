/*
 * Iterator helpers for tDaySchedules. cum advances by an offset and cun binds an element pointer,
 * each by casting to gt and forwarding. cuo returns its first argument.
 */
using DrvBaseLib;
using std;
partial class Module1
{
    internal unsafe static gy* cum(gy* A_,int _Off)
    {
        cvi((gt*)A_, _Off);
        gy* ret_val = A_;
        return ret_val;
    }
    internal unsafe static gy* cun(gy* A_,tDaySchedules* _Parg,_Container_base0* _Pvector)
    {
        cvj((gt*)A_, _Parg, _Pvector);
        return A_;
    }
    internal unsafe static hc* cuo(hc* A_,hc* _Al)
    {
        hc* ret_val = A_;
        return ret_val;
    }
}
