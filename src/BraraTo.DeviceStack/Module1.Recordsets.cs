/*
 * Recordset helpers treat a Recordset as a cursor over the KlassX table of a DataSet. The GCHandle
 * at its start, read as fz, yields the DataSet; the int at offset 12 is the current row index, the
 * byte at 16 drives atEOF, and the int at 20 is set by btSetParent. Getters read a field through
 * ReadField and fall back to a default when it is empty, while setters write the current row
 * directly. The fx, fy, fz and am helpers keep managed objects reachable from native structs as
 * GCHandles held in 32-bit ints. They follow an Alloc, Set, Get, Release order.
 */
using System;
using System.Data;
using System.Data.SQLite;
using System.Runtime.InteropServices;
using DrvBaseLib;

unsafe partial class Module1
{
    /// <summary>
    /// Renders a table as text in three parts. First comes a line of [column names], then a line of
    /// (type names) with "System." dropped, so System.Int32 shows as (Int32), then one line per
    /// row. Each line is trimmed of trailing whitespace and ended with CRLF. A null table yields a
    /// fixed message instead of throwing.
    /// </summary>
    unsafe internal static string tableToString(DataTable table, string seperatorStr)
    {
        int* colWidth = null;

        string resultStr = "";
        string result = "";
        string str;
        int x, i, y; int j;

        result = resultStr;
        resultStr = "";

        if (table == null)
        {
            return "Info: NO RESULT-TABLE";
        }

        int cols = table.Columns.Count;
        int rows = table.Rows.Count;

        // A null separator selects fixed-width mode, where widths are measured here and passed to
        // Format0. With a separator, colWidth stays null and Format0 receives no widths.
        if (seperatorStr == null)
        {
            colWidth = (int*)Marshal.AllocHGlobal(cols * sizeof(int)).ToPointer();

            // The last column gets width 0 and the loop below skips it, so it is never measured
            // and its type label is never cut.
            colWidth[cols - 1] = 0;

            for (x = 0; x < cols - 1; x++)
            {
                // The width is the larger of the header length plus 3 and the longest cell plus 1,
                // both after RemoveCtrl. A header "Name" gives 7, and a 9-character cell raises it
                // to 10.
                j = RemoveCtrl(table.Columns[x].ToString()).Length + 3;
                colWidth[x] = j;
                for (y = 0; y < rows; y++)
                {
                    i = RemoveCtrl(table.Rows[y][x].ToString()).Length + 1;
                    if (colWidth[x] < i)
                    {
                        colWidth[x] = i;
                    }
                }
            }
        }


        resultStr = "";
        for (x = 0; x < cols; x++)
        {
            resultStr = resultStr + Format0("[" + RemoveCtrl(table.Columns[x].ToString()) + "]", seperatorStr, colWidth, x);
        }
        result = result + resultStr.TrimEnd(new char[] { }) + "\r\n";


        resultStr = "";
        for (x = 0; x < cols; x++)
        {
            // In fixed-width mode the type label is cut to exactly the column width, so a long
            // type name cannot shift the later columns.
            str = "(" + table.Columns[x].DataType.FullName.Replace("System.", "") + ")";
            str = Format0(str, seperatorStr, colWidth, x);

            if (colWidth != null)
            {
                if (colWidth[x] > 0)
                {
                    str = str.Substring(0, colWidth[x]);
                }
            }

            resultStr = resultStr + str;
        }
        result = result + resultStr.TrimEnd(new char[] { }) + "\r\n";




        for (y = 0; y < rows; y++)
        {
            resultStr = "";
            for (x = 0; x < cols; x++)
            {
                resultStr = resultStr + Format0(RemoveCtrl(table.Rows[y][x].ToString()), seperatorStr, colWidth, x);
            }
            result = result + resultStr.TrimEnd(new char[] { }) + "\r\n";
        }

        // The widths live in unmanaged memory from AllocHGlobal, so they are freed here once every
        // line is built.
        if (colWidth != null)
        {
            Marshal.FreeHGlobal(new IntPtr(colWidth));
            colWidth = null;
        }

        return result;
    }
    internal static void WriteToClipboard(string text)
    {
    }



