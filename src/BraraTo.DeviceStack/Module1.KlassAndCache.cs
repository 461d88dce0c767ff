/*
 * Builds SQLite WHERE fragments and attribute lookups for device file records, and reads and
 * writes fields in hex-encoded class strings using the byte and bit positions that C_FData_SQL
 * returns. The rest manages a raw cCache memory block: a hash is made from the current call
 * parameters, each hash heads a doubly linked chain of fixed-size elements, and write slots are
 * taken round-robin and unlinked before reuse. Clr must run before the cache is first used.
 * containsTS throttles a log by characters written per hour.
 */
using System;
using System.Data.SQLite;
using System.Runtime.InteropServices;
using DrvBaseLib;

unsafe partial class Module1
{
    unsafe internal static string GetSQLiteFileName(uint fileHandle)
    {
        string result;
		
        // The handle packs three fields: byte 2 is the app, byte 1 is the file handle and the low
        // nibble is the instance. For example, 0x00051234 gives app 5, FileHandle 18 and instance
        // 4, and bits 4 to 7 are dropped.
        byte app = (byte)(fileHandle >> 16);
        fileHandle = (fileHandle & 65535);
		
        // Instance 0 matches legacy rows whose index is NULL, 0 or 1.
        if ((fileHandle & 15) >= 1)
        {
            result = " AppID =" + app + " AND FileHandle=" + fileHandle / 256 + " AND InstanceIndex=" + myStr(fileHandle & 15) + " ";
        }
        else
        {
            result = " AppID =" + app + " AND FileHandle=" + (fileHandle) / 256 + " AND (InstanceIndex Is NULL  OR  InstanceIndex = 0  OR  InstanceIndex = 1) ";
        }
        return result;
    }
    internal static int GetSQLiteFileClassID(int DeviceClass, int handle)
    {
        int result = C_ID_SQL("ID", "Files", "DevClassID=" + DeviceClass + " AND " + GetSQLiteFileName((uint)handle), 0, 0);
        return result;
    }
    internal static int GetSQLiteFileVersion(int DeviceClass, int handle)
    {
        int result;
        // This is a two-step lookup: the file row gives a class ID, and that class row gives the
        // version.
        int ID = C_ID_SQL("ClassID", "Files", "DevClassID=" + DeviceClass + " AND " + GetSQLiteFileName((uint)handle), 0, 0);

        result = C_ID_SQL("fileVersion", "FileClasses", "ID=" + ID, 0, 0);

        return result;
    }
    unsafe internal static int GetSQLiteFileVersion(int FileID, string AttribName, cDrvData* DrD)
    {
        int result = GetSQLiteFileVersion(FileID, ((cDrvData*)DrD)->DevClass, AttribName);
        return result;
    }
    internal static int GetKlassByte(int FileID, string AttribName)
    {
        int result = (int)C_FData_SQL(FileID, AttribName);
        return result;
    }
    internal static int GetKlassBit(int FileID, string AttribName)
    {
        // The fractional part of the stored position is the bit index. For example, 3.5 gives
        // (int)28 % 8 = 4, while GetKlassByte truncates it to byte 3.
        int result = (int)(8 * C_FData_SQL(FileID, AttribName)) % 8;
        return result;
    }
    internal static int GetLengthBits(int FileID)
    {
        int result = (int)C_FData_SQL(FileID, "");
        return result;
    }
    internal static string NULLBits(int KNo)
    {
        string result = null;
        result = "";
		
        int i, cnt;
        // The result has two hex characters per byte, so a zero-filled class string of that
        // length.
        cnt = GetLengthBits(KNo);
        for (i = 1; i <= cnt; i++)
        {
            result = result + "00";
        }
        return result;
    }
    internal static int SetBit(int Bits, int pos, int value)
    {
        if (value != 0)
        {
            Bits = Bits | (int)(Math.Abs(value) * pow(2, pos));
        }
        else
        {
            // Clears the bit by ANDing with the 24-bit complement of its mask, so bits above 23
            // are cleared as well.
            Bits = Bits & ((int)pow(2, pos) ^ 16777215);
        }
        int result = Bits;
        return result;
    }
    unsafe internal static void Klass_setBit(string* str, int value, string attrib, int KNo, string subAttrib)
    {
        GetKlassHEXData(str, value, attrib, KNo, subAttrib, true);
    }
    unsafe internal static void Klass_setByte(string* str, int value, string attrib, int KNo, string subAttrib)
    {
        GetKlassHEXData(str, value, attrib, KNo, subAttrib, false);
    }
    internal static string Klass_Byte(string str, string attrib, int KNo)
    {
        int i;
        string result;
		
        // The size is counted in hex characters, and 0 marks a single-bit attribute.
        int size=(int)C_TableData_SQL(KNo, attrib)*2;
        
		// The offset is 1-based for Mid, with two characters per byte. For example, byte 3 gives
		// offset 7.
		int offs=GetKlassByte(KNo, attrib)*2+1;

        if (size > 0)
        {
            result = Mid(str, offs, size);
        }
        else
        {
            i = myVal("0x" + Mid(str, offs, 2));
            // This keeps only the attribute's bit, so the result is 0 or that bit's value, not 0
            // or 1.
            i = i & (int)pow(2, GetKlassBit(KNo, attrib));
            result = myStr(i);
        }
        return result;
    }
    internal static int Klass_x_Byte(string str, string attrib, int KNo)
    {
        int i;
        int size=(int)C_TableData_SQL(KNo, attrib)*2;
		
        int offs=GetKlassByte(KNo, attrib)*2+1;
        // Sizes of 2, 4, 6 and 8 characters pick the matching reader, and any other size yields 0.
        if (size > 0)
        {
            if (size == 2)
            {
                i = readStrHex128(str, offs);
            }
            else if (size == 4)
            {
                i = readStrHex32(str, offs);
            }
            else if (size == 6)
            {
                i = readStrHex8(str, offs);
            }
            else if (size == 8)
            {
                i = readStrHex(str, offs);
            }
            else
            {
                i = 0;
            }
        }
        else
        {
            i = myVal("0x" + Mid(str, offs, 2));
            i = i & (int)pow(2, GetKlassBit(KNo, attrib));
        }
        int result = i;
        return result;
    }
    [return: MarshalAs(UnmanagedType.U1)]
    internal static bool Klass_x_Bit(string str, string ClassName, string AttribName, string bitName)
    {
        // Quotes are doubled before going into the SQL literal. Null names become empty strings.
        int i = C_ID_SQL("AttribKNo", "com_Struct_Fields", "KName='" + (ClassName ?? "").Replace("'", "''") + "' AND AttribName='" + (AttribName ?? "").Replace("'", "''") + "'", 0, 0);
        return Klass_x_Bit(str, bitName, i);
    }
    unsafe internal static cCache* Clr(cCache* a)
    {
        ((cCache*)a)->ActiveElement = 0;
		
        // Zeroes the two regions that follow the leading fields. ActiveEntry restarts at 1 because
        // FindCEForCacheWrite increments it before use.
        memset((void*)((int)a + 2), 0, 65538);
        memset((void*)((int)a + 65540), 0, 2752680);
        ((cCache*)a)->ActiveEntry = 1;
        ((cCache*)a)->PrevHash = 0;

        ((cCache*)a)->Calls = 0;
        ((cCache*)a)->Misses = 0;
        return a;
    }
    [return: MarshalAs(UnmanagedType.U1)]
    unsafe internal static bool StrEq(cCache* a, sbyte* str1, sbyte* str2, int len1)
    {
        int x;
        bool result;
        uint* p1 = (uint*)str1;
        uint* p2 = (uint*)str2;

        // Compares four bytes per step, then checks the remaining bytes one at a time.
        for (x = 0; x <= len1 - 4; x += 4)
        {
            if (*(int*)p1 != *(int*)p2)
            {
                return false;
            }
            p1++;
            p2++;
        }

        for (x = x; x < len1; x++)
        {
            if (str1[x] != str2[x])
            {
                return false;
            }
        }
        // Equal only if str2 also ends at len1, so a longer stored string does not match.
        if (str2[x] != 0)
        {
            result = false;
        }
        else
        {
            result = true;
        }

        return result;
    }



