/*
 * Provides the same growable-array operations as the day-schedule functions, here for 24-byte
 * tExceptionList elements. At, Size and Capacity divide pointer distances by 24. EmplaceBack
 * either builds the element in spare room and moves the end pointer forward, or passes the value
 * to cvz.
 */
using DrvBaseLib;
using std;
partial class Module1
{
    internal unsafe static tExceptionList* At(gw* A_,uint _Pos)
    {
        // _Pos is not checked; the result is _Pos times 24 past the first element, so _Pos must
        // stay below Size.
        tExceptionList* ret_val = (tExceptionList*)((byte*)dkj((gz*)A_)[0] + (int)(_Pos * 24u));
        return ret_val;
    }
    internal unsafe static uint Capacity(gw* A_)
    {
        uint ret_val = (uint)(((byte*)cud((gz*)A_)[0] - (byte*)cuf((gz*)A_)[0]) / 24);
        return ret_val;
    }
    internal unsafe static uint Size(gw* A_)
    {
        uint ret_val = (uint)(((byte*)cue((gz*)A_)[0] - (byte*)cuf((gz*)A_)[0]) / 24);
        return ret_val;
    }
    internal unsafe static gx* Begin(gw* A_,gx* A_0)
    {
        cuc(A_0, dkj((gz*)A_)[0], (_Container_base0*)cvt(cug((gz*)A_)));
        return A_0;
    }
    internal unsafe static void PushBack(gw* A_,tExceptionList* _Val)
    {
        EmplaceBack(A_, _Val);
    }
    internal unsafe static void EmplaceBack(gw* A_,tExceptionList* _Val)
    {
        if (HasUnusedCapacity(A_))
        {
            EmplaceBackWithUnusedCapacity(A_, cvx(_Val));
        }
        else
        {
            // With no spare room, the end pointer and the value go to cvz, and the returned
            // pointer is ignored.
            tExceptionList* ptr = cvz(A_, dki((gz*)A_)[0], cvx(_Val));
        }
    }
    internal unsafe static void EmplaceBackWithUnusedCapacity(gw* A_,tExceptionList* _Val)
    {
        cvy(cuh((gz*)A_), cvv(dki((gz*)A_)[0]), cvx(_Val));
        cuj(A_, dki((gz*)A_)[0], dki((gz*)A_)[0]);
        tExceptionList** ptr = dki((gz*)A_);
        // The end pointer moves one 24-byte element forward once the element is constructed.
        ptr[0] = (tExceptionList*)((byte*)ptr[0] + 24);
    }
    internal unsafe static void DestroyVector(gw* A_)
    {
        Tidy(A_);
    }
    internal unsafe static gw* ConstructVector(gw* A_)
    {
        cui((gz*)A_);
        return A_;
    }
}
