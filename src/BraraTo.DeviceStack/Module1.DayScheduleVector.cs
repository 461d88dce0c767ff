using DrvBaseLib;
using std;
partial class Module1
{
    internal unsafe static tDaySchedules* ctr(gv* A_,uint _Pos)
    {
        tDaySchedules* ret_val = (tDaySchedules*)((byte*)dko((hd*)A_)[0] + (int)(_Pos * 24u));
        return ret_val;
    }
    internal unsafe static uint cts(gv* A_)
    {
        uint ret_val = (uint)(((byte*)cup((hd*)A_)[0] - (byte*)cur((hd*)A_)[0]) / 24);
        return ret_val;
    }
    internal unsafe static uint ctt(gv* A_)
    {
        uint ret_val = (uint)(((byte*)cuq((hd*)A_)[0] - (byte*)cur((hd*)A_)[0]) / 24);
        return ret_val;
    }
    internal unsafe static gy* ctu(gv* A_,gy* A_0)
    {
        cun(A_0, dko((hd*)A_)[0], (_Container_base0*)cwa(cus((hd*)A_)));
        return A_0;
    }
    internal unsafe static void ctw(gv* A_,tDaySchedules* _Val)
    {
        ctx(A_, _Val);
    }
    internal unsafe static void ctx(gv* A_,tDaySchedules* _Val)
    {
        if (cuy(A_))
        {
            cty(A_, cwe(_Val));
        }
        else
        {
            tDaySchedules* ptr = cwg(A_, dkn((hd*)A_)[0], cwe(_Val));
        }
    }
    internal unsafe static void cty(gv* A_,tDaySchedules* _Val)
    {
        cwf(dkq((hd*)A_), cwc(dkn((hd*)A_)[0]), cwe(_Val));
        cuv(A_, dkn((hd*)A_)[0], dkn((hd*)A_)[0]);
        tDaySchedules** ptr = dkn((hd*)A_);
        ptr[0] = (tDaySchedules*)((byte*)ptr[0] + 24);
    }
    internal unsafe static void ctz(gv* A_)
    {
        cuw(A_);
    }
    internal unsafe static gv* cua(gv* A_)
    {
        cuu((hd*)A_);
        return A_;
    }
}