    unsafe internal static uint HashStr(cCache* a, sbyte* str, int len)
    {
        int x;
        uint l;

        uint* p1 = (uint*)str;
        l = 0;
        // A position-weighted sum: each 4-byte word and each tail byte is multiplied by its
        // offset.
        for (x = 0; x <= len - 4; x += 4)
        {
            l += (uint)((*(int*)p1) * x);
            p1++;
        }

        for (x = x; x < len; x++)
        {
            l += (uint)(x * str[x]);
        }

        return l;
    }



    unsafe internal static uint GetCacheHash(cCache* a)
    {
        uint h;
		
        h = HashStr(a, (sbyte*)((uint)a + 2818244), ((cCache*)a)->par1Len);
        h += HashStr(a, (sbyte*)((int)a + 2818364), ((cCache*)a)->par2Len);
        h += (uint)Math.Abs(((cCache*)a)->iPar1 * 1234);
        h += (uint)Math.Abs(((cCache*)a)->Iparam2 * 12345);
        h += (uint)Math.Abs(((cCache*)a)->Iparam3 * 123456);
        // Multiplying by callerID separates callers. The modulo and +1 keep the bucket in
        // 1..32768, leaving 0 to mean no bucket.
        h *= ((cCache*)a)->callerID;
        h = h % 32768;

        return h + 1;
    }