    /// <summary>
    /// Stores Inst as the int at offset 20 of the recordset.
    /// </summary>
    unsafe internal static void btSetParent(Recordset* b, int Inst)
    {
        *(int*)((byte*)b + 20) = Inst;
    }
    /// <summary>
    /// The DataSet handle sits at the start of the recordset, which is why a Recordset pointer can
    /// be read as fz.
    /// </summary>
    unsafe internal static DataSet btGetDS(Recordset* b)
    {
        DataSet result = dtsGet((fz*)b);
        return result;
    }
    /// <summary>
    /// All Get*Attrib methods share one rule: an empty string from ReadField means no value, and
    /// the caller's default NZ is returned.
    /// </summary>
    unsafe internal static string GetStrAttrib(Recordset* b, string name, string NZ)
    {
        string bitStr = null;

        bitStr = ReadField(b, name);
        if (bitStr == "")
        {
            return NZ;
        }
        else
        {
            return bitStr;
        }
    }
    /// <summary>
    /// Non-empty text goes through DateTime.Parse with the current culture and returns as an OLE
    /// Automation date. Text it cannot parse throws FormatException.
    /// </summary>
    unsafe internal static double GetDateAttrib(Recordset* b, string name, double NZ)
    {
        string bitStr = null;

        bitStr = ReadField(b, name);
        if (bitStr == "")
        {
            return NZ;
        }
        else
        {
            DateTime dt = DateTime.Parse(bitStr);
            return dt.ToOADate();
        }
    }
    /// <summary>
    /// A blank field returns NZ; otherwise the result comes from myVal applied to the field text,
    /// not from the typed cell.
    /// </summary>
    unsafe internal static int GetLongAttrib(Recordset* b, string name, int NZ)
    {
        string bitStr = null;

        bitStr = ReadField(b, name);
        if (bitStr == "")
        {
            return NZ;
        }
        else
        {
            return (int)myVal(bitStr);
        }
    }
    /// <summary>
    /// The setters write straight into the row at the current index (offset 12) of KlassX, boxing
    /// the value. The index must lie within the rows, or DataRowCollection throws
    /// IndexOutOfRangeException.
    /// </summary>
    unsafe internal static void SetStrAttrib(Recordset* b, string name, string value)
    {
        ti_int_pvoid_dtsGet((fz*)b).Tables["KlassX"].Rows[*(int*)((byte*)b + 12)][name] = value;
    }
    unsafe internal static void SetLongAttrib(Recordset* b, string name, int value)
    {
        ti_int_pvoid_dtsGet((fz*)b).Tables["KlassX"].Rows[*(int*)((byte*)b + 12)][name] = value;
    }
    unsafe internal static void SetSingleAttrib(Recordset* b, string name, float value)
    {
        ti_int_pvoid_dtsGet((fz*)b).Tables["KlassX"].Rows[*(int*)((byte*)b + 12)][name] = value;
    }
    unsafe internal static void SetBoolAttrib(Recordset* b, string name, [MarshalAs(UnmanagedType.U1)] bool value)
    {
        ti_int_pvoid_dtsGet((fz*)b).Tables["KlassX"].Rows[*(int*)((byte*)b + 12)][name] = value;
    }
    unsafe internal static void SetDoubleAttrib(Recordset* b, string name, double value)
    {
        ti_int_pvoid_dtsGet((fz*)b).Tables["KlassX"].Rows[*(int*)((byte*)b + 12)][name] = value;
    }

    /// <summary>
    /// Any text that myVal reads as nonzero counts as true, so "1" and "-1" are both true.
    /// </summary>
    [return: MarshalAs(UnmanagedType.U1)]
    unsafe internal static bool GetBoolAttrib(Recordset* b, string name, [MarshalAs(UnmanagedType.U1)] bool NZ)
    {
        string bitStr = null;
        bitStr = ReadField(b, name);

        if (bitStr == "")
        {
            return NZ;
        }
        else
        {
            return myVal(bitStr) != 0;
        }
    }
    /// <summary>
    /// ReadField only decides between NZ and a value. The value itself is the raw cell unboxed as
    /// double and narrowed to float, so the column must hold doubles or the unboxing throws
    /// InvalidCastException.
    /// </summary>
    unsafe internal static float GetSingleAttrib(Recordset* b, string name, float NZ)
    {
        string bitStr = null;
        bitStr = ReadField(b, name);

        if (bitStr == "")
        {
            return NZ;
        }
        else
        {
            return (float)(double)(ti_int_pvoid_dtsGet((fz*)b).Tables["KlassX"].Rows[*(int*)((byte*)b + 12)][name]);
        }
    }
    /// <summary>
    /// As in GetSingleAttrib, the cell is unboxed directly and must hold a boxed double.
    /// </summary>
    unsafe internal static double GetDoubleAttrib(Recordset* b, string name, double NZ)
    {
        string bitStr = null;
        bitStr = ReadField(b, name);

        if (bitStr == "")
        {
            return NZ;
        }
        else
        {
            return (double)(ti_int_pvoid_dtsGet((fz*)b).Tables["KlassX"].Rows[*(int*)((byte*)b + 12)][name]);
        }
    }
    /// <summary>
    /// Appends a row built from an empty value array, so every column takes its default, and moves
    /// the current index to that new last row. With 3 rows before the call, the index becomes 3.
    /// </summary>
    unsafe internal static void NewBtRecord(Recordset* b)
    {
        System.Data.DataRowCollection recs = null;

        object[] row = new object[] { };
        ti_int_pvoid_dtsGet((fz*)b).Tables["KlassX"].Rows.Add(row);

        recs = ((ti_int_pvoid_dtsGet((fz*)b).Tables["KlassX"]) as System.Data.DataTable).Rows;
        *(int*)((byte*)b + 12) = recs.Count - 1;
    }




