using DrvBaseLib;
using std;
partial class Module1
{
    internal unsafe static tExceptionList* ctg(gw* A_,uint _Pos)
    {
        tExceptionList* ret_val = (tExceptionList*)((byte*)dkj((gz*)A_)[0] + (int)(_Pos * 24u));
        return ret_val;
    }
    internal unsafe static uint cth(gw* A_)
    {
        uint ret_val = (uint)(((byte*)cud((gz*)A_)[0] - (byte*)cuf((gz*)A_)[0]) / 24);
        return ret_val;
    }
    internal unsafe static uint cti(gw* A_)
    {
        uint ret_val = (uint)(((byte*)cue((gz*)A_)[0] - (byte*)cuf((gz*)A_)[0]) / 24);
        return ret_val;
    }
    internal unsafe static gx* ctj(gw* A_,gx* A_0)
    {
        cuc(A_0, dkj((gz*)A_)[0], (_Container_base0*)cvt(cug((gz*)A_)));
        return A_0;
    }
    internal unsafe static void ctl(gw* A_,tExceptionList* _Val)
    {
        ctm(A_, _Val);
    }
    internal unsafe static void ctm(gw* A_,tExceptionList* _Val)
    {
        if (cul(A_))
        {
            ctn(A_, cvx(_Val));
        }
        else
        {
            tExceptionList* ptr = cvz(A_, dki((gz*)A_)[0], cvx(_Val));
        }
    }
    internal unsafe static void ctn(gw* A_,tExceptionList* _Val)
    {
        cvy(cuh((gz*)A_), cvv(dki((gz*)A_)[0]), cvx(_Val));
        cuj(A_, dki((gz*)A_)[0], dki((gz*)A_)[0]);
        tExceptionList** ptr = dki((gz*)A_);
        ptr[0] = (tExceptionList*)((byte*)ptr[0] + 24);
    }
    internal unsafe static void cto(gw* A_)
    {
        cuk(A_);
    }
    internal unsafe static gw* ctp(gw* A_)
    {
        cui((gz*)A_);
        return A_;
    }
}
