internal partial class Module1
{
    /// <summary>
    /// Reads the 32-bit integer stored 16 bytes into the observer's memory. The pointer must be
    /// valid and point to at least 20 readable bytes.
    /// </summary>
    internal static unsafe int GetObserverValue(DrvBaseLib.cObserver* observer)
    {
        int value = *(int*)((nint)observer + 16);
        return value;
    }
    /// <summary>
    /// Returns the "isNoFwDevice" value that cgp yields for the filter "ID=" plus myStr(DevClass).
    /// The 0 and false arguments are passed unchanged, so what comes back for an unknown ID depends
    /// on cgp.
    /// </summary>
    [return: System.Runtime.InteropServices.MarshalAs(System.Runtime.InteropServices.UnmanagedType.U1)]
    internal static bool IsNoFirmwareDevice(int DevClass)
    {
        bool result = cgp("isNoFwDevice", "DeviceClasses", "ID=" + myStr(DevClass), 0, false);
        return result;
    }
    /// <summary>
    /// Frees the GCHandle whose integer value is stored in the first four bytes of root, then
    /// zeroes that slot. The slot must hold a live handle, and each handle may be freed only once.
    /// Zeroing the slot lets later code tell a released root from a live one.
    /// </summary>
    [System.Diagnostics.DebuggerStepThrough]
    [System.Security.SecurityCritical]
    internal static unsafe void FreeRoot(ck* root)
    {
        System.Runtime.InteropServices.GCHandle handle = (System.Runtime.InteropServices.GCHandle)new System.IntPtr(*(int*)root);
        handle.Free();
        *(int*)root = 0;
    }
    /// <summary>
    /// Makes root refer to the same object as r, through a new handle of its own. After this, root
    /// and r each own a separate handle, so each needs its own FreeRoot. Freeing one leaves the
    /// other still valid.
    /// </summary>
    [System.Runtime.CompilerServices.SpecialName]
    internal static unsafe ck* InitRoot(ck* root, ck* r)
    {
        nint sourcePtr = new System.IntPtr(*(int*)r);
        System.IntPtr newPtr;
        System.Runtime.InteropServices.GCHandle source = (System.Runtime.InteropServices.GCHandle)sourcePtr;
        // A fresh handle is allocated for the target instead of copying r's handle value. Copying
        // the value would give two roots one handle, and freeing either would break the other.
        newPtr = (nint)System.Runtime.InteropServices.GCHandle.Alloc(source.Target);
        *(int*)root = newPtr.ToInt32();
        return root;
    }
    /// <summary>
    /// Stores a new handle to t in root's first four bytes, overwriting them. Any handle already in
    /// that slot is not freed here.
    /// </summary>
    internal static unsafe ck* InitRoot(ck* root, object t)
    {
        System.IntPtr newPtr = (nint)System.Runtime.InteropServices.GCHandle.Alloc(t);
        *(int*)root = newPtr.ToInt32();
        return root;
    }
    /// <summary>
    /// Casts the target of root's handle to string. A handle whose target is null gives null.
    /// </summary>
    [System.Security.SecuritySafeCritical]
    internal static unsafe string GetRootString(am* root)
    {
        string text;
        System.Runtime.InteropServices.GCHandle handle = (System.Runtime.InteropServices.GCHandle)new System.IntPtr(*(int*)root);
        text = (string)handle.Target;
        return text;
    }
    /// <summary>
    /// Copies r's string into the handle root already owns, so no handle is allocated or freed. The
    /// root must already have been set up by InitRootString or InitRoot.
    /// </summary>
    internal static unsafe am* AssignRootString(am* root, am* r)
    {
        string text = null;
        text = GetRootString(r);
        am* result;
        System.Runtime.InteropServices.GCHandle handle = (System.Runtime.InteropServices.GCHandle)new System.IntPtr(*(int*)root);
        handle.Target = text;
        result = root;
        return result;
    }
    /// <summary>
    /// Points root's existing handle at t. As with the overload above, root must already hold a
    /// live handle.
    /// </summary>
    [System.Diagnostics.DebuggerStepThrough]
    [System.Security.SecurityCritical]
    internal static unsafe am* AssignRootString(am* root, string t)
    {
        am* result;
        System.Runtime.InteropServices.GCHandle handle = (System.Runtime.InteropServices.GCHandle)new System.IntPtr(*(int*)root);
        handle.Target = t;
        result = root;
        return result;
    }
    /// <summary>
    /// Gives root a new handle to the same string target as r. It works like InitRoot, so both
    /// roots must be released separately.
    /// </summary>
    [System.Runtime.CompilerServices.SpecialName]
    internal static unsafe am* InitRootString(am* root, am* r)
    {
        nint sourcePtr = new System.IntPtr(*(int*)r);
        System.IntPtr newPtr;
        System.Runtime.InteropServices.GCHandle source = (System.Runtime.InteropServices.GCHandle)sourcePtr;
        newPtr = (nint)System.Runtime.InteropServices.GCHandle.Alloc(source.Target);
        *(int*)root = newPtr.ToInt32();
        return root;
    }
    /// <summary>
    /// Sizes the string to _Newsize. If the new size is at most the current one, bxz gets the new
    /// size. If it is larger, byb gets the shortfall and the fill character. For example, with size
    /// 3 and _Newsize 5, byb is called with 2 and _Ch.
    /// </summary>
    internal static unsafe void ResizeString(std.CharString* str, uint _Newsize, sbyte _Ch)
    {
        uint size = StringSize(str);
        if (_Newsize <= size)
        {
            bxz(str, _Newsize);
        }
        else
        {
            byb(str, _Newsize - size, _Ch);
        }
    }
    /// <summary>
    /// Returns the address of the character at _Off, counted from the buffer that djz yields for
    /// the string's storage. There is no range check, so the caller must keep _Off within the
    /// string.
    /// </summary>
    internal static unsafe sbyte* StringAt(std.CharString* str, uint _Off)
    {
        sbyte* result;
        std.StringVal* storage = dka((std.StringAlloc*)str);
        result = (sbyte*)((nint)djz(storage) + (int)_Off);
        return result;
    }
    /// <summary>
    /// Assigns through AssignStringCore and returns the destination.
    /// </summary>
    internal static unsafe std.CharString* AssignString(std.CharString* str, std.CharString* _Right)
    {
        AssignStringCore(str, _Right);
        std.CharString* result = str;
        return result;
    }
    /// <summary>
    /// Forwards to the blh overload that takes a character pointer, and returns whatever blh
    /// returns.
    /// </summary>
    internal static unsafe std.CharString* AssignCString(std.CharString* str, sbyte* _Ptr)
    {
        std.CharString* result = blh(str, _Ptr);
        return result;
    }
    /// <summary>
    /// Applies MoveAllocator to the container's allocator, which dkb fetches. MoveAllocator changes
    /// neither allocator.
    /// </summary>
    internal static unsafe void MoveAllocatorFrom(std.StringAlloc* container, std.CharAllocator* _Al)
    {
        MoveAllocator(dkb(container), _Al);
    }
    /// <summary>
    /// Reads the length as the 32-bit integer at offset 16 of the storage that bjn returns.
    /// AssignStringCore reads the same offset for the source length.
    /// </summary>
    internal static unsafe uint StringSize(std.CharString* str)
    {
        return (uint)(*(int*)((nint)bjn((std.StringAlloc*)str) + 16));
    }
    /// <summary>
    /// Copies _Right into str, unless both are the same object, in which case str is returned
    /// untouched. Otherwise the allocator is copied first, and then blh gets the source data
    /// pointer and length.
    /// </summary>
    internal static unsafe std.CharString* AssignStringCore(std.CharString* str, std.CharString* _Right)
    {
        if ((nint)str != (nint)AddressOfString(_Right))
        {
            CopyAllocatorFrom((std.StringAlloc*)str, bjo((std.StringAlloc*)_Right));
            std.StringVal* rightStorage = bjn((std.StringAlloc*)_Right);
            // The length passed to blh is read from offset 16 of the source storage, which is the
            // field StringSize reads.
            blh(str, bjl(rightStorage), (uint)(*(int*)((nint)rightStorage + 16)));
        }
        std.CharString* result;
        return result = str;
    }
    /// <summary>
    /// Copies the 24 storage bytes of _Right over the storage of str, then passes _Right to blg.
    /// The tag argument is not used.
    /// </summary>
    internal static unsafe void TakeStringContents(std.CharString* str, std.CharString* _Right, std.ah tag)
    {
        byte* source;
        byte* target;
        std.StringVal* rightStorage = dka((std.StringAlloc*)_Right);
        target = (byte*)AddressOfStorage(dka((std.StringAlloc*)str));
        source = (byte*)AddressOfStorage(rightStorage);
        memcpy(target, source, 24u);
        blg(_Right);
    }
    /// <summary>
    /// Applies CopyAllocator to the container's allocator. CopyAllocator has an empty body, so
    /// neither allocator changes.
    /// </summary>
    internal static unsafe void CopyAllocatorFrom(std.StringAlloc* container, std.CharAllocator* _Al)
    {
        CopyAllocator(dkb(container), _Al);
    }
    /// <summary>
    /// Returns its argument unchanged. MoveString, ForwardString, ForwardAllocator, AddressOfString
    /// and AddressOfStorage are all identity functions of this kind.
    /// </summary>
    internal static unsafe std.CharString* MoveString(std.CharString* _Val)
    {
        std.CharString* result;
        return result = _Val;
    }
    internal static unsafe std.CharString* ForwardString(std.CharString* _Arg)
    {
        std.CharString* result;
        return result = _Arg;
    }
    internal static unsafe std.CharAllocator* ForwardAllocator(std.CharAllocator* _Arg)
    {
        std.CharAllocator* result;
        return result = _Arg;
    }
    /// <summary>
    /// Calls the three-argument MoveAllocator with a default tag.
    /// </summary>
    internal static unsafe void MoveAllocator(std.CharAllocator* _Left, std.CharAllocator* _Right)
    {
        std.ah tag = default(std.ah);
        MoveAllocator(_Left, _Right, tag);
    }
    /// <summary>
    /// AssignStringCore compares against this result to detect self-assignment.
    /// </summary>
    internal static unsafe std.CharString* AddressOfString(std.CharString* _Val)
    {
        std.CharString* result;
        return result = _Val;
    }
    internal static unsafe std.StringVal* AddressOfStorage(std.StringVal* _Val)
    {
        std.StringVal* result;
        return result = _Val;
    }
    /// <summary>
    /// Calls the three-argument CopyAllocator with a default tag.
    /// </summary>
    internal static unsafe void CopyAllocator(std.CharAllocator* _Left, std.CharAllocator* _Right)
    {
        std.ak tag = default(std.ak);
        CopyAllocator(_Left, _Right, tag);
    }
    /// <summary>
    /// Returns the target of root's handle without type checks. The slot must hold a live handle.
    /// </summary>
    [System.Security.SecuritySafeCritical]
    internal static unsafe object GetRootObject(ck* root)
    {
        object target;
        System.Runtime.InteropServices.GCHandle handle = (System.Runtime.InteropServices.GCHandle)new System.IntPtr(*(int*)root);
        target = handle.Target;
        return target;
    }
    /// <summary>
    /// Only passes _Right through ForwardAllocator and discards the result, so moving an allocator
    /// has no effect on either side.
    /// </summary>
    internal static unsafe void MoveAllocator(std.CharAllocator* _Left, std.CharAllocator* _Right, std.ah tag)
    {
        ForwardAllocator(_Right);
    }
    internal static unsafe void CopyAllocator(std.CharAllocator* left, std.CharAllocator* right, std.ak tag)
    {
    }
    /// <summary>
    /// Returns 1 when the integer at offset 4 of the block is greater than zero. It returns 0 for
    /// zero or negative values.
    /// </summary>
    internal static unsafe int BlockHasData(ldbmisc.Block* block)
    {
        int result;
        if (*(int*)((nint)block + 4) > 0)
        {
            result = 1;
        }
        else
        {
            result = 0;
        }
        return result;
    }
    /// <summary>
    /// Reads the static field to, which SetGlobalFlag writes. Both share that one field for the
    /// whole process.
    /// </summary>
    [return: System.Runtime.InteropServices.MarshalAs(System.Runtime.InteropServices.UnmanagedType.U1)]
    internal static bool GetGlobalFlag()
    {
        bool result = to;
        return result;
    }
    internal static void SetGlobalFlag([System.Runtime.InteropServices.MarshalAs(System.Runtime.InteropServices.UnmanagedType.U1)] bool val)
    {
        to = val;
    }
    /// <summary>
    /// Returns the "EE_Size" value that cgm yields for the class-variant ID stored at offset 12 of
    /// DrD. The ID is formatted with myStr, and 0 is passed as the last two arguments.
    /// </summary>
    internal static unsafe int GetEepromSize(DrvBaseLib.cDrvData* DrD)
    {
        int size = cgm("EE_Size", "DevClassVariants", "ID=" + myStr(*(int*)((nint)DrD + 12)), 0, 0);
        return size;
    }
    /// <summary>
    /// Replaces each of the two class fields in DrD when cgm returns 0 for its ID. The int at
    /// offset 8 falls back to the ushort at 84. The ushort at 88 falls back to the ushort at 90.
    /// The two checks are independent. GetFileDeviceClass later reads these same offsets 8 and 88.
    /// </summary>
    internal static unsafe void ValidateDeviceClasses(DrvBaseLib.tDrvDev* DrD)
    {
        if (cgm("ID", "DeviceClasses", string.Concat((object)"ID=", (object)(*(int*)((nint)DrD + 8))), 0, 0) == 0)
        {
            *(int*)((nint)DrD + 8) = *(ushort*)((nint)DrD + 84);
        }
        if (cgm("ID", "DeviceClasses", string.Concat((object)"ID=", (object)(*(ushort*)((nint)DrD + 88))), 0, 0) == 0)
        {
            *(ushort*)((nint)DrD + 88) = *(ushort*)((nint)DrD + 90);
        }
    }
    /// <summary>
    /// Writes Len(str)/2 bytes starting at data. Each byte comes from ceg at positions 1, 3, 5 and
    /// so on of str. For a string of length 5, only two bytes are written, from positions 1 and 3.
    /// No check keeps the writes within the size of data.
    /// </summary>
    internal static unsafe void SetBytesFromHex(DrvBaseLib.cDrvData* data, string str)
    {
        for (int index = 0; index < Len(str) / 2; index++)
        {
            *(byte*)((nint)data + index) = ceg(str, index * 2 + 1);
        }
    }
    /// <summary>
    /// Passes the block at offset 8 of devData to blp and returns devData. FreeDevData passes the
    /// same block to blq, so the two calls are meant to be paired.
    /// </summary>
    internal static unsafe svdidata.SDevData* InitDevData(svdidata.SDevData* devData)
    {
        blp((ldbmisc.Block*)((nint)devData + 8));
        return devData;
    }
    internal static unsafe void FreeDevData(svdidata.SDevData* devData)
    {
        blq((ldbmisc.Block*)((nint)devData + 8));
    }
    /// <summary>
    /// Keeps the low 11 bits of the combined value. For example, 14341 (binary 11 1000 0000 0101)
    /// gives 14341 &amp; 2047 = 5.
    /// </summary>
    internal static ushort GetDeviceClass(int combinedDevClass)
    {
        ushort result = (ushort)((ushort)combinedDevClass & 2047u);
        return result;
    }
    /// <summary>
    /// Builds the subclass from bits 12 to 15, plus 16 when bit 11 is set, giving a range of 0 to
    /// 31. For 14341, (14341 &amp; 61440) &gt;&gt; 12 = 3 and (14341 &amp; 2048) &gt;&gt; 7 = 16,
    /// so the subclass is 19.
    /// </summary>
    internal static byte GetDeviceSubClass(int combinedDevClass)
    {
        byte result = (byte)(((combinedDevClass & 61440) >> 12) + ((combinedDevClass & 2048) >> 7));
        return result;
    }
    /// <summary>
    /// Forwards to bzg with the string unchanged.
    /// </summary>
    internal static unsafe void SetPublicData0(DrvBaseLib.cDrvData* data, string strPub0)
    {
        bzg(data, strPub0);
    }
    /// <summary>
    /// Wraps the Win32 GetPrivateProfileStringW call unchanged. The result is the number of
    /// characters copied into lpReturnedString, not counting the terminator.
    /// </summary>
    internal static unsafe uint GetPrivateProfileString(char* lpAppName, char* lpKeyName, char* lpDefault, char* lpReturnedString, uint nSize, char* lpFileName)
    {
        uint result = GetPrivateProfileStringW(lpAppName, lpKeyName, lpDefault, lpReturnedString, nSize, lpFileName);
        return result;
    }
    /// <summary>
    /// Masks the value to its low 11 bits with GetDeviceClass before comparing it with 100. So a
    /// combined value whose class part is at least 100 counts, whatever its subclass bits are.
    /// </summary>
    [return: System.Runtime.InteropServices.MarshalAs(System.Runtime.InteropServices.UnmanagedType.U1)]
    internal static bool IsExtendedDeviceClass(int devClass)
    {
        bool result;
        if (GetDeviceClass(devClass) >= 100)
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
    /// Returns the "isOS" value that cgp yields for this class. The ID is concatenated as a plain
    /// integer here, not through myStr as in IsNoFirmwareDevice.
    /// </summary>
    [return: System.Runtime.InteropServices.MarshalAs(System.Runtime.InteropServices.UnmanagedType.U1)]
    internal static bool IsOsDevice(int devClass)
    {
        bool result = cgp("isOS", "DeviceClasses", string.Concat((object)"ID=", (object)devClass), 0, false);
        return result;
    }
    /// <summary>
    /// Compares the ushort at offset 84 of the device record from GetDrvDev(Z) with 108.
    /// ValidateDeviceClasses also reads offset 84, as a fallback for the class at offset 8.
    /// </summary>
    [return: System.Runtime.InteropServices.MarshalAs(System.Runtime.InteropServices.UnmanagedType.U1)]
    internal static unsafe bool IsLegacyDevice(int Z)
    {
        bool result;
        if (*(ushort*)((nint)GetDrvDev(Z) + 84) < 108)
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
    /// Compares the single byte at offset 137 with appID. An appID outside 0 to 255 can never
    /// match.
    /// </summary>
    [return: System.Runtime.InteropServices.MarshalAs(System.Runtime.InteropServices.UnmanagedType.U1)]
    internal static unsafe bool IsApplication(int appID, int Z)
    {
        bool result;
        if (*(byte*)((nint)GetDrvDev(Z) + 137) == appID)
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
    /// Chooses the class field from bits 16 to 23 of fileHandle. When they are zero, the int at
    /// offset 8 is used. Otherwise the ushort at offset 88 is used. For example, 0x00010005 has
    /// byte 1 and reads offset 88, while 0x00000005 reads offset 8.
    /// </summary>
    internal static unsafe int GetFileDeviceClass(int fileHandle, int Z)
    {
        int result;
        if ((byte)(fileHandle >> 16) == 0)
        {
            result = *(int*)((nint)GetDrvDev(Z) + 8);
        }
        else
        {
            result = *(ushort*)((nint)GetDrvDev(Z) + 88);
        }
        return result;
    }
    /// <summary>
    /// Lists the allowed subclasses per class, switching on class minus 10. Class 10 allows 1 or 2.
    /// Classes 13 and 16 allow 3. Class 15 allows 4. Classes 18, 20, 21 and 26 allow any subclass.
    /// Class 27 allows 1, 2 or 4. Class 28 allows 2 or 4. Class 29 allows 2. Class 30 allows 1 or
    /// 3. Class 56 allows 16. Every other class is rejected.
    /// </summary>
    [return: System.Runtime.InteropServices.MarshalAs(System.Runtime.InteropServices.UnmanagedType.U1)]
    internal static bool IsSupportedSubClass(int I_deviceClass, byte I_deviceSubClass)
    {
        bool result;
        switch (I_deviceClass - 10)
        {
            case 0:
                result = I_deviceSubClass == 1 || I_deviceSubClass == 2;
                break;
            case 3:
            case 6:
                result = I_deviceSubClass == 3;
                break;
            case 5:
                result = I_deviceSubClass == 4;
                break;
            case 8:
            case 10:
            case 11:
            case 16:
                result = true;
                break;
            case 17:
                result = I_deviceSubClass == 1 || I_deviceSubClass == 2 || I_deviceSubClass == 4;
                break;
            case 18:
                result = I_deviceSubClass == 2 || I_deviceSubClass == 4;
                break;
            case 19:
                result = I_deviceSubClass == 2;
                break;
            case 20:
                result = I_deviceSubClass == 1 || I_deviceSubClass == 3;
                break;
            case 46:
                result = I_deviceSubClass == 16;
                break;
            default:
                result = false;
                break;
        }
        return result;
    }
    /// <summary>
    /// Classes of 100 or more (after the 11-bit mask) pass at once. Next the subclass must pass
    /// IsSupportedSubClass. Then a per-class rule applies to a version built as firmware × 65536 +
    /// internal version.
    /// </summary>
    [return: System.Runtime.InteropServices.MarshalAs(System.Runtime.InteropServices.UnmanagedType.U1)]
    internal static bool IsSupportedFirmware(int I_deviceClass, byte I_deviceSubClass, byte I_firmwareVersion, int I_internalFirmwareVersion)
    {
        bool result;
        if (IsExtendedDeviceClass(I_deviceClass))
        {
            result = true;
        }
        else if (!IsSupportedSubClass(I_deviceClass, I_deviceSubClass))
        {
            result = false;
        }
        else
        {
            // For example, firmware 24 with internal 29 gives 24 × 65536 + 29 = 1572893.
            int version = I_firmwareVersion * 65536 + I_internalFirmwareVersion;
            switch (I_deviceClass - 10)
            {
                case 0:
                    if (I_deviceSubClass == 1)
                    {
                        // 1572892 is 24 × 65536 + 28. With an internal version below 65536, this
                        // passes firmware 24 with internal above 28, or any higher firmware.
                        result = version > 1572892;
                    }
                    else if (I_deviceSubClass == 2)
                    {
                        // The bounds are 26 × 65536 + 23 and 26 × 65536 + 50. This accepts only
                        // firmware 26 with an internal version from 24 to 49.
                        result = version < 1703986 && version > 1703959;
                    }
                    else
                    {
                        result = false;
                    }
                    break;
                case 5:
                    result = true;
                    break;
                case 6:
                    // This is class 16. 1835021 is 28 × 65536 + 13, so firmware 28 needs an
                    // internal version above 13, and later firmware passes.
                    result = version > 1835021;
                    break;
                case 8:
                case 10:
                case 11:
                case 16:
                    result = true;
                    break;
                // For classes 27 to 30, these tests repeat IsSupportedSubClass, which has already
                // passed by this point. Classes 13 and 56 pass that check but have no case here,
                // so they end in the default and return false.
                case 17:
                    result = I_deviceSubClass == 1 || I_deviceSubClass == 2 || I_deviceSubClass == 4;
                    break;
                case 18:
                    result = I_deviceSubClass == 2 || I_deviceSubClass == 4;
                    break;
                case 19:
                    result = I_deviceSubClass == 2;
                    break;
                case 20:
                    result = I_deviceSubClass == 1 || I_deviceSubClass == 3;
                    break;
                default:
                    result = false;
                    break;
            }
        }
        return result;
    }
    /// <summary>
    /// True only for classes 11, 23 and 30. HasSupportedSubClass uses this as its gate.
    /// </summary>
    [return: System.Runtime.InteropServices.MarshalAs(System.Runtime.InteropServices.UnmanagedType.U1)]
    internal static bool IsDeviceClass11_23_30(int I_deviceClass)
    {
        bool result;
        switch (I_deviceClass)
        {
            case 11:
            case 23:
            case 30:
                result = true;
                break;
            default:
                result = false;
                break;
        }
        return result;
    }
    /// <summary>
    /// Accepts only the exact text "1" or "true" in any letter case. A null, empty or whitespace
    /// string is false, and so is " true" with surrounding spaces, because no trimming is done.
    /// </summary>
    [return: System.Runtime.InteropServices.MarshalAs(System.Runtime.InteropServices.UnmanagedType.U1)]
    internal static bool ParseBool(string str)
    {
        int result;
        if (!string.IsNullOrWhiteSpace(str) && (str == "1" || str.Equals("true", System.StringComparison.OrdinalIgnoreCase)))
        {
            result = 1;
        }
        else
        {
            result = 0;
        }
        return result != 0;
    }
    /// <summary>
    /// Sets vl and vm from an ini file found in dbPath. dbPath is joined to the file name directly,
    /// so it needs a trailing separator. If that file is absent, a fixed install path is tried. If
    /// neither exists, the method returns and both flags keep their current values.
    /// </summary>
    internal static void LoadIniSettings(string dbPath)
    {
        string iniPath = null;
        iniPath = "";
        if (!string.IsNullOrWhiteSpace(dbPath) && System.IO.File.Exists(dbPath + "AXWDrv.ini"))
        {
            iniPath = dbPath + "AXWDrv.ini";
        }
        if (string.IsNullOrWhiteSpace(iniPath) && System.IO.File.Exists("c:\\Program Files (x86)\\BraraTo\\SVDriver\\AXWDrv.ini"))
        {
            iniPath = "c:\\Program Files (x86)\\BraraTo\\SVDriver\\AXWDrv.ini";
        }
        if (string.IsNullOrWhiteSpace(iniPath))
        {
            return;
        }
        // Each key is read through bzw with a null third argument, and the text is turned into a
        // boolean by ParseBool, so a missing or unrecognised value sets the flag false.
        vl = ParseBool(bzw(iniPath, "AcceptNotReleasedVariants", null));
        vm = ParseBool(bzw(iniPath, "ForceReadPublic", null));
        // bzv runs only when the ini file enables AcceptNotReleasedVariants. IsVariantBlocked also
        // calls it each time that flag lets an unreleased variant through.
        if (vl)
        {
            bzv();
        }
    }
    /// <summary>
    /// Handles a text command that reads or sets vl and vm. The input is split on spaces, commas,
    /// semicolons and equals signs, and empty pieces are dropped.
    /// </summary>
    internal static string ProcessParameterCommand(string paramStr)
    {
        string[] parts;
        string result;
        char[] separators = null;
        parts = null;
        separators = new char[]{' ', ',', ';', '='};
        parts = paramStr.Split(separators, System.StringSplitOptions.RemoveEmptyEntries);
        // A lone "?" lists both settings, one per line. The values print as True or False.
        if (parts.Length == 1 && parts[0] == "?")
        {
            bool acceptNotReleased;
            bool forceReadPublic = vm;
            acceptNotReleased = vl;
            result = "AcceptNotReleasedVariants = " + acceptNotReleased.ToString() + "\r\n" + "ForceReadPublic = " + forceReadPublic.ToString() + "\r\n" + "";
        }
        else if (parts.Length != 2)
        {
            result = "ERROR: Wrong number of parameters.";
        }
        else if (parts[1] == "?")
        {
            if (parts[0] == "1" || parts[0].Equals("AcceptNotReleasedVariants", System.StringComparison.OrdinalIgnoreCase))
            {
                bool acceptNotReleased = vl;
                result = "AcceptNotReleasedVariants = " + acceptNotReleased.ToString();
            }
            else if (parts[0] == "2" || parts[0].Equals("ForceReadPublic", System.StringComparison.OrdinalIgnoreCase))
            {
                bool forceReadPublic = vm;
                result = "ForceReadPublic = " + forceReadPublic.ToString();
            }
            else
            {
                result = "ERROR: Unknown variable";
            }
        }
        else
        {
            // Sets the flag through ParseBool, so any value other than "1" or "true" turns it off.
            // For example, "1,yes" sets AcceptNotReleasedVariants to false. Unlike
            // LoadIniSettings, enabling the flag here does not call bzv.
            if (parts[0] == "1" || parts[0].Equals("AcceptNotReleasedVariants", System.StringComparison.OrdinalIgnoreCase))
            {
                vl = ParseBool(parts[1]);
                result = "parameter set";
            }
            else if (parts[0] == "2" || parts[0].Equals("ForceReadPublic", System.StringComparison.OrdinalIgnoreCase))
            {
                vm = ParseBool(parts[1]);
                result = "parameter set";
            }
            else
            {
                result = "ERROR: Unknown variable";
            }
        }
        return result;
    }
    /// <summary>
    /// Variant 0 is never blocked. A variant that cgp reports as "released" is not blocked either.
    /// An unreleased variant passes only while vl is set, and then bzv runs first. Otherwise it is
    /// blocked.
    /// </summary>
    [return: System.Runtime.InteropServices.MarshalAs(System.Runtime.InteropServices.UnmanagedType.U1)]
    internal static bool IsVariantBlocked(int I_VariantID)
    {
        bool result;
        if (I_VariantID == 0)
        {
            result = false;
        }
        else if (cgp("released", "DevClassVariants", "ID=" + myStr(I_VariantID), 0, false))
        {
            result = false;
        }
        else if (vl)
        {
            bzv();
            result = false;
        }
        else
        {
            result = true;
        }
        return result;
    }
    /// <summary>
    /// Returns vm, which LoadIniSettings and ProcessParameterCommand set.
    /// </summary>
    [return: System.Runtime.InteropServices.MarshalAs(System.Runtime.InteropServices.UnmanagedType.U1)]
    internal static bool IsForceReadPublic()
    {
        bool result = vm;
        return result;
    }
    /// <summary>
    /// Only classes 11, 23 and 30 can pass. Among them, subclasses 1 to 5 pass, and the default
    /// branch also accepts class 23 with subclass 0.
    /// </summary>
    [return: System.Runtime.InteropServices.MarshalAs(System.Runtime.InteropServices.UnmanagedType.U1)]
    internal static bool HasSupportedSubClass(int I_deviceClass, byte I_deviceSubClass)
    {
        bool result;
        if (IsDeviceClass11_23_30(I_deviceClass))
        {
            switch (I_deviceSubClass)
            {
                case 1:
                case 2:
                case 3:
                case 4:
                case 5:
                    result = true;
                    break;
                default:
                    result = (I_deviceClass == 23 && I_deviceSubClass == 0) || (I_deviceClass == 27 && I_deviceSubClass == 1) || (I_deviceClass == 30 && (I_deviceSubClass == 2 || I_deviceSubClass == 4));
                    break;
            }
        }
        else
        {
            result = false;
        }
        return result;
    }
    /// <summary>
    /// Any one of four tests makes this true. They run in order and stop at the first success, so
    /// cbk is called only when HasSupportedSubClass and the class 18 check both fail.
    /// </summary>
    [return: System.Runtime.InteropServices.MarshalAs(System.Runtime.InteropServices.UnmanagedType.U1)]
    internal static bool IsExtendedFeatureDevice(int I_deviceClass, byte I_deviceSubClass)
    {
        bool result;
        if (HasSupportedSubClass(I_deviceClass, I_deviceSubClass) || IsDeviceClass18(I_deviceClass) || cbk(I_deviceClass, I_deviceSubClass) || IsDeviceClass23(I_deviceClass))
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
    /// Switches on class minus 2, which gives true for classes 2, 6, 7, 8, 14, 17 and 19.
    /// </summary>
    [return: System.Runtime.InteropServices.MarshalAs(System.Runtime.InteropServices.UnmanagedType.U1)]
    internal static bool IsBaseDeviceClass(int I_deviceClass)
    {
        bool result;
        switch (I_deviceClass - 2)
        {
            case 0:
            case 4:
            case 5:
            case 6:
            case 12:
            case 15:
            case 17:
                result = true;
                break;
            default:
                result = false;
                break;
        }
        return result;
    }
    /// <summary>
    /// Classes 17, 19 and 48 are never regular. Any other class is regular unless cbk returns true
    /// for it.
    /// </summary>
    [return: System.Runtime.InteropServices.MarshalAs(System.Runtime.InteropServices.UnmanagedType.U1)]
    internal static bool IsRegularDevice(int I_deviceClass, byte I_deviceSubClass)
    {
        bool result;
        switch (I_deviceClass)
        {
            case 17:
            case 19:
            case 48:
                result = false;
                break;
            default:
                if (cbk(I_deviceClass, I_deviceSubClass))
                {
                    result = false;
                }
                else
                {
                    result = true;
                }
                break;
        }
        return result;
    }
    [return: System.Runtime.InteropServices.MarshalAs(System.Runtime.InteropServices.UnmanagedType.U1)]
    internal static bool IsDeviceClass2(int I_deviceClass)
    {
        bool result;
        if (I_deviceClass == 2)
        {
            result = true;
        }
        else
        {
            result = false;
        }
        return result;
    }
    [return: System.Runtime.InteropServices.MarshalAs(System.Runtime.InteropServices.UnmanagedType.U1)]
    internal static bool IsDeviceClass6(int I_deviceClass)
    {
        bool result;
        if (I_deviceClass == 6)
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
    /// Class 7 counts as preliminary only when I_finalVersion is false. Class 14 always counts.
    /// Every other class never does.
    /// </summary>
    [return: System.Runtime.InteropServices.MarshalAs(System.Runtime.InteropServices.UnmanagedType.U1)]
    internal static bool IsPreliminaryDevice(int I_deviceClass, [System.Runtime.InteropServices.MarshalAs(System.Runtime.InteropServices.UnmanagedType.U1)] bool I_finalVersion)
    {
        bool result;
        switch (I_deviceClass)
        {
            case 7:
                result = !I_finalVersion;
                break;
            case 14:
                result = true;
                break;
            default:
                result = false;
                break;
        }
        return result;
    }
    [return: System.Runtime.InteropServices.MarshalAs(System.Runtime.InteropServices.UnmanagedType.U1)]
    internal static bool IsDeviceClass17_19(int I_deviceClass)
    {
        bool result;
        switch (I_deviceClass)
        {
            case 17:
            case 19:
                result = true;
                break;
            default:
                result = false;
                break;
        }
        return result;
    }
    [return: System.Runtime.InteropServices.MarshalAs(System.Runtime.InteropServices.UnmanagedType.U1)]
    internal static bool IsDeviceClass13(int I_deviceClass)
    {
        bool result;
        if (I_deviceClass == 13)
        {
            result = true;
        }
        else
        {
            result = false;
        }
        return result;
    }
    [return: System.Runtime.InteropServices.MarshalAs(System.Runtime.InteropServices.UnmanagedType.U1)]
    internal static bool IsDeviceClass16(int I_deviceClass)
    {
        bool result;
        if (I_deviceClass == 16)
        {
            result = true;
        }
        else
        {
            result = false;
        }
        return result;
    }
    [return: System.Runtime.InteropServices.MarshalAs(System.Runtime.InteropServices.UnmanagedType.U1)]
    internal static bool IsDeviceClass5(int I_deviceClass)
    {
        bool result;
        if (I_deviceClass == 5)
        {
            result = true;
        }
        else
        {
            result = false;
        }
        return result;
    }
    [return: System.Runtime.InteropServices.MarshalAs(System.Runtime.InteropServices.UnmanagedType.U1)]
    internal static bool IsDeviceClass15(int I_deviceClass)
    {
        bool result;
        if (I_deviceClass == 15)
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
    /// Compares the raw value, with no 11-bit mask. So a combined class value can pass here where
    /// GetDeviceClass would give a smaller class.
    /// </summary>
    [return: System.Runtime.InteropServices.MarshalAs(System.Runtime.InteropServices.UnmanagedType.U1)]
    internal static bool IsDeviceClassAtLeast10(int I_deviceClass)
    {
        bool result;
        if (I_deviceClass >= 10)
        {
            result = true;
        }
        else
        {
            result = false;
        }
        return result;
    }
    [return: System.Runtime.InteropServices.MarshalAs(System.Runtime.InteropServices.UnmanagedType.U1)]
    internal static bool IsDeviceClass1(int I_deviceClass)
    {
        bool result;
        if (I_deviceClass == 1)
        {
            result = true;
        }
        else
        {
            result = false;
        }
        return result;
    }
    [return: System.Runtime.InteropServices.MarshalAs(System.Runtime.InteropServices.UnmanagedType.U1)]
    internal static bool IsDeviceClass10(int I_deviceClass)
    {
        bool result;
        if (I_deviceClass == 10)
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
    /// Also used by IsExtendedFeatureDevice and IsClass18FirmwareSufficient.
    /// </summary>
    [return: System.Runtime.InteropServices.MarshalAs(System.Runtime.InteropServices.UnmanagedType.U1)]
    internal static bool IsDeviceClass18(int I_deviceClass)
    {
        bool result;
        if (I_deviceClass == 18)
        {
            result = true;
        }
        else
        {
            result = false;
        }
        return result;
    }
    [return: System.Runtime.InteropServices.MarshalAs(System.Runtime.InteropServices.UnmanagedType.U1)]
    internal static bool IsDeviceClass21_26(int I_deviceClass)
    {
        bool result;
        switch (I_deviceClass)
        {
            case 21:
            case 26:
                result = true;
                break;
            default:
                result = false;
                break;
        }
        return result;
    }
    [return: System.Runtime.InteropServices.MarshalAs(System.Runtime.InteropServices.UnmanagedType.U1)]
    internal static bool IsDeviceClass27(int I_deviceClass)
    {
        bool result;
        if (I_deviceClass == 27)
        {
            result = true;
        }
        else
        {
            result = false;
        }
        return result;
    }
    [return: System.Runtime.InteropServices.MarshalAs(System.Runtime.InteropServices.UnmanagedType.U1)]
    internal static bool IsDeviceClass30(int I_deviceClass)
    {
        bool result;
        if (I_deviceClass == 30)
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
    /// Currently the same as IsDeviceClass30: only class 30 is in the family.
    /// </summary>
    [return: System.Runtime.InteropServices.MarshalAs(System.Runtime.InteropServices.UnmanagedType.U1)]
    internal static bool IsDeviceClass30Family(int I_deviceClass)
    {
        bool result = IsDeviceClass30(I_deviceClass);
        return result;
    }
    /// <summary>
    /// Requires both class 30 and subclass 3. IsSpecialSubClassDevice uses this.
    /// </summary>
    [return: System.Runtime.InteropServices.MarshalAs(System.Runtime.InteropServices.UnmanagedType.U1)]
    internal static bool IsDeviceClass30Sub3(int I_deviceClass, byte I_deviceSubClass)
    {
        bool result;
        if (I_deviceClass == 30 && I_deviceSubClass == 3)
        {
            result = true;
        }
        else
        {
            result = false;
        }
        return result;
    }
    [return: System.Runtime.InteropServices.MarshalAs(System.Runtime.InteropServices.UnmanagedType.U1)]
    internal static bool IsDeviceClass20_25(int I_deviceClass)
    {
        bool result;
        switch (I_deviceClass)
        {
            case 20:
            case 25:
                result = true;
                break;
            default:
                result = false;
                break;
        }
        return result;
    }
    [return: System.Runtime.InteropServices.MarshalAs(System.Runtime.InteropServices.UnmanagedType.U1)]
    internal static bool IsDeviceClass28(int I_deviceClass)
    {
        bool result;
        if (I_deviceClass == 28)
        {
            result = true;
        }
        else
        {
            result = false;
        }
        return result;
    }
    [return: System.Runtime.InteropServices.MarshalAs(System.Runtime.InteropServices.UnmanagedType.U1)]
    internal static bool IsDeviceClass29(int I_deviceClass)
    {
        bool result;
        if (I_deviceClass == 29)
        {
            result = true;
        }
        else
        {
            result = false;
        }
        return result;
    }
    [return: System.Runtime.InteropServices.MarshalAs(System.Runtime.InteropServices.UnmanagedType.U1)]
    internal static bool IsDeviceClass23(int I_deviceClass)
    {
        bool result;
        if (I_deviceClass == 23)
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
    /// True for class 29, for class 30 with subclass 3, or for any class where cbn returns true and
    /// the subclass is 16.
    /// </summary>
    [return: System.Runtime.InteropServices.MarshalAs(System.Runtime.InteropServices.UnmanagedType.U1)]
    internal static bool IsSpecialSubClassDevice(int I_deviceClass, byte I_deviceSubClass)
    {
        bool result;
        if (!IsDeviceClass29(I_deviceClass) && !IsDeviceClass30Sub3(I_deviceClass, I_deviceSubClass) && (!cbn(I_deviceClass, I_deviceSubClass) || I_deviceSubClass != 16))
        {
            result = false;
        }
        else
        {
            result = true;
        }
        return result;
    }
    /// <summary>
    /// True for classes 20 and 25, or whenever IsSpecialSubClassDevice holds.
    /// </summary>
    [return: System.Runtime.InteropServices.MarshalAs(System.Runtime.InteropServices.UnmanagedType.U1)]
    internal static bool IsDeviceClass20_25OrSpecial(int I_deviceClass, byte I_deviceSubClass)
    {
        bool result;
        if (!IsDeviceClass20_25(I_deviceClass) && !IsSpecialSubClassDevice(I_deviceClass, I_deviceSubClass))
        {
            result = false;
        }
        else
        {
            result = true;
        }
        return result;
    }
    /// <summary>
    /// Classes 51 and 52 map to "Local_Buffer_600". Every other class, including negative ones,
    /// maps to "Local_Buffer_140".
    /// </summary>
    internal static string GetLocalBufferName(int I_deviceClass)
    {
        string result;
        if (I_deviceClass >= 51 && I_deviceClass <= 52)
        {
            result = "Local_Buffer_600";
        }
        else
        {
            result = "Local_Buffer_140";
        }
        return result;
    }
    /// <summary>
    /// Picks the buffer name from the class at offset 8 of DrD, then passes that name and 0 to chk.
    /// </summary>
    internal static unsafe int GetLocalBuffer(DrvBaseLib.cDrvData* DrD)
    {
        int result = chk(DrD, GetLocalBufferName(*(int*)((nint)DrD + 8)), 0);
        return result;
    }
    /// <summary>
    /// Writes the fixed values 125, 126 and 127. DrD is not read, so every device gets the same
    /// marks.
    /// </summary>
    internal static unsafe void GetLogMarks(DrvBaseLib.cDrvData* DrD, int* O_maxTimespan, int* O_accessDeniedMark, int* O_doubleEntryMark)
    {
        *O_maxTimespan = 125;
        *O_accessDeniedMark = 126;
        *O_doubleEntryMark = 127;
    }
    /// <summary>
    /// True only when the class at offset 8 is 15 and the int at offset 16 is below 1966095.
    /// GetDrvDev(Z) is called once for each field.
    /// </summary>
    [return: System.Runtime.InteropServices.MarshalAs(System.Runtime.InteropServices.UnmanagedType.U1)]
    internal static unsafe bool IsOldClass15Firmware(int Z)
    {
        bool result;
        if (*(int*)((nint)GetDrvDev(Z) + 8) == 15 && *(int*)((nint)GetDrvDev(Z) + 16) < 1966095)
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
    /// False only for class 18 when the int at offset 16 is below 2162689. Every other class
    /// returns true, whatever that field holds.
    /// </summary>
    [return: System.Runtime.InteropServices.MarshalAs(System.Runtime.InteropServices.UnmanagedType.U1)]
    internal static unsafe bool IsClass18FirmwareSufficient(int Z)
    {
        bool result;
        if (IsDeviceClass18(*(int*)((nint)GetDrvDev(Z) + 8)) && *(int*)((nint)GetDrvDev(Z) + 16) < 2162689)
        {
            result = false;
        }
        else
        {
            result = true;
        }
        return result;
    }
}