    /// <summary>
    /// Opens an edit on the current row with BeginEdit; no EndEdit or CancelEdit is issued here.
    /// </summary>
    unsafe internal static void btStepAuf(Recordset* b)
    {
        ti_int_pvoid_dtsGet((fz*)b).Tables["KlassX"].Rows[*(int*)((byte*)b + 12)].BeginEdit();
    }
    /// <summary>
    /// The Move* methods only change the index at offset 12, with no bounds checks. MovePrevious
    /// from row 0 gives -1, which RtIsBOF reports, and MoveNext can step past the last row.
    /// </summary>
    unsafe internal static void MoveNext(Recordset* b)
    {
        *(int*)((byte*)b + 12) = *(int*)((byte*)b + 12) + 1;
    }
    unsafe internal static void MovePrevious(Recordset* b)
    {
        *(int*)((byte*)b + 12) = *(int*)((byte*)b + 12) - 1;
    }
    unsafe internal static void MoveFirst(Recordset* b)
    {
        *(int*)((byte*)b + 12) = 0;
    }
    /// <summary>
    /// On an empty table this sets the index to -1, the state that RtIsBOF treats as before the
    /// first row.
    /// </summary>
    unsafe internal static void MoveLast(Recordset* b)
    {
        System.Data.DataRowCollection recs = null;
        recs = ((ti_int_pvoid_dtsGet((fz*)b).Tables["KlassX"]) as System.Data.DataTable).Rows;
        *(int*)((byte*)b + 12) = recs.Count - 1;
    }
    /// <summary>
    /// Returns true only when the current index is below 0.
    /// </summary>
    [return: MarshalAs(UnmanagedType.U1)]
    unsafe internal static bool RtIsBOF(Recordset* b)
    {
        bool result;
        System.Data.DataRowCollection recs = null;
        recs = ((ti_int_pvoid_dtsGet((fz*)b).Tables["KlassX"]) as System.Data.DataTable).Rows;
        if (*(int*)((byte*)b + 12) < 0)
        {
            result = true;
        }
        else
        {
            result = false;
        }

        return result;
    }
    /// <summary>
    /// Counts the rows of KlassX whatever the current index is.
    /// </summary>
    unsafe internal static int RtRecordCount(Recordset* b)
    {
        System.Data.DataRowCollection recs = null;
        recs = ((ti_int_pvoid_dtsGet((fz*)b).Tables["KlassX"]) as System.Data.DataTable).Rows;
        int result = recs.Count;

        return result;
    }
    /// <summary>
    /// Reads the byte at offset 16: zero means end of file, and any other value means not at the
    /// end. The row index is not consulted.
    /// </summary>
    [return: MarshalAs(UnmanagedType.U1)]
    unsafe internal static bool atEOF(Recordset* b)
    {
        int eof;
        if (*((byte*)b + 16) == 0)
        {
            eof = 1;
        }
        else
        {
            eof = 0;
        }
        bool result = eof != 0;
        return result;
    }
	
	
    /// <summary>
    /// Clears valid and zeroes all six keys, so the next GroupChanged call reports a change
    /// whatever keys it receives.
    /// </summary>
    unsafe internal static cGroup* cGroup_new(cGroup* a)
    {
        ((cGroup*)a)->valid = 0;
        ((cGroup*)a)->key1 = 0;
        ((cGroup*)a)->key2 = 0;
        ((cGroup*)a)->key3 = 0;
        ((cGroup*)a)->key4 = 0;
        ((cGroup*)a)->key5 = 0;
        ((cGroup*)a)->key6 = 0;
        return a;
    }
    /// <summary>
    /// Reports a change when any of the six keys differs from the stored ones or nothing valid is
    /// stored yet. It then stores the new keys and marks them valid. Two calls with (1,2,0,0,0,0)
    /// return true, then false; changing key2 to 3 returns true again.
    /// </summary>
    [return: MarshalAs(UnmanagedType.U1)]
    unsafe internal static bool GroupChanged(cGroup* a, int key1, int key2, int key3, int key4, int key5, int key6)
    {
        bool result = false;

        if (key1 != ((cGroup*)a)->key1) result = true;
        if (key2 != ((cGroup*)a)->key2) result = true;
        if (key3 != ((cGroup*)a)->key3) result = true;
        if (key4 != ((cGroup*)a)->key4) result = true;
        if (key5 != ((cGroup*)a)->key5) result = true;
        if (key6 != ((cGroup*)a)->key6) result = true;
        if (((cGroup*)a)->valid == 0) result = true;

        ((cGroup*)a)->valid = 1;
        ((cGroup*)a)->key1 = key1;
        ((cGroup*)a)->key2 = key2;
        ((cGroup*)a)->key3 = key3;
        ((cGroup*)a)->key4 = key4;
        ((cGroup*)a)->key5 = key5;
        ((cGroup*)a)->key6 = key6;
        return result;
    }
    /// <summary>
    /// Applies the same rule to float keys. Because NaN never equals itself, a NaN key reports a
    /// change on every call.
    /// </summary>
    [return: MarshalAs(UnmanagedType.U1)]
    unsafe internal static bool GroupChanged(cGroup* a, float key1, float key2, float key3, float key4, float key5, float key6)
    {
        bool result = false;

        if (key1 != ((cGroup*)a)->key1) result = true;
        if (key2 != ((cGroup*)a)->key2) result = true;
        if (key3 != ((cGroup*)a)->key3) result = true;
        if (key4 != ((cGroup*)a)->key4) result = true;
        if (key5 != ((cGroup*)a)->key5) result = true;
        if (key6 != ((cGroup*)a)->key6) result = true;
        if (((cGroup*)a)->valid == 0) result = true;

        ((cGroup*)a)->valid = 1;
        ((cGroup*)a)->key1 = key1;
        ((cGroup*)a)->key2 = key2;
        ((cGroup*)a)->key3 = key3;
        ((cGroup*)a)->key4 = key4;
        ((cGroup*)a)->key5 = key5;
        ((cGroup*)a)->key6 = key6;
        return result;
    }
    /// <summary>
    /// Double version of the same rule, with the same NaN behavior.
    /// </summary>
    [return: MarshalAs(UnmanagedType.U1)]
    unsafe internal static bool GroupChanged(cGroup* a, double key1, double key2, double key3, double key4, double key5, double key6)
    {
        bool result = false;

        if (key1 != ((cGroup*)a)->key1) result = true;
        if (key2 != ((cGroup*)a)->key2) result = true;
        if (key3 != ((cGroup*)a)->key3) result = true;
        if (key4 != ((cGroup*)a)->key4) result = true;
        if (key5 != ((cGroup*)a)->key5) result = true;
        if (key6 != ((cGroup*)a)->key6) result = true;
        if (((cGroup*)a)->valid == 0) result = true;

        ((cGroup*)a)->valid = 1;
        ((cGroup*)a)->key1 = key1;
        ((cGroup*)a)->key2 = key2;
        ((cGroup*)a)->key3 = key3;
        ((cGroup*)a)->key4 = key4;
        ((cGroup*)a)->key5 = key5;
        ((cGroup*)a)->key6 = key6;
        return result;
    }
    /// <summary>
    /// The int in value is a GCHandle converted back through IntPtr, and its target is cast to
    /// SQLiteConnection. A released handle (value 0) makes the conversion throw
    /// InvalidOperationException.
    /// </summary>
    [System.Security.SecuritySafeCritical]
    unsafe internal static SQLiteConnection dbGet(fx* a)
    {
        return (SQLiteConnection)((GCHandle)new IntPtr(((fx*)a)->value)).Target;
    }
    /// <summary>
    /// Performs the same lookup as dbGet.
    /// </summary>
    [System.Security.SecuritySafeCritical]
    internal static SQLiteConnection ti_int_pvoid_dbGet(fx* a)
    {
        return ((SQLiteConnection)((GCHandle)new IntPtr(((fx*)a)->value)).Target);
    }
    /// <summary>
    /// Replaces the target of the handle already stored, so dbAlloc must run first; no handle is
    /// created or freed.
    /// </summary>
    [System.Security.SecurityCritical, System.Diagnostics.DebuggerStepThrough]
    unsafe internal static fx* ti_int_pvoid_dbSet(fx* a, SQLiteConnection t)
    {
        GCHandle handle = (GCHandle)new IntPtr(((fx*)a)->value);
        handle.Target = t;
        return a;
    }
    /// <summary>
    /// Frees the handle and zeroes value. After that, any Get, Set or second Release on this struct
    /// throws.
    /// </summary>
    [System.Security.SecurityCritical, System.Diagnostics.DebuggerStepThrough]
    unsafe internal static void dbRelease(fx* a)
    {
        ((GCHandle)new IntPtr(((fx*)a)->value)).Free();
        ((fx*)a)->value = 0;
    }
    /// <summary>
    /// Allocates a normal GCHandle that keeps the connection alive until dbRelease and stores it in
    /// 32 bits. IntPtr.ToInt32 throws OverflowException if the handle value does not fit in an int.
    /// </summary>
    unsafe internal static fx* dbAlloc(fx* a, SQLiteConnection t)
    {
        ((fx*)a)->value = ((IntPtr)GCHandle.Alloc(t)).ToInt32();
        return a;
    }