    [return: MarshalAs(UnmanagedType.U1)]
    unsafe internal static bool CheckCache(cCache* a, tCacheElem* ce)
    {
        bool result;

        // An element counts only while its stored timestamp equals the current mycPosixTime value.
        if ((double)((tCacheElem*)ce)->DateAndTime != (double)mycPosixTime())
        {
            result = false;
        }
        else if (((tCacheElem*)ce)->callerID != ((cCache*)a)->callerID)
        {
            result = false;
        }
        else if (((tCacheElem*)ce)->iPar1 != ((cCache*)a)->iPar1)
        {
            result = false;
        }
        else if (((tCacheElem*)ce)->Iparam2 != ((cCache*)a)->Iparam2)
        {
            result = false;
        }
        else if (((tCacheElem*)ce)->Iparam3 != ((cCache*)a)->Iparam3)
        {
            result = false;
        }
        else if (!StrEq(a, (sbyte*)((int)a + 2818244), (sbyte*)((int)ce + 33), ((cCache*)a)->par1Len))
        {
            result = false;
        }
        else if (((cCache*)a)->par2Len > 0 && !StrEq(a, (sbyte*)((int)a + 2818364), (sbyte*)((int)ce + 33 + ((cCache*)a)->par1Len + 1), ((cCache*)a)->par2Len))
        {
            result = false;
        }
        else
        {
            result = true;
        }
        return result;
    }



    [return: MarshalAs(UnmanagedType.U1)]
    unsafe internal static bool GetCacheF(cCache* a, int* val1, int* val2, byte callerID, string strParam1, string strParam2, int iParam1, int iParam2, int iParam3)
    {
        // Forwards to CacheHit with the two middle arguments set to zero.
        bool result = CacheHit(a, val1, val2, 0, 0, callerID, strParam1, strParam2, iParam1, iParam2, iParam3);
        return result;
    }

    unsafe internal static void SetCacheF(cCache* a, int val1, int val2, byte callerID, string strParam1, string strParam2, int iParam1, int iParam2, int iParam3)
    {
        CacheRead(a, val1, val2, 0, 0, callerID, strParam1, strParam2, iParam1, iParam2, iParam3);
    }
    unsafe internal static ushort FindCEForCacheWrite(cCache* a)
    {
        tCacheElem* ce, next;
        tCacheElem* prev = null;
        next = null;
		
        ((cCache*)a)->ActiveEntry = (ushort)(((cCache*)a)->ActiveEntry + 1);
        // Write slots cycle through 1..16384, overwriting the oldest element in turn.
        if (((cCache*)a)->ActiveEntry > 16384)
        {
            ((cCache*)a)->ActiveEntry = 1;
        }
		
        // Each element is 168 bytes, indexed from a base offset of 65540 in the block.
        ce = (tCacheElem*)(65540 + (int)(((cCache*)a)->ActiveEntry) * 168 + (int)a);
        if (((tCacheElem*)ce)->Next != 0)
        {
            next = (tCacheElem*)(65540 + (int)(((tCacheElem*)ce)->Next) * 168 + (int)a);
        }
        if (((tCacheElem*)ce)->Prev != 0)
        {
            prev = (tCacheElem*)(65540 + (int)(((tCacheElem*)ce)->Prev) * 168 + (int)a);
        }

        // Unlinks the element from its chain. If it was the head and has a successor, that
        // successor becomes the head and takes over its hash.
        if (next != null && prev != null)
        {
            ((tCacheElem*)next)->Prev = ((tCacheElem*)ce)->Prev;
            ((tCacheElem*)prev)->Next = ((tCacheElem*)ce)->Next;
        }
        else if (prev != null)
        {
            ((tCacheElem*)prev)->Next = 0;
        }
        else if (next != null)
        {
            ((tCacheElem*)next)->Prev = 0;
            ((tCacheElem*)next)->hash = ((tCacheElem*)ce)->hash;
            ((cCache*)a)->Head[((tCacheElem*)ce)->hash] = ((tCacheElem*)ce)->Next;
        }
        else
        {
            // A lone element is removed from Head only if it was hashed, because slot 0 of Head is
            // never used.
            if (((tCacheElem*)ce)->hash != 0)
            {
                ((cCache*)a)->Head[((tCacheElem*)ce)->hash] = 0;
            }
        }

        ((tCacheElem*)ce)->Next = 0;
        ((tCacheElem*)ce)->Prev = 0;
        ((tCacheElem*)ce)->hash = 0;

        ushort result = ((cCache*)a)->ActiveEntry;
        return result;
    }

    internal static double diffInH(double refTime)
    {
        double result;
        DateTime t = DateTime.Now.ToLocalTime();
        // The OLE Automation date difference is in days, and multiplying by 24 gives hours.
        result=(t.ToOADate() - refTime) * 24;
        return result;
    }

    [return: MarshalAs(UnmanagedType.U1)]
    unsafe internal static bool containsTS(cLog* a, string msg)
    {
        int i;
        bool result;
        // After more than an hour, the window restarts and 25 counters at 16-byte spacing are
        // zeroed.
        if (diffInH(((cLog*)a)->tsMLine) > 1)
        {
            DateTime t = DateTime.Now;
            ((cLog*)a)->tsMLine = t.ToOADate();
            ((cLog*)a)->linesInTime = 0;
            for (i = 0; i <= 24; i++)
            {
                *(int*)((byte*)a + 8 + i * 16 + 4) = 0;
            }
        }
        ((cLog*)a)->linesInTime = ((cLog*)a)->linesInTime + msg.Length;
        // Reports the log as full once 50000 message characters have been counted within the
        // current hour window.
        if ((uint)((cLog*)a)->linesInTime >= 50000)
        {
            result = true;
        }
        else
        {
            result = false;
        }

        return result;
    }
}
