/*
 * Low-level helpers that work on raw memory at fixed byte offsets: growable arrays of 24-byte
 * tExceptionList and tDaySchedules elements, string encoding of int arrays through IntToHexLE into
 * a cEA, a bounded table of SPSData property records, searches over read-atom and read-portion
 * arrays, and block-space accounting for a cEA. All cEA state is reached through the Ea offsets.
 * InitEa sets defaults. Each mode or size setter stores its value and then runs ResetEa, so the
 * data string and the bytes-left count start over. dbg, dbh and AppendEaSeparator then consume
 * that count and mark block breaks with '#'. A cPropertiesStates is built by
 * ConstructPropertiesStates, filled record by record through InitPSData by the Add calls, and
 * handed to dau by WritePropertyStates.
 */
using System;
using static Module1;
using static boz;
using static bvt;
using static cfm;
using static ct;
using static cvr;
using static cvz;
using static dlf;
using static dlg;

internal partial class Module1
{
    /// <summary>
    /// Byte offsets into a cEA; offset 0 is the count of bytes still free in the current block,
    /// which dbg and dbh decrement and reset to EaBlockSize.
    /// </summary>
    private const int EaBytesLeft = 0;
    private const int EaData = 4;
    private const int EaWrLeadIn = 8;
    private const int EaOffsetInPs = 12;
    private const int EaWrLeadInCount = 16;
    private const int EaBlockSize = 24;
    private const int EaPsBlockSize = 28;
    private const int EaWrType = 32;
    private const int EaOpMode = 36;
    private const int EaTransMode = 40;
    private const int EaManWritten = 48;
    private const int EaHaveManW = 49;
    private const int EaHaveManR = 50;
    private const int EaHandle = 52;
    private const int EaWrCountTotal = 56;
    private const int EaWrLog = 4064;

    /// <summary>
    /// Byte offsets into cPropertiesStates: offset 0 holds Z, and PsBuffer points to the record
    /// array. PsBufPointers holds 1000 four-byte pointers (8 to 4008) and PsBufSizes holds 1000
    /// length bytes (4008 to 5008), which is why ConstructPropertiesStates caps maxCount at 1000.
    /// </summary>
    private const int PsBuffer = 4;
    private const int PsBufPointers = 8;
    private const int PsBufSizes = 4008;
    private const int PsMaxCount = 5008;
    private const int PsCount = 5012;
    private const int PsDataSize = 232;

    /// <summary>
    /// Offsets inside one SPSData record of PsDataSize bytes; offset 0 holds the token, and the
    /// value area runs 128 bytes from SpsValue up to SpsLength.
    /// </summary>
    private const int SpsFlag1 = 4;
    private const int SpsFlag2 = 5;
    private const int SpsIsAscii = 6;
    private const int SpsValue = 8;
    private const int SpsLength = 136;
    private const int SpsIsSigned = 137;
    private const int SpsIsState = 138;
    private const int SpsIsAdvUserLevel = 139;
    private const int SpsMax = 144;
    private const int SpsMin = 148;
    private const int SpsInstance = 220;

    /// <summary>
    /// Read atoms are 28-byte records with handle, offset and length ints; read portions are
    /// 12-byte records with the handle at offset 0.
    /// </summary>
    private const int ReadAtomSize = 28;
    private const int ReadAtomHandle = 8;
    private const int ReadAtomOffset = 16;
    private const int ReadAtomLength = 20;
    private const int ReadPortionSize = 12;