    /// <summary>
    /// Follows the same pattern for a string held in an am record; the handle keeps the string
    /// alive until it is freed.
    /// </summary>
    unsafe internal static am* bzpSetStringAlloc(am* a, String t)
    {
        ((am*)a)->value = ((IntPtr)GCHandle.Alloc(t)).ToInt32();
        return a;
    }
    [System.Security.SecuritySafeCritical]
    unsafe internal static SQLiteDataAdapter dbAdapGet(fy* a)
    {
        return (SQLiteDataAdapter)((GCHandle)new IntPtr(((fy*)a)->value)).Target;
    }
    [System.Security.SecuritySafeCritical]
    internal static SQLiteDataAdapter ti_int_pvoid_dbAdapGet(fy* a)
    {
        return ((SQLiteDataAdapter)((GCHandle)new IntPtr(((fy*)a)->value)).Target);
    }
    [System.Security.SecurityCritical, System.Diagnostics.DebuggerStepThrough]
    unsafe internal static fy* ti_int_pvoid_dbAdapSet(fy* a, SQLiteDataAdapter t)
    {
        GCHandle handle = (GCHandle)new IntPtr(((fy*)a)->value);
        handle.Target = t;
        return a;
    }
    [System.Security.SecurityCritical, System.Diagnostics.DebuggerStepThrough]
    unsafe internal static void dbAdapRelease(fy* a)
    {
        ((GCHandle)new IntPtr(((fy*)a)->value)).Free();
        ((fy*)a)->value = 0;
    }
    /// <summary>
    /// Allocates a handle with no target, which ti_int_pvoid_dbAdapSet fills and dbAdapRelease
    /// frees.
    /// </summary>
    [System.Diagnostics.DebuggerStepThrough, System.Security.SecuritySafeCritical]
    unsafe internal static fy* dbAdapAlloc(fy* a)
    {
        ((fy*)a)->value = ((IntPtr)GCHandle.Alloc(null)).ToInt32();
        return a;
    }

