/*
 * Treats A_ as a growable array of 24-byte tDaySchedules elements reached through pointer slots.
 * At, Size and Capacity do arithmetic on those slots. EmplaceBack either builds the new element in
 * spare room and moves the end pointer, or hands the value to cwg. ConstructVector sets the
 * structure up, and DestroyVector releases it through Tidy.
 */
using DrvBaseLib;
using std;
partial class Module1
{
    internal unsafe static tDaySchedules* At(gv* A_,uint _Pos)
    {
        // _Pos is not checked; it is scaled by the 24-byte stride from the first element, so
        // position 3 lands 72 bytes past it and callers must keep _Pos below Size.
        tDaySchedules* ret_val = (tDaySchedules*)((byte*)dko((hd*)A_)[0] + (int)(_Pos * 24u));
        return ret_val;
    }
    internal unsafe static uint Capacity(gv* A_)
    {
        // Takes the byte distance from the offset-0 slot to the offset-8 slot and divides by 24;
        // for example, 240 bytes gives 10.
        uint ret_val = (uint)(((byte*)cup((hd*)A_)[0] - (byte*)cur((hd*)A_)[0]) / 24);
        return ret_val;
    }
    internal unsafe static uint Size(gv* A_)
    {
        uint ret_val = (uint)(((byte*)cuq((hd*)A_)[0] - (byte*)cur((hd*)A_)[0]) / 24);
        return ret_val;
    }
    internal unsafe static gy* Begin(gv* A_,gy* A_0)
    {
        cun(A_0, dko((hd*)A_)[0], (_Container_base0*)cwa(cus((hd*)A_)));
        return A_0;
    }
    internal unsafe static void PushBack(gv* A_,tDaySchedules* _Val)
    {
        EmplaceBack(A_, _Val);
    }
    internal unsafe static void EmplaceBack(gv* A_,tDaySchedules* _Val)
    {
        if (HasUnusedCapacity(A_))
        {
            EmplaceBackWithUnusedCapacity(A_, cwe(_Val));
        }
        else
        {
            // With no spare room, the end pointer and the value go to cwg, and the pointer it
            // returns is not used.
            tDaySchedules* ptr = cwg(A_, dkn((hd*)A_)[0], cwe(_Val));
        }
    }
    internal unsafe static void EmplaceBackWithUnusedCapacity(gv* A_,tDaySchedules* _Val)
    {
        cwf(dkq((hd*)A_), cwc(dkn((hd*)A_)[0]), cwe(_Val));
        cuv(A_, dkn((hd*)A_)[0], dkn((hd*)A_)[0]);
        tDaySchedules** ptr = dkn((hd*)A_);
        // Moves the end pointer one 24-byte element forward once the new element is written.
        ptr[0] = (tDaySchedules*)((byte*)ptr[0] + 24);
    }
    internal unsafe static void DestroyVector(gv* A_)
    {
        Tidy(A_);
    }
    internal unsafe static gv* ConstructVector(gv* A_)
    {
        cuu((hd*)A_);
        return A_;
    }
}