    /// <summary>
    /// Zeroes the first three 32-bit words at self and returns the same pointer.
    /// </summary>
    internal static unsafe std.ha* cwo(std.ha* self)
    {
        *(int*)self = 0;
        *(int*)((byte*)self + 4) = 0;
        *(int*)((byte*)self + 8) = 0;
        return self;
    }
    /// <summary>
    /// Replaces the storage of a vector of 24-byte elements. If a buffer exists, cve gets the old
    /// first and last pointers and cvf gets the first pointer and Capacity. Then the first, last
    /// and end words are rewritten; for example _Newsize 3 puts the last pointer 72 bytes past
    /// _Newvec.
    /// </summary>
    internal static unsafe void ChangeArray(std.gw* vector, DrvBaseLib.tExceptionList* _Newvec, uint _Newsize, uint _Newcapacity)
    {
        // The vector and its data header share one address; dkj, dki and dkh locate the words that
        // end up holding the first, last and end pointers.
        std.gz* data = (std.gz*)vector;
        cvd(data);
        // A zero first pointer means no buffer has been set yet, so nothing is passed to cve or
        // cvf.
        if (*(int*)dkj(data) != 0)
        {
            cve(vector, *(int*)dkj(data), *(int*)dki(data));
            cvf(cuh(data), *(int*)dkj(data), Capacity(vector));
        }
        *(int*)dkj(data) = (int)_Newvec;
        *(int*)dki(data) = (int)((byte*)_Newvec + (int)_Newsize * 24);
        *(int*)dkh(data) = (int)((byte*)_Newvec + (int)_Newcapacity * 24);
    }
    /// <summary>
    /// Grows capacity by half, or to _Newsize if that is larger. For example, capacity 10 gives 15
    /// for _Newsize 11 and 20 for _Newsize 20.
    /// </summary>
    internal static unsafe uint CalculateGrowth(std.gw* vector, uint _Newsize)
    {
        uint newCapacity;
        uint capacity = Capacity(vector);
        // The test is written as capacity > limit - capacity/2 so that it cannot overflow; when
        // growing by half would pass cwu's limit, only the requested size is used.
        if (capacity > cwu(vector) - capacity / 2u)
        {
            newCapacity = _Newsize;
        }
        else
        {
            uint grown = capacity + capacity / 2u;
            if (grown < _Newsize)
            {
                newCapacity = _Newsize;
            }
            else
            {
                newCapacity = grown;
            }
        }
        return newCapacity;
    }
    /// <summary>
    /// Forwards the range copy to cxq together with cuh's result for this vector and returns where
    /// cxq stopped.
    /// </summary>
    internal static unsafe DrvBaseLib.tExceptionList* cwt(std.gw* vector, DrvBaseLib.tExceptionList* _First, DrvBaseLib.tExceptionList* _Last, DrvBaseLib.tExceptionList* _Dest)
    {
        DrvBaseLib.tExceptionList* result = cxq(_First, _Last, _Dest, cuh((std.gz*)vector));
        return result;
    }
    /// <summary>
    /// Obtains storage for _Count elements from bkf, sized by cwn(_Count).
    /// </summary>
    internal static unsafe DrvBaseLib.tExceptionList* cwv(std.hb* allocator, uint _Count)
    {
        DrvBaseLib.tExceptionList* result = (DrvBaseLib.tExceptionList*)bkf(cwn(_Count));
        return result;
    }
    internal static unsafe std.hb* cww(std.hb* self)
    {
        return self;
    }
    /// <summary>
    /// Same three-word zeroing as cwo, applied to a std.he header.
    /// </summary>
    internal static unsafe std.he* cwx(std.he* self)
    {
        *(int*)self = 0;
        *(int*)((byte*)self + 4) = 0;
        *(int*)((byte*)self + 8) = 0;
        return self;
    }
    /// <summary>
    /// Same storage swap as the tExceptionList overload, using cvk, cvm and cvp, with 24-byte
    /// tDaySchedules elements.
    /// </summary>
    internal static unsafe void ChangeArray(std.gv* vector, DrvBaseLib.tDaySchedules* _Newvec, uint _Newsize, uint _Newcapacity)
    {
        std.hd* data = (std.hd*)vector;
        cvk(data);
        if (*(int*)dko(data) != 0)
        {
            cvm(vector, *(int*)dko(data), *(int*)dkn(data));
            cvp(dkq(data), *(int*)dko(data), Capacity(vector));
        }
        *(int*)dko(data) = (int)_Newvec;
        *(int*)dkn(data) = (int)((byte*)_Newvec + (int)_Newsize * 24);
        *(int*)dkm(data) = (int)((byte*)_Newvec + (int)_Newcapacity * 24);
    }
    /// <summary>
    /// Same half-again growth rule as the tExceptionList overload, bounded by cvn instead of cwu.
    /// </summary>
    internal static unsafe uint CalculateGrowth(std.gv* vector, uint _Newsize)
    {
        uint newCapacity;
        uint capacity = Capacity(vector);
        if (capacity > cvn(vector) - capacity / 2u)
        {
            newCapacity = _Newsize;
        }
        else
        {
            uint grown = capacity + capacity / 2u;
            if (grown < _Newsize)
            {
                newCapacity = _Newsize;
            }
            else
            {
                newCapacity = grown;
            }
        }
        return newCapacity;
    }
    /// <summary>
    /// Forwards the range copy to cxs together with dkq's result for this vector.
    /// </summary>
    internal static unsafe DrvBaseLib.tDaySchedules* cxb(std.gv* vector, DrvBaseLib.tDaySchedules* _First, DrvBaseLib.tDaySchedules* _Last, DrvBaseLib.tDaySchedules* _Dest)
    {
        DrvBaseLib.tDaySchedules* result = cxs(_First, _Last, _Dest, dkq((std.hd*)vector));
        return result;
    }
    internal static unsafe std.hc* cxc(std.hc* self)
    {
        return self;
    }
    /// <summary>
    /// Fixed element-count limit; 178956970 elements of 24 bytes take 4294967280 bytes, just under
    /// 2^32.
    /// </summary>
    internal static unsafe uint cxd(std.hb* allocator)
    {
        uint maxCount = 178956970u;
        return maxCount;
    }
    /// <summary>
    /// Gets the allocator through dks, which treats it as living at the same address as the data
    /// header.
    /// </summary>
    internal static unsafe std.hb* dkl(std.gz* self)
    {
        std.hb* allocator = dks((std.hf*)self);
        return allocator;
    }
    /// <summary>
    /// Same copy as cwt, with the end pointer returned by cxq dropped.
    /// </summary>
    internal static unsafe void cxe(std.gw* vector, DrvBaseLib.tExceptionList* _First, DrvBaseLib.tExceptionList* _Last, DrvBaseLib.tExceptionList* _Dest, std.ah tag)
    {
        cxq(_First, _Last, _Dest, cuh((std.gz*)vector));
    }
    /// <summary>
    /// Same copy as cxb, with the end pointer returned by cxs dropped.
    /// </summary>
    internal static unsafe void cxf(std.gv* vector, DrvBaseLib.tDaySchedules* _First, DrvBaseLib.tDaySchedules* _Last, DrvBaseLib.tDaySchedules* _Dest, std.ah tag)
    {
        cxs(_First, _Last, _Dest, dkq((std.hd*)vector));
    }
    internal static unsafe std.hb* dks(std.hf* self)
    {
        std.hb* allocator = (std.hb*)self;
        return allocator;
    }
    internal static unsafe std._Really_trivial_ptr_iterator_tag* cxg(std._Really_trivial_ptr_iterator_tag* tag, DrvBaseLib.tExceptionList** first, DrvBaseLib.tExceptionList** last)
    {
        std._Really_trivial_ptr_iterator_tag* result = tag;
        return result;
    }
    /// <summary>
    /// The trivially copyable path reduces to a raw byte move through cxt.
    /// </summary>
    internal static unsafe DrvBaseLib.tExceptionList* cxh(DrvBaseLib.tExceptionList* _First, DrvBaseLib.tExceptionList* _Last, DrvBaseLib.tExceptionList* _Dest, std._Trivially_copyable_ptr_iterator_tag tag)
    {
        DrvBaseLib.tExceptionList* result = cxt(_First, _Last, _Dest);
        return result;
    }
    internal static unsafe std._Really_trivial_ptr_iterator_tag* cxi(std._Really_trivial_ptr_iterator_tag* tag, DrvBaseLib.tDaySchedules** first, DrvBaseLib.tDaySchedules** last)
    {
        std._Really_trivial_ptr_iterator_tag* result = tag;
        return result;
    }
    internal static unsafe DrvBaseLib.tDaySchedules* cxj(DrvBaseLib.tDaySchedules* _First, DrvBaseLib.tDaySchedules* _Last, DrvBaseLib.tDaySchedules* _Dest, std._Trivially_copyable_ptr_iterator_tag tag)
    {
        DrvBaseLib.tDaySchedules* result = cxu(_First, _Last, _Dest);
        return result;
    }
    internal static unsafe std.hc* cxk(std.hc* _Arg)
    {
        std.hc* result = _Arg;
        return result;
    }
    /// <summary>
    /// cxk only returns its argument, so the pair ends up as three zeroed words through cwx.
    /// </summary>
    internal static unsafe std.hg* cxl(std.hg* pair, std._One_then_variadic_args_t tag, std.hc* _Val1)
    {
        cxk(_Val1);
        cwx((std.he*)pair);
        return pair;
    }
    /// <summary>
    /// Element count between two stored pointers, computed by cxw.
    /// </summary>
    internal static unsafe int cxn(DrvBaseLib.tDaySchedules** _First, DrvBaseLib.tDaySchedules** _Last)
    {
        int count;
        std.random_access_iterator_tag tag = default(std.random_access_iterator_tag);
        count = cxw(_First, _Last, tag);
        return count;
    }
    internal static unsafe void cxo(DrvBaseLib.tExceptionList* first, DrvBaseLib.tExceptionList* last, std.hb* allocator, std.ah tag)
    {

    }
    internal static unsafe void cxp(DrvBaseLib.tDaySchedules* first, DrvBaseLib.tDaySchedules* last, std.hc* allocator, std.ah tag)
    {

    }
    /// <summary>
    /// Element count between two stored pointers, computed by cyc.
    /// </summary>
    internal static unsafe int cxr(DrvBaseLib.tExceptionList** _First, DrvBaseLib.tExceptionList** _Last)
    {
        int count;
        std.random_access_iterator_tag tag = default(std.random_access_iterator_tag);
        count = cyc(_First, _Last, tag);
        return count;
    }
    /// <summary>
    /// Moves the bytes between _First and _Last to _Dest with memmove, so overlapping ranges are
    /// allowed. It returns _Dest advanced by the same amount; two 24-byte elements move 48 bytes
    /// and return _Dest + 48.
    /// </summary>
    internal static unsafe DrvBaseLib.tExceptionList* cxt(DrvBaseLib.tExceptionList* _First, DrvBaseLib.tExceptionList* _Last, DrvBaseLib.tExceptionList* _Dest)
    {
        uint byteCount;
        sbyte* dest;
        sbyte* source = (sbyte*)_First;
        DrvBaseLib.tExceptionList* result;
        sbyte* end = (sbyte*)_Last;
        dest = (sbyte*)_Dest;
        // The byte count is the raw pointer difference, so the element size never enters the copy.
        byteCount = (uint)(int)(end - source);
        memmove(dest, source, byteCount);
        result = (DrvBaseLib.tExceptionList*)(dest + (int)byteCount);
        return result;
    }
    /// <summary>
    /// Same byte move as cxt, for tDaySchedules ranges.
    /// </summary>
    internal static unsafe DrvBaseLib.tDaySchedules* cxu(DrvBaseLib.tDaySchedules* _First, DrvBaseLib.tDaySchedules* _Last, DrvBaseLib.tDaySchedules* _Dest)
    {
        uint byteCount;
        sbyte* dest;
        sbyte* source = (sbyte*)_First;
        DrvBaseLib.tDaySchedules* result;
        sbyte* end = (sbyte*)_Last;
        dest = (sbyte*)_Dest;
        byteCount = (uint)(int)(end - source);
        memmove(dest, source, byteCount);
        result = (DrvBaseLib.tDaySchedules*)(dest + (int)byteCount);
        return result;
    }
    internal static unsafe DrvBaseLib.tDaySchedules* cxv(DrvBaseLib.tDaySchedules* _Ptr)
    {
        DrvBaseLib.tDaySchedules* result = _Ptr;
        return result;
    }
    /// <summary>
    /// Reads both iterators as 32-bit addresses and divides the byte distance by the 24-byte
    /// element size; addresses 1000 and 1072 give 3.
    /// </summary>
    internal static unsafe int cxw(DrvBaseLib.tDaySchedules** _First, DrvBaseLib.tDaySchedules** _Last, std.random_access_iterator_tag tag)
    {
        int count = (*(int*)_Last - *(int*)_First) / 24;
        return count;
    }
    internal static unsafe DrvBaseLib.tDaySchedules* cxx(DrvBaseLib.tDaySchedules* _Src, int tag)
    {
        DrvBaseLib.tDaySchedules* result = _Src;
        return result;
    }
    internal static unsafe std._Really_trivial_ptr_iterator_tag* cxy(std._Really_trivial_ptr_iterator_tag* tag, DrvBaseLib.tDaySchedules** first, DrvBaseLib.tDaySchedules** last)
    {
        std._Really_trivial_ptr_iterator_tag* result = tag;
        return result;
    }
    internal static unsafe DrvBaseLib.tDaySchedules* cxz(DrvBaseLib.tDaySchedules* _First, DrvBaseLib.tDaySchedules* _Last, DrvBaseLib.tDaySchedules* _Dest, std.hc* allocator, std._Really_trivial_ptr_iterator_tag iteratorTag, std.ah tag)
    {
        DrvBaseLib.tDaySchedules* result = cxu(_First, _Last, _Dest);
        return result;
    }
    /// <summary>
    /// Writes the raw pointer back into the iterator slot as a 32-bit value.
    /// </summary>
    internal static unsafe void cya(DrvBaseLib.tDaySchedules** _It, DrvBaseLib.tDaySchedules* _UIt)
    {
        *(int*)_It = (int)_UIt;
    }
    internal static unsafe DrvBaseLib.tExceptionList* cyb(DrvBaseLib.tExceptionList* _Ptr)
    {
        DrvBaseLib.tExceptionList* result = _Ptr;
        return result;
    }
    /// <summary>
    /// Same distance-over-24 count as cxw, for tExceptionList iterators.
    /// </summary>
    internal static unsafe int cyc(DrvBaseLib.tExceptionList** _First, DrvBaseLib.tExceptionList** _Last, std.random_access_iterator_tag tag)
    {
        int count = (*(int*)_Last - *(int*)_First) / 24;
        return count;
    }
    internal static unsafe DrvBaseLib.tExceptionList* cyd(DrvBaseLib.tExceptionList* _Src, int tag)
    {
        DrvBaseLib.tExceptionList* result = _Src;
        return result;
    }
    internal static unsafe DrvBaseLib.tExceptionList* cye(DrvBaseLib.tExceptionList* _First, DrvBaseLib.tExceptionList* _Last, DrvBaseLib.tExceptionList* _Dest, std.hb* allocator, std._Really_trivial_ptr_iterator_tag iteratorTag, std.ah tag)
    {
        DrvBaseLib.tExceptionList* result = cxt(_First, _Last, _Dest);
        return result;
    }
    /// <summary>
    /// Writes the raw pointer back into the iterator slot as a 32-bit value.
    /// </summary>
    internal static unsafe void cyf(DrvBaseLib.tExceptionList** _It, DrvBaseLib.tExceptionList* _UIt)
    {
        *(int*)_It = (int)_UIt;
    }
    internal static unsafe DrvBaseLib.tDaySchedules* cyg(DrvBaseLib.tDaySchedules* _First, DrvBaseLib.tDaySchedules* _Last, DrvBaseLib.tDaySchedules* _Dest, std.hc* allocator, std._Really_trivial_ptr_iterator_tag iteratorTag, std.ah tag)
    {
        DrvBaseLib.tDaySchedules* result = cxu(_First, _Last, _Dest);
        return result;
    }
    /// <summary>
    /// Scans down from index 255 for the last positive slot and encodes every slot from 0 up to it
    /// through IntToHexLE. Trailing non-positive slots are dropped, while earlier ones are still
    /// encoded. If nothing above slot 0 is positive, only slot 0 is emitted.
    /// </summary>
    internal static unsafe string FileHandlesToHex(int* fileHandles, int Z)
    {
        int last;
        string result;
        // Slot 0 is overwritten with zero before encoding, so the output always starts with a zero
        // entry.
        fileHandles[0] = 0;
        result = "";
        // The loop stops at 1, so slot 0 is always part of the output.
        for (last = 255; last > 0 && fileHandles[last] <= 0; last += -1)
        {
        }
        for (int i = 0; i <= last; i++)
        {
            result = result + IntToHexLE(fileHandles[i], 2);
        }
        return result;
    }
    /// <summary>
    /// Splits arr into runs of non-negative entries and sends each run to dbl at handle 0, address
    /// start + offset. Inside a run, negative entries are encoded as zero. For [5,-1,-1,7] one
    /// chunk (5, 0, 0, 7) is written at offset; five negatives in a row would split it into two
    /// chunks.
    /// </summary>
    internal static unsafe void cyl(int* arr, int size, DrvBaseLib.cEA* EA, int offset, int Z)
    {
        string chunk;
        int zeroCount;
        int index;
        int start = 0;
        zeroCount = 0;
        chunk = "";
        for (index = 0; index < size; index = index + 1)
        {
            // Negative entries before any run has started are skipped entirely, and start is only
            // set when a new chunk begins.
            if (arr[index] >= 0)
            {
                if (chunk == "")
                {
                    start = index;
                }
                chunk = chunk + IntToHexLE(arr[index], 2);
                zeroCount = 0;
            }
            else if (chunk != "")
            {
                chunk = chunk + IntToHexLE(0, 2);
                zeroCount = zeroCount + 1;
                // Up to four consecutive negatives are kept as zero padding; the fifth closes the
                // run, and the padding is cut off by removing two characters per padded entry.
                if (zeroCount > 4)
                {
                    chunk = Mid(chunk, 1, Len(chunk) - zeroCount * 2);
                    dbl(EA, 0, start + offset, chunk, Z);
                    chunk = "";
                    zeroCount = 0;
                }
            }
        }
        // Flushes the final run, trimming any padding left by trailing negative entries.
        if (chunk != "")
        {
            chunk = Mid(chunk, 1, Len(chunk) - zeroCount * 2);
            dbl(EA, 0, start + offset, chunk, Z);
        }
    }
    /// <summary>
    /// Encodes the first 2000 entries, writing negatives as zero, then keeps only the characters up
    /// to the last non-negative entry and writes them to dbl at offset 0 of handle. For
    /// [3,-1,4,-1,...] usedCount is 3, so the entries written are 3, 0 and 4.
    /// </summary>
    internal static unsafe void cym(int handle, int* arr, DrvBaseLib.cEA* EA, int Z)
    {
        string data;
        int index;
        int value;
        int usedCount = 0;
        // Forcing a negative first entry to zero makes usedCount at least 1, so the string is
        // never trimmed to empty.
        if (arr[0] < 0)
        {
            arr[0] = 0;
        }
        data = "";
        for (index = 0; index < 2000; index++)
        {
            value = 0;
            if (arr[index] >= 0)
            {
                value = arr[index];
                usedCount = index + 1;
            }
            data = data + IntToHexLE(value, 2);
        }
        data = Mid(data, 1, usedCount * 2);
        dbl(EA, handle, 0, data, Z);
    }
    /// <summary>
    /// Formats the date through cdf and passes character positions 1, 3, 5, 7 and 9 to ceg, filling
    /// buf[0] through buf[4]; buf must hold five bytes.
    /// </summary>
    internal static unsafe void cza(double OADate, byte* buf)
    {
        int position;
        int index = 0;
        string digits = cdf(System.DateTime.FromOADate(OADate));
        for (position = 1; position < 10; position += 2)
        {
            buf[index] = ceg(digits, position);
            index = index + 1;
        }
    }
    /// <summary>
    /// Converts the OLE Automation date to a DateTime with FromOADate and hands it to DateToAxTime.
    /// </summary>
    internal static uint OADateToAxTime(double OADate)
    {
        uint seconds = DateToAxTime(System.DateTime.FromOADate(OADate));
        return seconds;
    }
    /// <summary>
    /// Interprets the value in seconds units (AX_TIME_SEC) and converts the resulting DateTime back
    /// to an OLE Automation date.
    /// </summary>
    internal static double AxTimeSecToOADate(uint AX_timeSec)
    {
        double result;
        System.DateTime date = AxTimeToDate(AX_timeSec, t_AX_time.AX_TIME_SEC);
        result = date.ToOADate();
        return result;
    }
    /// <summary>
    /// subDeviceClass is narrowed to a byte before the cbn test, so 257 is tested as 1; a false
    /// test yields an empty string.
    /// </summary>
    internal static string czp(int deviceClass, int subDeviceClass)
    {
        string result;
        if (cbn(deviceClass, (byte)subDeviceClass))
        {
            result = "LCK_OfflineInteg_LS_Data";
        }
        else
        {
            result = "";
        }
        return result;
    }
    /// <summary>
    /// Rejects maxCount above 1000 by throwing, since the pointer and size tables have 1000 slots.
    /// It mallocs maxCount records of 232 bytes (10 gives 2320 bytes), zeroes the count and stores
    /// Z at offset 0, where the Add and Write calls read it.
    /// </summary>
    internal static unsafe DrvBaseLib.cPropertiesStates* ConstructPropertiesStates(DrvBaseLib.cPropertiesStates* states, int maxCount, int Z)
    {
        if (maxCount > 1000)
        {
            _CxxThrowException(null, null);
        }
        *(int*)((byte*)states + PsBuffer) = (int)malloc((uint)(maxCount * PsDataSize));
        *(int*)((byte*)states + PsMaxCount) = maxCount;
        *(int*)((byte*)states + PsCount) = 0;
        *(int*)states = Z;
        return states;
    }
    /// <summary>
    /// Fills the next free record through InitPSData and increments the count; once the count
    /// reaches maxCount, further entries are ignored.
    /// </summary>
    internal static unsafe void AddPropertyState(DrvBaseLib.cPropertiesStates* states, uint PSToken, byte instanceIndex, void* buf, byte len)
    {
        int count = *(int*)((byte*)states + PsCount);
        if (count >= *(int*)((byte*)states + PsMaxCount))
        {
        }
        else
        {
            // The record address is buffer + count × 232, so the third entry (count 2) starts 464
            // bytes in.
            InitPSData(PSToken, instanceIndex, buf, (sbyte)len, (svdidata.SPSData*)(*(int*)((byte*)states + PsBuffer) + count * PsDataSize), *(int*)states);
            *(int*)((byte*)states + PsCount) = count + 1;
        }
    }
    /// <summary>
    /// Runs dau twice over the same records, PSA_WRITE first and then PSA_WRITEINSTANCES. The count
    /// goes by address, so the second call sees whatever value the first left there.
    /// </summary>
    internal static unsafe void WritePropertyStates(DrvBaseLib.cPropertiesStates* states)
    {
        dau(svdidata.TPSAction.PSA_WRITE, *(int*)((byte*)states + PsBuffer), (int*)((byte*)states + PsCount), *(int*)states);
        dau(svdidata.TPSAction.PSA_WRITEINSTANCES, *(int*)((byte*)states + PsBuffer), (int*)((byte*)states + PsCount), *(int*)states);
    }
    /// <summary>
    /// Like AddPropertyState, but also records the caller's buffer pointer and length in the
    /// parallel tables at the same index, so entry i can later be matched to its source buffer.
    /// </summary>
    internal static unsafe void AddPropertyStateWithBuffer(DrvBaseLib.cPropertiesStates* states, uint PSToken, byte instanceIndex, void* buf, byte len)
    {
        int count = *(int*)((byte*)states + PsCount);
        if (count >= *(int*)((byte*)states + PsMaxCount))
        {
        }
        else
        {
            InitPSData(PSToken, instanceIndex, buf, (sbyte)len, (svdidata.SPSData*)(*(int*)((byte*)states + PsBuffer) + count * PsDataSize), *(int*)states);
            *(int*)((byte*)states + PsBufPointers + count * 4) = (int)buf;
            *((byte*)states + PsBufSizes + count) = len;
            *(int*)((byte*)states + PsCount) = count + 1;
        }
    }
    /// <summary>
    /// Linear scan over 12-byte read portions comparing the handle at offset 0; count zero returns
    /// false.
    /// </summary>
    internal static unsafe bool ContainsReadPortion(uint xHandle, DrvBaseLib.t_readPortionRaw* rp, int count)
    {
        for (int index = 0; index < count; index = index + 1)
        {
            if (*(int*)((byte*)rp + index * ReadPortionSize) == (int)xHandle)
            {
                return true;
            }
        }
        return false;
    }
    /// <summary>
    /// Returns the index of the first atom matching both handle and offset, or -1 if none matches.
    /// </summary>
    internal static unsafe int FindReadAtom(uint xHandle, int offset, DrvBaseLib.tReadAtom* bt, int count)
    {
        for (int index = 0; index < count; index = index + 1)
        {
            byte* atom = (byte*)bt + index * ReadAtomSize;
            if (*(int*)(atom + ReadAtomHandle) == (int)xHandle && *(int*)(atom + ReadAtomOffset) == offset)
            {
                return index;
            }
        }
        return -1;
    }
    /// <summary>
    /// Smallest offset among atoms with this handle; if none match, int.MaxValue comes back and
    /// callers must treat it as "none".
    /// </summary>
    internal static unsafe int GetMinReadAtomOffset(uint xHandle, DrvBaseLib.tReadAtom* bt, int count)
    {
        int index;
        int minOffset = int.MaxValue;
        for (index = 0; index < count; index = index + 1)
        {
            byte* atom = (byte*)bt + index * ReadAtomSize;
            if (*(int*)(atom + ReadAtomHandle) == (int)xHandle && *(int*)(atom + ReadAtomOffset) < minOffset)
            {
                minOffset = *(int*)(atom + ReadAtomOffset);
            }
        }
        return minOffset;
    }
    /// <summary>
    /// Largest offset + length among atoms with this handle. Atoms (10,4) and (0,20) give 20; no
    /// match gives 0.
    /// </summary>
    internal static unsafe int GetMaxReadAtomEnd(uint xHandle, DrvBaseLib.tReadAtom* bt, int count)
    {
        int index;
        int maxEnd = 0;
        for (index = 0; index < count; index = index + 1)
        {
            byte* atom = (byte*)bt + index * ReadAtomSize;
            if (*(int*)(atom + ReadAtomHandle) == (int)xHandle && *(int*)(atom + ReadAtomOffset) + *(int*)(atom + ReadAtomLength) >= maxEnd)
            {
                maxEnd = *(int*)(atom + ReadAtomOffset) + *(int*)(atom + ReadAtomLength);
            }
        }
        return maxEnd;
    }
    /// <summary>
    /// A negative bytes value copies |bytes| into the value area but leaves SpsLength at the zero
    /// from memset; a non-negative value is also stored at SpsLength. For example, -4 copies 4
    /// bytes and leaves the length at 0.
    /// </summary>
    internal static unsafe void InitPSData(uint PS_Token, byte instanceIndex, void* data, sbyte bytes, svdidata.SPSData* PSDef, int Z)
    {
        bool keepLength = true;
        byte* def = (byte*)PSDef;
        if (bytes < 0)
        {
            bytes = (sbyte)(bytes * -1);
        }
        else
        {
            keepLength = false;
        }
        // Zeroing first means all fields not set below, including the limits, start at 0.
        memset(PSDef, 0, (uint)PsDataSize);
        *(int*)def = (int)PS_Token;
        *(int*)(def + SpsInstance) = *(int*)(def + SpsInstance) & -65281 | (instanceIndex & 255) << 8;
        // dap runs with the token and instance index already set, but before the flags and value
        // are written.
        dap(PSDef, Z);
        *(sbyte*)(def + SpsFlag1) = 1;
        *(sbyte*)(def + SpsFlag2) = 1;
        memcpy(def + SpsValue, data, (uint)bytes);
        if (!keepLength)
        {
            *(def + SpsLength) = (byte)bytes;
        }
    }
    /// <summary>
    /// Loads the four flags from the recordset and then derives the limits. A 4-byte field takes
    /// PMax and PMin as stored. Narrower fields start from the full range of their width, halved
    /// when signed, and a nonzero PMax or PMin can only narrow it. Length 1 signed gives 127 and
    /// -128; PMax 100 then lowers the maximum to 100. SpsLength finally gets FieldLen × Length,
    /// narrowed to a byte.
    /// </summary>
    internal static unsafe void ReadPSDataDef(svdidata.SPSData* PSDef, DrvBaseLib.Recordset* R)
    {
        byte* def = (byte*)PSDef;
        *(bool*)(def + SpsIsState) = cfv(R, "isState", false);
        *(bool*)(def + SpsIsSigned) = cfv(R, "isSigned", false);
        *(bool*)(def + SpsIsAscii) = cfv(R, "isASCII", false);
        *(bool*)(def + SpsIsAdvUserLevel) = cfv(R, "isAdvUserLevel", false);
        int minValue, maxValue;
        int length = cfp(R, "Length", 0);
        // The width formula is skipped for 4-byte fields, where 1 << 32 would evaluate to 1 in C#.
        if (length == 4)
        {
            *(int*)(def + SpsMax) = cfp(R, "PMax", 0);
            *(int*)(def + SpsMin) = cfp(R, "PMin", 0);
        }
        else
        {
            *(int*)(def + SpsMax) = (1 << length * 8) - 1;
            // Signed fields halve the unsigned maximum, so 2 bytes give 65535 / 2 = 32767.
            if (*(def + SpsIsSigned) != 0)
            {
                *(int*)(def + SpsMax) = *(int*)(def + SpsMax) / 2;
            }
            maxValue = cfp(R, "PMax", 0);
            if (maxValue != 0 && maxValue < *(int*)(def + SpsMax))
            {
                *(int*)(def + SpsMax) = maxValue;
            }
            // The signed minimum is minus half the range, -32768 for 2 bytes; unsigned fields
            // start at 0.
            if (*(def + SpsIsSigned) != 0)
            {
                *(int*)(def + SpsMin) = (1 << length * 8) * -1 / 2;
            }
            else
            {
                *(int*)(def + SpsMin) = 0;
            }
            minValue = cfp(R, "PMin", 0);
            if (minValue != 0 && minValue > *(int*)(def + SpsMin))
            {
                *(int*)(def + SpsMin) = minValue;
            }
        }
        *(sbyte*)(def + SpsLength) = (sbyte)((ushort)cfp(R, "FieldLen", 0) * (ushort)cfp(R, "Length", 0));
    }
    /// <summary>
    /// Sets defaults: processing type 0, block size 123, PS block 0, op mode 0, transmission mode 1
    /// and handle -1. ResetEa then derives the per-block state; because the transmission mode is 1,
    /// dbv is not called here.
    /// </summary>
    internal static unsafe void InitEa(DrvBaseLib.cEA* ea)
    {
        *(int*)((byte*)ea + EaWrType) = 0;
        *(int*)((byte*)ea + EaBlockSize) = 123;
        *(int*)((byte*)ea + EaPsBlockSize) = 0;
        *(int*)((byte*)ea + EaOpMode) = 0;
        *(int*)((byte*)ea + EaTransMode) = 1;
        *(int*)((byte*)ea + EaHandle) = -1;
        ResetEa(ea);
    }
    /// <summary>
    /// Clears the data string, counters and manual-write flags and sets the lead-in to -1. It then
    /// restarts the free-byte count at the block size, so every setter that changes a setting runs
    /// this afterwards.
    /// </summary>
    internal static unsafe void ResetEa(DrvBaseLib.cEA* ea)
    {
        AssignRootString((am*)((byte*)ea + EaData), "");
        *(int*)((byte*)ea + EaWrCountTotal) = 0;
        *(int*)((byte*)ea + EaWrLog) = 0;
        *(sbyte*)((byte*)ea + EaHaveManR) = 0;
        *(int*)((byte*)ea + EaWrLeadIn) = -1;
        *(int*)((byte*)ea + EaWrLeadInCount) = 0;
        *(sbyte*)((byte*)ea + EaManWritten) = 0;
        *(sbyte*)((byte*)ea + EaHaveManW) = 0;
        // In processing type 2 the block size is replaced by cec(size / 8) × 8, a multiple of 8,
        // before it seeds the free-byte count.
        if (*(int*)((byte*)ea + EaWrType) == 2)
        {
            *(int*)((byte*)ea + EaBlockSize) = cec((float)((float)*(int*)((byte*)ea + EaBlockSize) / 8d)) * 8;
        }
        *(int*)((byte*)ea + EaBytesLeft) = *(int*)((byte*)ea + EaBlockSize);
        // Only transmission mode 0 triggers dbv directly after a reset.
        if (*(int*)((byte*)ea + EaTransMode) == 0)
        {
            dbv(ea);
        }
    }
    /// <summary>
    /// Each of these setters stores its value and then resets the cEA, discarding any data already
    /// collected.
    /// </summary>
    internal static unsafe void SetEaProcMode(DrvBaseLib.cEA* ea, DrvBaseLib.eEAProcMode WrType)
    {
        *(int*)((byte*)ea + EaWrType) = (int)WrType;
        ResetEa(ea);
    }
    internal static unsafe void SetEaTransMode(DrvBaseLib.cEA* ea, DrvBaseLib.eTransMode transMode)
    {
        *(int*)((byte*)ea + EaTransMode) = (int)transMode;
        ResetEa(ea);
    }
    /// <summary>
    /// With processing type 2 active, the size stored here is rounded to a multiple of 8 by the
    /// reset that follows.
    /// </summary>
    internal static unsafe void SetEaBlockSize(DrvBaseLib.cEA* ea, int size)
    {
        *(int*)((byte*)ea + EaBlockSize) = size;
        ResetEa(ea);
    }
    internal static unsafe void SetEaPsBlock(DrvBaseLib.cEA* ea, int blockSize, int cardBufAdr)
    {
        *(int*)((byte*)ea + EaPsBlockSize) = blockSize;
        *(int*)((byte*)ea + EaOffsetInPs) = cardBufAdr;
        ResetEa(ea);
    }
    /// <summary>
    /// Unlike the other setters, this one does not reset, so collected data survives a handle
    /// change.
    /// </summary>
    internal static unsafe void SetEaHandle(DrvBaseLib.cEA* ea, int Z)
    {
        *(int*)((byte*)ea + EaHandle) = Z;
    }
    /// <summary>
    /// Fits a record of header plus payload into the free bytes at offset 0. If even the header
    /// plus one payload byte won't fit, a new block starts, FrontSep becomes '#' and -1 is
    /// returned. If the record fits with room to spare, its size is subtracted and returned.
    /// Otherwise the block is used up: the remaining bytes are returned, the block restarts and
    /// BackSep becomes '#'. With 10 free bytes: header 3 and payload 4 returns 7, payload 7 returns
    /// 10, header 10 and payload 1 returns -1.
    /// </summary>
    internal static unsafe int dbg(DrvBaseLib.cEA* ea, int SizeHeader, int SizePL, ref string FrontSep, ref string BackSep)
    {
        int result;
        int payloadMin = 0;
        if (SizePL > 0)
        {
            payloadMin = 1;
        }
        FrontSep = "";
        BackSep = "";
        // A payload needs at least one byte after the header in the current block; a header-only
        // record needs just its own size.
        if (SizeHeader + payloadMin > *(int*)ea)
        {
            FrontSep = "#";
            *(int*)ea = *(int*)((byte*)ea + EaBlockSize);
            *(int*)((byte*)ea + EaWrLeadInCount) = 0;
            result = -1;
        }
        else if (SizeHeader + SizePL < *(int*)ea)
        {
            *(int*)ea = *(int*)ea - (SizeHeader + SizePL);
            result = SizeHeader + SizePL;
        }
        else
        {
            // An exact fit also lands here, because the middle case needs strictly less than the
            // free count.
            int bytesLeft = *(int*)ea;
            *(int*)ea = *(int*)((byte*)ea + EaBlockSize);
            *(int*)((byte*)ea + EaWrLeadInCount) = 0;
            BackSep = "#";
            result = bytesLeft;
        }
        return result;
    }
    /// <summary>
    /// Header-only variant: if the header doesn't fit, a new block starts and FrontSep becomes '#'.
    /// The header is always subtracted; with 2 free bytes, header 5 and block 123 leave 118.
    /// </summary>
    internal static unsafe void dbh(DrvBaseLib.cEA* ea, int SizeHeader, ref string FrontSep)
    {
        FrontSep = "";
        if (SizeHeader > *(int*)ea)
        {
            FrontSep = "#";
            *(int*)ea = *(int*)((byte*)ea + EaBlockSize);
            *(int*)((byte*)ea + EaWrLeadInCount) = 0;
        }
        *(int*)ea = *(int*)ea - SizeHeader;
    }
    /// <summary>
    /// Appends '#' only when the data doesn't already end with one, so back-to-back calls add a
    /// single separator. The free count resets only on that branch, while the lead-in count is
    /// cleared either way.
    /// </summary>
    internal static unsafe void AppendEaSeparator(DrvBaseLib.cEA* ea)
    {
        if (!GetRootString((am*)((byte*)ea + EaData)).EndsWith("#"))
        {
            AssignRootString((am*)((byte*)ea + EaData), GetRootString((am*)((byte*)ea + EaData)) + "#");
            *(int*)ea = *(int*)((byte*)ea + EaBlockSize);
        }
        *(int*)((byte*)ea + EaWrLeadInCount) = 0;
    }
    /// <summary>
    /// Splits handle into bytes: bits 16–23 give the AppID and bits 8–15 the ID used in the cgl
    /// query and myStr lookup. For handle 0x00030500 that is AppID=3 and ID=5. The line is sent to
    /// cjh with code 10001.
    /// </summary>
    internal static unsafe void LogEap(DrvBaseLib.cLog* L, string cmd, int handle, int offs, int len, string addendum)
    {
        string appName;
        string handleName = null;
        appName = null;
        handleName = cgl("Content", "Handles", "AppID=" + (byte)(handle >> 16) + " AND ID=" + ((handle >> 8) & 255), 0, "");
        appName = myStr((byte)(handle >> 16));
        cjh(L, 10001, " EAP " + cmd + "   " + appName + " " + handleName + "  offs:" + offs + " len:" + len + "   " + addendum);
    }
    internal static unsafe void AppendEaData(DrvBaseLib.cEA* ea, string data)
    {
        AssignRootString((am*)((byte*)ea + EaData), GetRootString((am*)((byte*)ea + EaData)) + data);
    }
    /// <summary>
    /// Calls dbu with only its first flag set, unless the op mode is 1 or 3 or a manual write is
    /// already recorded.
    /// </summary>
    internal static unsafe void dbv(DrvBaseLib.cEA* ea)
    {
        int opMode = *(int*)((byte*)ea + EaOpMode);
        if (opMode != 1 && *((byte*)ea + EaManWritten) == 0 && opMode != 3)
        {
            dbu(ea, true, false, false, false, false, false);
        }
    }
    /// <summary>
    /// Does nothing in op mode 1. In mode 3 it only clears HaveManW; otherwise it first passes the
    /// ManWritten and HaveManW flags to dbu.
    /// </summary>
    internal static unsafe void dbw(DrvBaseLib.cEA* ea)
    {
        if (*(int*)((byte*)ea + EaOpMode) != 1)
        {
            if (*(int*)((byte*)ea + EaOpMode) != 3)
            {
                dbu(ea, false, *((byte*)ea + EaManWritten) != 0, false, false, *((byte*)ea + EaHaveManW) != 0, false);
            }
            *(sbyte*)((byte*)ea + EaHaveManW) = 0;
        }
    }
    /// <summary>
    /// Counts the steps needed to walk from 0 through pos[start..count-1]. A gap under 128 lands on
    /// the next position in one step, and negative gaps also fall into this branch. Larger gaps
    /// advance by cec(distance / 128) × 128, capped at 16256 (127 × 128) per step, until the
    /// remaining gap is small enough.
    /// </summary>
    internal static unsafe int dca(int* pos, int start, int count)
    {
        int current, index, distance;
        int steps = 0;
        current = 0;
        index = start;
        while (index < count)
        {
            distance = pos[index] - current;
            if (distance >= 128)
            {
                if (cec((float)((float)distance / 128d)) >= 127)
                {
                    current = current + 16256;
                }
                else
                {
                    current = current + cec((float)((float)distance / 128d)) * 128;
                }
            }
            else
            {
                current = pos[index];
                index = index + 1;
            }
            steps = steps + 1;
        }
        return steps;
    }
    /// <summary>
    /// Calls dcl with 1, 2, 3 and so on until it returns an empty string, and returns the last
    /// index that was non-empty; 0 if dcl(ea, 1) is already empty.
    /// </summary>
    internal static unsafe int dcm(DrvBaseLib.cEA* ea)
    {
        int index;
        string entry;
        index = 0;
        while (true)
        {
            index = index + 1;
            entry = dcl(ea, index);
            if (entry == "")
            {
                break;
            }
        }
        return index - 1;
    }
    internal static unsafe void SetEaData(DrvBaseLib.cEA* ea, string data)
    {
        AssignRootString((am*)((byte*)ea + EaData), data);
    }
    /// <summary>
    /// dbw always runs first; dcs follows only in op mode 2.
    /// </summary>
    internal static unsafe void dcr(DrvBaseLib.cEA* ea)
    {
        dbw(ea);
        if (*(int*)((byte*)ea + EaOpMode) == 2)
        {
            dcs(ea);
        }
    }
    /// <summary>
    /// Divides the address by the PS block size in floating point and passes the quotient to cec.
    /// </summary>
    internal static unsafe int dct(DrvBaseLib.cEA* ea, int Adr)
    {
        int block = cec((float)((double)(float)Adr / (double)(float)(*(int*)((byte*)ea + EaPsBlockSize))));
        return block;
    }
    internal static unsafe string GetEaData(DrvBaseLib.cEA* ea)
    {
        string data = GetRootString((am*)((byte*)ea + EaData));
        return data;
    }
    /// <summary>
    /// Fills arr[adr..adr+digits-1] from the highest base-256 place down, subtracting each place's
    /// part from value; the least significant place lands at arr[adr].
    /// </summary>
    internal static unsafe void dcx(int* arr, int value, int digits, int adr)
    {
        int place;
        for (place = digits; place >= 1; place = place - 1)
        {
            arr[adr + place - 1] = cec((float)(value / pow(256d, place - 1)));
            value = value - (int)(arr[adr + place - 1] * pow(256d, place - 1));
        }
    }
    /// <summary>
    /// Same run splitting and four-entry zero padding as cyl, but each chunk goes to dbj at address
    /// start + offset, with no handle or Z.
    /// </summary>
    internal static unsafe void dcz(int* arr, int size, DrvBaseLib.cEA* EA, int offset)
    {
        string chunk;
        int zeroCount;
        int index;
        int start = 0;
        zeroCount = 0;
        chunk = "";
        for (index = 0; index < size; index = index + 1)
        {
            if (arr[index] >= 0)
            {
                if (chunk == "")
                {
                    start = index;
                }
                chunk = chunk + IntToHexLE(arr[index], 2);
                zeroCount = 0;
            }
            else if (chunk != "")
            {
                chunk = chunk + IntToHexLE(0, 2);
                zeroCount = zeroCount + 1;
                if (zeroCount > 4)
                {
                    chunk = Mid(chunk, 1, Len(chunk) - zeroCount * 2);
                    dbj(EA, start + offset, chunk);
                    chunk = "";
                    zeroCount = 0;
                }
            }
        }
        if (chunk != "")
        {
            chunk = Mid(chunk, 1, Len(chunk) - zeroCount * 2);
            dbj(EA, start + offset, chunk);
        }
    }
    /// <summary>
    /// Advances I_currPos by one element and snaps it to a block start when needed. If the step
    /// crosses a boundary, the position moves to the new block's start. Otherwise, if an element
    /// starting at the new position would cross one, it moves to that next block start. With block
    /// 10 and element 4: 0 gives 4, 4 gives 10 and 8 gives 10. I_blockSize must be nonzero, because
    /// integer division by zero throws.
    /// </summary>
    internal static int ddl(int I_currPos, int I_blockSize, int I_elementSize)
    {
        int newBlock;
        int oldBlock = I_currPos / I_blockSize;
        I_currPos = I_currPos + I_elementSize;
        newBlock = I_currPos / I_blockSize;
        if (oldBlock != newBlock)
        {
            I_currPos = newBlock * I_blockSize;
        }
        else
        {
            oldBlock = I_currPos / I_blockSize;
            newBlock = (I_currPos + I_elementSize - 1) / I_blockSize;
            if (oldBlock != newBlock)
            {
                I_currPos = newBlock * I_blockSize;
            }
        }
        return I_currPos;
    }
    /// <summary>
    /// Initialises the header in place through bjd on its string storage;
    /// DestroyOLUnsortedListHeaderData releases it through bjc.
    /// </summary>
    internal static unsafe DrvBaseLib.tOLUnsortedListHeaderData* ConstructOLUnsortedListHeaderData(DrvBaseLib.tOLUnsortedListHeaderData* header)
    {
        bjd((am*)header);
        return header;
    }
    internal static unsafe void DestroyOLUnsortedListHeaderData(DrvBaseLib.tOLUnsortedListHeaderData* header)
    {
        bjc((am*)header);
    }
}