    /// <summary>
    /// Both DataSet getters behave the same, reading the handle stored at the start of the struct.
    /// </summary>
    [System.Security.SecuritySafeCritical]
    unsafe internal static DataSet ti_int_pvoid_dtsGet(fz* a)
    {
        return ((DataSet)((GCHandle)new IntPtr(((fz*)a)->value)).Target);
    }
    [System.Security.SecuritySafeCritical]
    unsafe internal static DataSet dtsGet(fz* a)
    {
        return ((DataSet)((GCHandle)new IntPtr(((fz*)a)->value)).Target);
    }
    /// <summary>
    /// Retargets the existing handle, so dtsAlloc must run first.
    /// </summary>
    [System.Diagnostics.DebuggerStepThrough, System.Security.SecurityCritical]
    unsafe internal static fz* dtsSet(fz* a, DataSet t)
    {
        GCHandle handle = (GCHandle)new IntPtr(((fz*)a)->value);
        handle.Target = t;
        return a;
    }
    [System.Security.SecurityCritical, System.Diagnostics.DebuggerStepThrough]
    unsafe internal static void dtsRelease(fz* a)
    {
        ((GCHandle)new IntPtr(((fz*)a)->value)).Free();
        ((fz*)a)->value = 0;
    }
    /// <summary>
    /// Creates the empty handle that dtsSet fills and dtsRelease frees. Until a DataSet is set, the
    /// getters return null.
    /// </summary>
    [System.Diagnostics.DebuggerStepThrough, System.Security.SecuritySafeCritical]
    unsafe internal static fz* dtsAlloc(fz* a)
    {
        ((fz*)a)->value = ((IntPtr)GCHandle.Alloc(null)).ToInt32();
        return a;
    }

}
