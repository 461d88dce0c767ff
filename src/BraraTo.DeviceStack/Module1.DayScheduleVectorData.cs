/*
 * Maps the pointer slots behind the day-schedule array functions to fixed offsets of 0, 4 and 8
 * bytes from the base given by dkp or cus, and implements release, allocation and the spare-room
 * test on them. Tidy and Buy set the first, end and third slots to null together before any new
 * block is recorded.
 */
using DrvBaseLib;
using std;
using System.Runtime.InteropServices;
partial class Module1
{
    internal unsafe static tDaySchedules** cup(hd* A_)
    {
        tDaySchedules** ret_val = ((tDaySchedules**)((byte*)dkp(A_) + ((ulong)8)));
        return ret_val;
    }
    internal unsafe static tDaySchedules** cuq(hd* A_)
    {
        tDaySchedules** ret_val = ((tDaySchedules**)((byte*)dkp(A_) + ((ulong)4)));
        return ret_val;
    }
    internal unsafe static tDaySchedules** dkn(hd* A_)
    {
        tDaySchedules** ret_val = ((tDaySchedules**)((byte*)cus(A_) + ((ulong)4)));
        return ret_val;
    }
    internal unsafe static tDaySchedules** cur(hd* A_)
    {
        tDaySchedules** ret_val = ((tDaySchedules**)(dkp(A_)));
        return ret_val;
    }
    internal unsafe static tDaySchedules** dko(hd* A_)
    {
        tDaySchedules** ret_val = ((tDaySchedules**)(cus(A_)));
        return ret_val;
    }
    internal unsafe static he* cus(hd* A_)
    {
        he* ret_val = cvg((hg*)A_);
        return ret_val;
    }
    internal unsafe static hc* cut(hd* A_)
    {
        hc* ret_val = cvh((hg*)A_);
        return ret_val;
    }
    internal unsafe static hc* dkq(hd* A_)
    {
        hc* ret_val = dku((hg*)A_);
        return ret_val;
    }
    internal unsafe static hd* cuu(hd* A_)
    {
        _Zero_then_variadic_args_t _VARIADIC = default(_Zero_then_variadic_args_t);
        cwk((hg*)A_, _VARIADIC);
        return A_;
    }
    internal unsafe static void cuv(gv* A_, tDaySchedules* __ignored0,tDaySchedules* __ignored1) {}
    internal unsafe static void Tidy(gv* A_)
    {
        // cvk runs before the null test, so it is reached even when nothing was ever allocated.
        cvk((hd*)A_);
        if(dko((hd*)A_)[0] != null)
        {
            cvm(A_, dko((hd*)A_)[0], dkn((hd*)A_)[0]);
            // Capacity is read here, before the slots are cleared below, so the release call gets
            // the element count of the live block.
            cvp(dkq((hd*)A_), dko((hd*)A_)[0], Capacity(A_));
            dko((hd*)A_)[0] = null;
            dkn((hd*)A_)[0] = null;
            dkm((hd*)A_)[0] = null;
        }
    }
    [return: MarshalAs(UnmanagedType.U1)]
    internal unsafe static bool Buy(gv* A_, uint _Newcapacity)
    {
        // The slots are cleared first, so a zero request leaves the structure empty and returns
        // false without allocating.
        dko((hd*)A_)[0] = null;
        dkn((hd*)A_)[0] = null;
        dkm((hd*)A_)[0] = null;
        bool ret_val;
        if (_Newcapacity == 0)
        {
            ret_val = false;
        }
        else
        {
            if (_Newcapacity > cvn(A_))
            {
                cvl();
            }
            dko((hd*)A_)[0] = cvo(dkq((hd*)A_), _Newcapacity);
            dkn((hd*)A_)[0] = dko((hd*)A_)[0];
            // The third slot is first plus capacity times 24; for example, capacity 5 puts it 120
            // bytes past first, while end stays at first until elements are added.
            dkm((hd*)A_)[0] = (tDaySchedules*)((byte*)dko((hd*)A_)[0] + ((int)_Newcapacity * 24));
            ret_val = true;
        }
        return ret_val;
    }
    [return: MarshalAs(UnmanagedType.U1)]
    internal unsafe static bool HasUnusedCapacity(gv* A_)
    {
        int ret_val;
        // Spare room exists while the offset-8 slot differs from the offset-4 slot; equal
        // pointers, including both null, mean the array is full.
        if ((cup((hd*)A_)[0] != cuq((hd*)A_)[0]))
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
