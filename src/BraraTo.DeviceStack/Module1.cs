/*
 * Declares process-wide state and native entry points for a C++/CLI assembly, plus small helpers
 * that the rest of the partial class calls through raw pointers. The static fields are pinned at
 * fixed addresses so native code can keep pointers to them. The extern declarations come in two
 * kinds: those with a DllImport are resolved by module and entry name, and the rest have native
 * bodies. The managed helpers cover placement allocation, aligned-block pointer recovery, GCHandle
 * slots stored inside native structs, and a string layout that keeps short text inline and long
 * text behind a pointer.
 */
using System;
using System.Runtime.ConstrainedExecution;
using System.Runtime.InteropServices;
using System.Runtime.CompilerServices;
using System.Security;
using System.Diagnostics;

internal partial class Module1
{
    /// <summary>
    /// FixedAddressValueType keeps each of these three FixedValue statics at one address for the
    /// life of the domain, so native code can keep pointers to them.
    /// </summary>
    [FixedAddressValueType]
    internal static FixedValue PrimaryValue;
    [FixedAddressValueType]
    internal static FixedValue SecondaryValue;
    [FixedAddressValueType]
    internal static FixedValue TertiaryValue;

    /// <summary>
    /// A progress tracker pinned at a fixed address like the values above, so a native pointer
    /// taken to it stays valid.
    /// </summary>
    [FixedAddressValueType]
    internal static e.Progress PrimaryProgress;
    /// <summary>
    /// A pinned int; native code may hold its address, so it must stay a static field and not
    /// become a property.
    /// </summary>
    [FixedAddressValueType]
    internal static int PrimaryCounter;
    /// <summary>
    /// End pointer of a table of argument-less function pointers. It is typed as a pointer to
    /// delegate*&lt;void&gt; and is read together with the begin pointer declared below.
    /// </summary>
    [FixedAddressValueType]
    internal unsafe static delegate*<void>* __onexitend_app_domain;
    /// <summary>
    /// An untyped native pointer kept at a fixed address; nothing shown here gives it an owner or
    /// frees it.
    /// </summary>
    [FixedAddressValueType]
    internal unsafe static void* PendingPointer;
    [FixedAddressValueType]
    internal static int PendingCount;
    /// <summary>
    /// Unsigned size that goes with the begin and end function-pointer table pointers; it is
    /// unsigned, so it never goes below zero.
    /// </summary>
    [FixedAddressValueType]
    internal static uint __exit_list_size_app_domain;
    /// <summary>
    /// Begin pointer of the same function-pointer table whose end pointer is declared above; the
    /// two bound one range.
    /// </summary>
    [FixedAddressValueType]
    internal unsafe static delegate*<void>* __onexitbegin_app_domain;
    [FixedAddressValueType]
    internal static e.Progress SecondaryProgress;
    [FixedAddressValueType]
    internal static int SecondaryCounter;
    [FixedAddressValueType]
    internal static e.Progress TertiaryProgress;
    /// <summary>
    /// A pinned bool. As a static field it is false until something sets it.
    /// </summary>
    [FixedAddressValueType]
    internal static bool ReadyFlag;
    [FixedAddressValueType]
    internal static e.Progress QuaternaryProgress;

    /// <summary>
    /// Windows DecodePointer reverses EncodePointer. A value must be decoded in the same process
    /// that encoded it, or the result is not the original pointer.
    /// </summary>
    [DllImport("KERNEL32.dll", CharSet = CharSet.None, ExactSpelling = false, SetLastError = false, PreserveSig = true, CallingConvention = CallingConvention.Winapi, BestFitMapping = true, ThrowOnUnmappableChar = false)]
    [ReliabilityContract(Consistency.WillNotCorruptState, Cer.Success)]
    [SuppressUnmanagedCodeSecurity]
    [SecurityCritical]
    public unsafe static extern void* DecodePointer(void* _Ptr);
    
    /// <summary>
    /// Windows EncodePointer hides a pointer with a per-process secret, so a stored pointer is only
    /// usable after DecodePointer.
    /// </summary>
    [DllImport("KERNEL32.dll", EntryPoint = "EncodePointer", CharSet = CharSet.None, ExactSpelling = false, SetLastError = false, PreserveSig = true, CallingConvention = CallingConvention.Winapi, BestFitMapping = true, ThrowOnUnmappableChar = false)]
    [SuppressUnmanagedCodeSecurity]
    [ReliabilityContract(Consistency.WillNotCorruptState, Cer.Success)]
    [SecurityCritical]
    public unsafe static extern void* EncodePointer(void* _Ptr);
	
    [MethodImpl(MethodImplOptions.Unmanaged)]
    [DllImport("api-ms-win-core-bootconfig-l1-1-0g.dll", EntryPoint = "?_invalid_parameter@@YAXPB_W0I1I@Z", CharSet = CharSet.Ansi, ExactSpelling = false, SetLastError = true, PreserveSig = true, CallingConvention = CallingConvention.Cdecl, BestFitMapping = true, ThrowOnUnmappableChar = false)]
    [SuppressUnmanagedCodeSecurity]
    internal extern static void _invalid_parameter_noinfo_noreturn();

    /// <summary>
    /// C memset fills p2 bytes at p0 with the low byte of p1 and returns p0.
    /// </summary>
    [MethodImpl(MethodImplOptions.Unmanaged)]
    [DllImport("api-ms-win-core-heap-l2-1-0g.dll", EntryPoint = "memset", CharSet = CharSet.Ansi, ExactSpelling = false, SetLastError = true, PreserveSig = true, CallingConvention = CallingConvention.Cdecl, BestFitMapping = true, ThrowOnUnmappableChar = false)]
    [SuppressUnmanagedCodeSecurity]
    internal extern static unsafe void* memset(void* p0, int p1, uint p2);

    /// <summary>
    /// __CxxQueryExceptionSize and the other __Cxx entries below support native C++ exceptions
    /// crossing managed frames. Register and unregister calls for one exception object must be
    /// paired.
    /// </summary>
    [MethodImpl(MethodImplOptions.Unmanaged)]
    [DllImport("api-ms-win-core-heap-l2-1-0g.dll", EntryPoint = "__CxxQueryExceptionSize", CharSet = CharSet.Ansi, ExactSpelling = false, SetLastError = true, PreserveSig = true, CallingConvention = CallingConvention.Cdecl, BestFitMapping = true, ThrowOnUnmappableChar = false)]
    [SuppressUnmanagedCodeSecurity]
    internal extern static int __CxxQueryExceptionSize();

    /// <summary>
    /// Raises a native C++ exception described by the throw info in p1, with p0 as the exception
    /// object; the call does not return normally.
    /// </summary>
    [MethodImpl(MethodImplOptions.Unmanaged)]
    [DllImport("api-ms-win-core-registry-l2-1-0g.dll", EntryPoint = "_CxxThrowException", CharSet = CharSet.Ansi, ExactSpelling = false, SetLastError = true, PreserveSig = true, CallingConvention = CallingConvention.StdCall, BestFitMapping = true, ThrowOnUnmappableChar = false)]
    [SuppressUnmanagedCodeSecurity]
    internal extern static unsafe void _CxxThrowException(void* p0, _s__ThrowInfo* p1);

    /// <summary>
    /// These extern methods have no DllImport: MethodImplOptions.Unmanaged means their bodies are
    /// native code. The memory AllocateArray returns is later passed to DeleteArray.
    /// </summary>
    [MethodImpl(MethodImplOptions.Unmanaged | MethodImplOptions.PreserveSig)]
    [SuppressUnmanagedCodeSecurity]
    internal extern static unsafe void* AllocateArray(uint p0);

    [MethodImpl(MethodImplOptions.Unmanaged)]
    [DllImport("api-ms-win-core-libraryloader-l2-1-0g.dll", EntryPoint = "__CxxDetectRethrow", CharSet = CharSet.Ansi, ExactSpelling = false, SetLastError = true, PreserveSig = true, CallingConvention = CallingConvention.Cdecl, BestFitMapping = true, ThrowOnUnmappableChar = false)]
    [SuppressUnmanagedCodeSecurity]
    internal extern static unsafe int __CxxDetectRethrow(void* p0);

    [MethodImpl(MethodImplOptions.Unmanaged)]
    [DllImport("api-ms-win-core-appcompat-l1-1-0g.dll", EntryPoint = "__CxxUnregisterExceptionObject", CharSet = CharSet.Ansi, ExactSpelling = false, SetLastError = true, PreserveSig = true, CallingConvention = CallingConvention.Cdecl, BestFitMapping = true, ThrowOnUnmappableChar = false)]
    [SuppressUnmanagedCodeSecurity]
    internal extern static unsafe void __CxxUnregisterExceptionObject(void* p0, int p1);

    [MethodImpl(MethodImplOptions.Unmanaged)]
    [DllImport("api-ms-win-security-base-l1-1-0g.dll", EntryPoint = "__CxxExceptionFilter", CharSet = CharSet.Ansi, ExactSpelling = false, SetLastError = true, PreserveSig = true, CallingConvention = CallingConvention.Cdecl, BestFitMapping = true, ThrowOnUnmappableChar = false)]
    [SuppressUnmanagedCodeSecurity]
    internal extern static unsafe int __CxxExceptionFilter(void* p0, void* p1, int p2, void* p3);

    [MethodImpl(MethodImplOptions.Unmanaged | MethodImplOptions.PreserveSig)]
    [SuppressUnmanagedCodeSecurity]
    internal extern static unsafe void delete(void* p0, uint p1);

    /// <summary>
    /// Copies std::exception message data from p0 into p1; a copy made here is released with
    /// __std_exception_destroy.
    /// </summary>
    [MethodImpl(MethodImplOptions.Unmanaged)]
    [DllImport("api-ms-win-core-processthreads-l1-1-0g.dll", EntryPoint = "__std_exception_copy", CharSet = CharSet.Ansi, ExactSpelling = false, SetLastError = true, PreserveSig = true, CallingConvention = CallingConvention.Cdecl, BestFitMapping = true, ThrowOnUnmappableChar = false)]
    [SuppressUnmanagedCodeSecurity]
    internal extern static unsafe void __std_exception_copy(__std_exception_data* p0, __std_exception_data* p1);

    [MethodImpl(MethodImplOptions.Unmanaged | MethodImplOptions.PreserveSig)]
    [SuppressUnmanagedCodeSecurity]
    internal extern static unsafe void* @new(uint p0);

    [MethodImpl(MethodImplOptions.Unmanaged)]
    [DllImport("api-ms-win-core-interlocked-l1-1-0g.dll", EntryPoint = "__CxxRegisterExceptionObject", CharSet = CharSet.Ansi, ExactSpelling = false, SetLastError = true, PreserveSig = true, CallingConvention = CallingConvention.Cdecl, BestFitMapping = true, ThrowOnUnmappableChar = false)]
    [SuppressUnmanagedCodeSecurity]
    internal extern static unsafe int __CxxRegisterExceptionObject(void* p0, void* p1);

    [MethodImpl(MethodImplOptions.Unmanaged)]
    [DllImport("api-ms-win-core-appcompat-l1-1-0g.dll", EntryPoint = "memcpy", CharSet = CharSet.Ansi, ExactSpelling = false, SetLastError = true, PreserveSig = true, CallingConvention = CallingConvention.Cdecl, BestFitMapping = true, ThrowOnUnmappableChar = false)]
    [SuppressUnmanagedCodeSecurity]
    internal extern static unsafe void* memcpy(void* p0, void* p1, uint p2);

    [MethodImpl(MethodImplOptions.Unmanaged | MethodImplOptions.PreserveSig)]
    [SuppressUnmanagedCodeSecurity]
    internal extern static unsafe void DeleteArray(void* p0, uint p1);

    [MethodImpl(MethodImplOptions.Unmanaged)]
    [DllImport("api-ms-win-obsolete-helpers-l1-1-0g.dll", EntryPoint = "__std_exception_destroy", CharSet = CharSet.Ansi, ExactSpelling = false, SetLastError = true, PreserveSig = true, CallingConvention = CallingConvention.Cdecl, BestFitMapping = true, ThrowOnUnmappableChar = false)]
    [SuppressUnmanagedCodeSecurity]
    internal extern static unsafe void __std_exception_destroy(__std_exception_data* p0);

    /// <summary>
    /// Constructor and destructor pairs take memory the caller supplies. Construct returns the same
    /// pointer after initialising it, and each Destroy must run once on an object that was
    /// constructed.
    /// </summary>
    [MethodImpl(MethodImplOptions.Unmanaged | MethodImplOptions.PreserveSig)]
    [SuppressUnmanagedCodeSecurity]
    internal extern static unsafe CLibHandleHold* ConstructLibHandleHold(CLibHandleHold* p0);

    [MethodImpl(MethodImplOptions.Unmanaged | MethodImplOptions.PreserveSig)]
    [SuppressUnmanagedCodeSecurity]
    internal extern static unsafe void DestroyLibHandleHold(CLibHandleHold* p0);

    [MethodImpl(MethodImplOptions.Unmanaged | MethodImplOptions.PreserveSig)]
    [SuppressUnmanagedCodeSecurity]
    internal extern static unsafe svdilib.CLockLibDummy* ConstructLockLibDummy(svdilib.CLockLibDummy* p0);

    [MethodImpl(MethodImplOptions.Unmanaged | MethodImplOptions.PreserveSig)]
    [SuppressUnmanagedCodeSecurity]
    internal extern static unsafe svdilib.CTrnsLibDummy* ConstructTrnsLibDummy(svdilib.CTrnsLibDummy* p0);

    /// <summary>
    /// C strlen counts bytes before the first zero byte, so the terminator is not included; p0 must
    /// be zero-terminated.
    /// </summary>
    [MethodImpl(MethodImplOptions.Unmanaged)]
    [DllImport("api-ms-win-core-kernel32-legacy-l1-1-0g.dll", EntryPoint = "strlen", CharSet = CharSet.Ansi, ExactSpelling = false, SetLastError = true, PreserveSig = true, CallingConvention = CallingConvention.Cdecl, BestFitMapping = true, ThrowOnUnmappableChar = false)]
    [SuppressUnmanagedCodeSecurity]
    internal extern static unsafe uint strlen(sbyte* p0);

    [MethodImpl(MethodImplOptions.Unmanaged)]
    [DllImport("api-ms-win-core-memory-l1-1-0g.dll", EntryPoint = "?__free_dbg@@YAXPAX@Z", CharSet = CharSet.Ansi, ExactSpelling = false, SetLastError = true, PreserveSig = true, CallingConvention = CallingConvention.Cdecl, BestFitMapping = true, ThrowOnUnmappableChar = false)]
    [SuppressUnmanagedCodeSecurity]
    internal extern static unsafe void ReleaseString(sbyte* p0);

    /// <summary>
    /// C memmove copies p2 bytes and gives the right result even when the two ranges overlap,
    /// unlike memcpy.
    /// </summary>
    [MethodImpl(MethodImplOptions.Unmanaged)]
    [DllImport("api-ms-win-core-heap-l2-1-0g.dll", EntryPoint = "memmove", CharSet = CharSet.Ansi, ExactSpelling = false, SetLastError = true, PreserveSig = true, CallingConvention = CallingConvention.Cdecl, BestFitMapping = true, ThrowOnUnmappableChar = false)]
    [SuppressUnmanagedCodeSecurity]
    internal extern static unsafe void* memmove(void* p0, void* p1, uint p2);

    /// <summary>
    /// C free releases malloc-family memory and does nothing for a null pointer.
    /// </summary>
    [MethodImpl(MethodImplOptions.Unmanaged)]
    [DllImport("api-ms-win-core-handle-l1-1-0g.dll", EntryPoint = "free", CharSet = CharSet.Ansi, ExactSpelling = false, SetLastError = true, PreserveSig = true, CallingConvention = CallingConvention.Cdecl, BestFitMapping = true, ThrowOnUnmappableChar = false)]
    [SuppressUnmanagedCodeSecurity]
    internal extern static unsafe void free(void* p0);

    /// <summary>
    /// C memcmp compares p2 bytes and returns a negative, zero or positive value; only the sign
    /// carries meaning.
    /// </summary>
    [MethodImpl(MethodImplOptions.Unmanaged)]
    [DllImport("api-ms-win-core-libraryloader-l1-1-0g.dll", EntryPoint = "memcmp", CharSet = CharSet.Ansi, ExactSpelling = false, SetLastError = true, PreserveSig = true, CallingConvention = CallingConvention.Cdecl, BestFitMapping = true, ThrowOnUnmappableChar = false)]
    [SuppressUnmanagedCodeSecurity]
    internal extern static unsafe int memcmp(void* p0, void* p1, uint p2);

    /// <summary>
    /// C strtol parses p0 in base p2 and stores the address of the first unparsed character in *p1.
    /// With base 10, "42x" gives 42 and *p1 points at 'x'.
    /// </summary>
    [MethodImpl(MethodImplOptions.Unmanaged)]
    [DllImport("api-ms-win-core-heap-l1-2-0g.dll", EntryPoint = "strtol", CharSet = CharSet.Ansi, ExactSpelling = false, SetLastError = true, PreserveSig = true, CallingConvention = CallingConvention.Cdecl, BestFitMapping = true, ThrowOnUnmappableChar = false)]
    [SuppressUnmanagedCodeSecurity]
    internal extern static unsafe int strtol(sbyte* p0, sbyte** p1, int p2);

    /// <summary>
    /// C _strdup returns a new heap copy of p0, or null when out of memory; the copy is released
    /// with free.
    /// </summary>
    [MethodImpl(MethodImplOptions.Unmanaged)]
    [DllImport("api-ms-win-security-base-l1-1-0g.dll", EntryPoint = "_strdup", CharSet = CharSet.Ansi, ExactSpelling = false, SetLastError = true, PreserveSig = true, CallingConvention = CallingConvention.Cdecl, BestFitMapping = true, ThrowOnUnmappableChar = false)]
    [SuppressUnmanagedCodeSecurity]
    internal extern static unsafe sbyte* _strdup(sbyte* p0);

    [MethodImpl(MethodImplOptions.Unmanaged)]
    [DllImport("api-ms-win-core-synch-l1-1-0g.dll", EntryPoint = "CoTaskMemFree", CharSet = CharSet.Ansi, ExactSpelling = false, SetLastError = true, PreserveSig = true, CallingConvention = CallingConvention.StdCall, BestFitMapping = true, ThrowOnUnmappableChar = false)]
    [SuppressUnmanagedCodeSecurity]
    internal extern static unsafe void CoTaskMemFree(void* p0);

    /// <summary>
    /// COM task allocator: CoTaskMemAlloc returns null on failure, and a block from it must be
    /// released with CoTaskMemFree, not free.
    /// </summary>
    [MethodImpl(MethodImplOptions.Unmanaged)]
    [DllImport("api-ms-win-core-string-l1-1-0g.dll", EntryPoint = "CoTaskMemAlloc", CharSet = CharSet.Ansi, ExactSpelling = false, SetLastError = true, PreserveSig = true, CallingConvention = CallingConvention.StdCall, BestFitMapping = true, ThrowOnUnmappableChar = false)]
    [SuppressUnmanagedCodeSecurity]
    internal extern static unsafe void* CoTaskMemAlloc(uint p0);

    /// <summary>
    /// C strtok keeps hidden state between calls. The first call passes the string and later calls
    /// pass null, and the string is changed in place because separators are replaced with zero
    /// bytes.
    /// </summary>
    [MethodImpl(MethodImplOptions.Unmanaged)]
    [DllImport("api-ms-win-obsolete-helpers-l1-1-0g.dll", EntryPoint = "strtok", CharSet = CharSet.Ansi, ExactSpelling = false, SetLastError = true, PreserveSig = true, CallingConvention = CallingConvention.Cdecl, BestFitMapping = true, ThrowOnUnmappableChar = false)]
    [SuppressUnmanagedCodeSecurity]
    internal extern static unsafe sbyte* strtok(sbyte* p0, sbyte* p1);

    /// <summary>
    /// C atoi reports no error: "abc" gives 0, the same as "0".
    /// </summary>
    [MethodImpl(MethodImplOptions.Unmanaged)]
    [DllImport("apphelp.dll", EntryPoint = "atoi", CharSet = CharSet.Ansi, ExactSpelling = false, SetLastError = true, PreserveSig = true, CallingConvention = CallingConvention.Cdecl, BestFitMapping = true, ThrowOnUnmappableChar = false)]
    [SuppressUnmanagedCodeSecurity]
    internal extern static unsafe int atoi(sbyte* p0);

    /// <summary>
    /// C _localtime64 returns a pointer to a tm it keeps internally, which a later call overwrites,
    /// so copy the fields before calling again.
    /// </summary>
    [MethodImpl(MethodImplOptions.Unmanaged)]
    [DllImport("api-ms-win-core-libraryloader-l2-1-0g.dll", EntryPoint = "_localtime64", CharSet = CharSet.Ansi, ExactSpelling = false, SetLastError = true, PreserveSig = true, CallingConvention = CallingConvention.Cdecl, BestFitMapping = true, ThrowOnUnmappableChar = false)]
    [SuppressUnmanagedCodeSecurity]
    internal extern static unsafe tm* _localtime64(long* p0);

    /// <summary>
    /// C strftime writes at most p1 bytes, including the terminator, and returns the length without
    /// the terminator, or 0 when the buffer is too small.
    /// </summary>
    [MethodImpl(MethodImplOptions.Unmanaged)]
    [DllImport("api-ms-win-security-base-l1-1-0g.dll", EntryPoint = "strftime", CharSet = CharSet.Ansi, ExactSpelling = false, SetLastError = true, PreserveSig = true, CallingConvention = CallingConvention.Cdecl, BestFitMapping = true, ThrowOnUnmappableChar = false)]
    [SuppressUnmanagedCodeSecurity]
    internal extern static unsafe uint strftime(sbyte* p0, uint p1, sbyte* p2, tm* p3);

    /// <summary>
    /// C _mktime64 treats p0 as local time, normalises out-of-range fields in place (for example
    /// tm_mday 32 in January becomes February 1) and returns -1 on failure.
    /// </summary>
    [MethodImpl(MethodImplOptions.Unmanaged)]
    [DllImport("api-ms-win-core-handle-l1-1-0g.dll", EntryPoint = "_mktime64", CharSet = CharSet.Ansi, ExactSpelling = false, SetLastError = true, PreserveSig = true, CallingConvention = CallingConvention.Cdecl, BestFitMapping = true, ThrowOnUnmappableChar = false)]
    [SuppressUnmanagedCodeSecurity]
    internal extern static unsafe long _mktime64(tm* p0);

    /// <summary>
    /// ATL COM module lifetime: construct, then terminate, then destroy on the same caller-owned
    /// memory.
    /// </summary>
    [MethodImpl(MethodImplOptions.Unmanaged | MethodImplOptions.PreserveSig)]
    [SuppressUnmanagedCodeSecurity]
    internal extern static unsafe ATL.CAtlComModule* ConstructComModule(ATL.CAtlComModule* p0);

    [MethodImpl(MethodImplOptions.Unmanaged | MethodImplOptions.PreserveSig)]
    [SuppressUnmanagedCodeSecurity]
    internal extern static unsafe void DestroyComModule(ATL.CAtlComModule* p0);

    [MethodImpl(MethodImplOptions.Unmanaged | MethodImplOptions.PreserveSig)]
    [SuppressUnmanagedCodeSecurity]
    internal extern static unsafe void TerminateComModule(ATL.CAtlComModule* p0);

    /// <summary>
    /// C pow, atof, log and floor on doubles. log of 0 gives negative infinity, and atof, like
    /// atoi, returns 0 on unparsable text.
    /// </summary>
    [MethodImpl(MethodImplOptions.Unmanaged)]
    [DllImport("ucrtbase.dll", EntryPoint = "pow", CharSet = CharSet.Ansi, ExactSpelling = false, SetLastError = true, PreserveSig = true, CallingConvention = CallingConvention.Cdecl, BestFitMapping = true, ThrowOnUnmappableChar = false)]
    [SuppressUnmanagedCodeSecurity]
    internal extern static double pow(double p0, double p1);

    /// <summary>
    /// Win32 WideCharToMultiByte: p0 is the code page and p3 is the UTF-16 length, or -1 when the
    /// input is zero-terminated. With p5 zero it returns the needed byte count and writes nothing.
    /// </summary>
    [MethodImpl(MethodImplOptions.Unmanaged)]
    [DllImport("kernel32.dll", EntryPoint = "WideCharToMultiByte", CharSet = CharSet.Ansi, ExactSpelling = false, SetLastError = true, PreserveSig = true, CallingConvention = CallingConvention.StdCall, BestFitMapping = true, ThrowOnUnmappableChar = false)]
    [SuppressUnmanagedCodeSecurity]
    internal extern static unsafe int WideCharToMultiByte(uint p0, uint p1, char* p2, int p3, sbyte* p4, int p5, sbyte* p6, int* p7);

    [MethodImpl(MethodImplOptions.Unmanaged)]
    [DllImport("ucrtbase.dll", EntryPoint = "atof", CharSet = CharSet.Ansi, ExactSpelling = false, SetLastError = true, PreserveSig = true, CallingConvention = CallingConvention.Cdecl, BestFitMapping = true, ThrowOnUnmappableChar = false)]
    [SuppressUnmanagedCodeSecurity]
    internal extern static unsafe double atof(sbyte* p0);

    [MethodImpl(MethodImplOptions.Unmanaged)]
    [DllImport("ucrtbase.dll", EntryPoint = "log", CharSet = CharSet.Ansi, ExactSpelling = false, SetLastError = true, PreserveSig = true, CallingConvention = CallingConvention.Cdecl, BestFitMapping = true, ThrowOnUnmappableChar = false)]
    [SuppressUnmanagedCodeSecurity]
    internal extern static double log(double p0);

    /// <summary>
    /// Unsized form of DeleteArray for blocks whose size is not passed back.
    /// </summary>
    [MethodImpl(MethodImplOptions.Unmanaged | MethodImplOptions.PreserveSig)]
    [SuppressUnmanagedCodeSecurity]
    internal extern static unsafe void DeleteArray(void* p0);

    [MethodImpl(MethodImplOptions.Unmanaged)]
    [DllImport("api-ms-win-core-file-l1-1-0g.dll", EntryPoint = "?_AtlThrowConversionEx@ATL@@YAXHPBDHH@Z", CharSet = CharSet.Ansi, ExactSpelling = false, SetLastError = true, PreserveSig = true, CallingConvention = CallingConvention.ThisCall, BestFitMapping = true, ThrowOnUnmappableChar = false)]
    [SuppressUnmanagedCodeSecurity]
    internal extern static unsafe AtlClass* ConstructAtlClass(AtlClass* p0, char* p1);

    [MethodImpl(MethodImplOptions.Unmanaged)]
    [DllImport("KERNEL32.dll", CharSet = CharSet.Ansi, ExactSpelling = false, SetLastError = true, PreserveSig = true, CallingConvention = CallingConvention.ThisCall, BestFitMapping = true, ThrowOnUnmappableChar = false)]
    [SuppressUnmanagedCodeSecurity]
    internal extern static unsafe void djf(AtlClass* p0);

    [MethodImpl(MethodImplOptions.Unmanaged)]
    [DllImport("api-ms-win-core-psm-appnotify-l1-1-1g.dll", EntryPoint = "??0CStringData@ATL@@QAE@PAUIAtlStringMgr@1@@Z", CharSet = CharSet.Ansi, ExactSpelling = false, SetLastError = true, PreserveSig = true, CallingConvention = CallingConvention.ThisCall, BestFitMapping = true, ThrowOnUnmappableChar = false)]
    [SuppressUnmanagedCodeSecurity]
    internal extern static unsafe char* GetTextBuffer(AtlText* p0);

    [MethodImpl(MethodImplOptions.Unmanaged)]
    [DllImport("api-ms-win-core-libraryloader-l1-1-1.dll", EntryPoint = "?Free@CStringData@ATL@@QAEXXZ", CharSet = CharSet.Ansi, ExactSpelling = false, SetLastError = true, PreserveSig = true, CallingConvention = CallingConvention.ThisCall, BestFitMapping = true, ThrowOnUnmappableChar = false)]
    [SuppressUnmanagedCodeSecurity]
    internal extern static unsafe void DestroyAtlText(AtlText* p0);

    [MethodImpl(MethodImplOptions.Unmanaged)]
    [DllImport("api-ms-win-core-psm-appnotify-l1-1-1g.dll", EntryPoint = "?FreeData@CStringData@ATL@@QAEXXZ", CharSet = CharSet.Ansi, ExactSpelling = false, SetLastError = true, PreserveSig = true, CallingConvention = CallingConvention.ThisCall, BestFitMapping = true, ThrowOnUnmappableChar = false)]
    [SuppressUnmanagedCodeSecurity]
    internal extern static unsafe AtlText* ConstructAtlText(AtlText* p0, ATL.IAtlStringMgr* p1);

    /// <summary>
    /// MessageBeep plays the system sound named by p0 and returns nonzero on success.
    /// </summary>
    [MethodImpl(MethodImplOptions.Unmanaged)]
    [DllImport("api-ms-win-core-sidebyside-l1-1-1.dll", EntryPoint = "MessageBeep", CharSet = CharSet.Ansi, ExactSpelling = false, SetLastError = true, PreserveSig = true, CallingConvention = CallingConvention.StdCall, BestFitMapping = true, ThrowOnUnmappableChar = false)]
    [SuppressUnmanagedCodeSecurity]
    internal extern static int MessageBeep(uint p0);

    /// <summary>
    /// Reads key p1 of section p0 from the settings file p5 into buffer p3 of p4 characters,
    /// falling back to default p2. It returns the number of characters copied without the
    /// terminator; when the value is cut off to fit, the result is p4 - 1.
    /// </summary>
    [MethodImpl(MethodImplOptions.Unmanaged)]
    [DllImport("api-ms-win-core-privateprofile-l1-1-0g.dll", EntryPoint = "GetPrivateProfileStringW", CharSet = CharSet.Ansi, ExactSpelling = false, SetLastError = true, PreserveSig = true, CallingConvention = CallingConvention.StdCall, BestFitMapping = true, ThrowOnUnmappableChar = false)]
    [SuppressUnmanagedCodeSecurity]
    internal extern static unsafe uint GetPrivateProfileStringW(char* p0, char* p1, char* p2, char* p3, uint p4, char* p5);

    [MethodImpl(MethodImplOptions.Unmanaged)]
    [DllImport("advapi32.dll", EntryPoint = "AfxGetStringManager", CharSet = CharSet.Ansi, ExactSpelling = false, SetLastError = true, PreserveSig = true, CallingConvention = CallingConvention.StdCall, BestFitMapping = true, ThrowOnUnmappableChar = false)]
    [SuppressUnmanagedCodeSecurity]
    internal extern static unsafe ATL.IAtlStringMgr* AfxGetStringManager();

    /// <summary>
    /// C div and ldiv return quotient and remainder together, with the quotient truncated toward
    /// zero: div(-7, 2) gives -3 and -1.
    /// </summary>
    [MethodImpl(MethodImplOptions.Unmanaged)]
    [DllImport("ucrtbase.dll", EntryPoint = "div", CharSet = CharSet.Ansi, ExactSpelling = false, SetLastError = true, PreserveSig = true, CallingConvention = CallingConvention.Cdecl, BestFitMapping = true, ThrowOnUnmappableChar = false)]
    [SuppressUnmanagedCodeSecurity]
    internal extern static _div_t div(int p0, int p1);

    [MethodImpl(MethodImplOptions.Unmanaged)]
    [DllImport("ucrtbase.dll", EntryPoint = "ldiv", CharSet = CharSet.Ansi, ExactSpelling = false, SetLastError = true, PreserveSig = true, CallingConvention = CallingConvention.Cdecl, BestFitMapping = true, ThrowOnUnmappableChar = false)]
    [SuppressUnmanagedCodeSecurity]
    internal extern static _ldiv_t ldiv(int p0, int p1);

    /// <summary>
    /// C abs: abs(int.MinValue) cannot be represented as a positive int.
    /// </summary>
    [MethodImpl(MethodImplOptions.Unmanaged)]
    [DllImport("ucrtbase.dll", EntryPoint = "abs", CharSet = CharSet.Ansi, ExactSpelling = false, SetLastError = true, PreserveSig = true, CallingConvention = CallingConvention.Cdecl, BestFitMapping = true, ThrowOnUnmappableChar = false)]
    [SuppressUnmanagedCodeSecurity]
    internal extern static int abs(int p0);

    /// <summary>
    /// C malloc returns null when it cannot allocate p0 bytes, so callers must check before
    /// writing.
    /// </summary>
    [MethodImpl(MethodImplOptions.Unmanaged)]
    [DllImport("api-ms-win-core-handle-l1-1-0g.dll", EntryPoint = "malloc", CharSet = CharSet.Ansi, ExactSpelling = false, SetLastError = true, PreserveSig = true, CallingConvention = CallingConvention.Cdecl, BestFitMapping = true, ThrowOnUnmappableChar = false)]
    [SuppressUnmanagedCodeSecurity]
    internal extern static unsafe void* malloc(uint p0);

    [MethodImpl(MethodImplOptions.Unmanaged)]
    [DllImport("ucrtbase.dll", EntryPoint = "floor", CharSet = CharSet.Ansi, ExactSpelling = false, SetLastError = true, PreserveSig = true, CallingConvention = CallingConvention.Cdecl, BestFitMapping = true, ThrowOnUnmappableChar = false)]
    [SuppressUnmanagedCodeSecurity]
    internal extern static double floor(double p0);

    [MethodImpl(MethodImplOptions.Unmanaged)]
    [DllImport("ucrtbase.dll", EntryPoint = "_purecall", CharSet = CharSet.Ansi, ExactSpelling = false, SetLastError = true, PreserveSig = true, CallingConvention = CallingConvention.Cdecl, BestFitMapping = true, ThrowOnUnmappableChar = false)]
    [SuppressUnmanagedCodeSecurity]
    internal extern static int _purecall();

    /// <summary>
    /// Win32 Sleep blocks the calling thread for at least p0 milliseconds.
    /// </summary>
    [MethodImpl(MethodImplOptions.Unmanaged)]
    [DllImport("api-ms-win-core-synch-l1-2-0g.dll", EntryPoint = "Sleep", CharSet = CharSet.Ansi, ExactSpelling = false, SetLastError = true, PreserveSig = true, CallingConvention = CallingConvention.StdCall, BestFitMapping = true, ThrowOnUnmappableChar = false)]
    [SuppressUnmanagedCodeSecurity]
    internal extern static void Sleep(uint p0);

    [MethodImpl(MethodImplOptions.Unmanaged)]
    [DllImport("api-ms-win-core-string-l1-1-0g.dll", EntryPoint = "_except_handler4_common", CharSet = CharSet.Ansi, ExactSpelling = false, SetLastError = true, PreserveSig = true, CallingConvention = CallingConvention.Cdecl, BestFitMapping = true, ThrowOnUnmappableChar = false)]
    [SuppressUnmanagedCodeSecurity]
    internal extern static unsafe int __FrameUnwindFilter(_EXCEPTION_POINTERS* p0);

    /// <summary>
    /// terminate and abort end the process at once, without the exit handling _cexit runs.
    /// </summary>
    [MethodImpl(MethodImplOptions.Unmanaged)]
    [DllImport("KERNEL32.dll", EntryPoint = "terminate", CharSet = CharSet.Ansi, ExactSpelling = false, SetLastError = true, PreserveSig = true, CallingConvention = CallingConvention.Cdecl, BestFitMapping = true, ThrowOnUnmappableChar = false)]
    [SuppressUnmanagedCodeSecurity]
    internal extern static void terminate();

    [MethodImpl(MethodImplOptions.Unmanaged | MethodImplOptions.PreserveSig)]
    [SuppressUnmanagedCodeSecurity]
    internal extern static unsafe void* _getFiberPtrId();

    [MethodImpl(MethodImplOptions.Unmanaged)]
    [DllImport("api-ms-win-core-delayload-l1-1-2g.dll", EntryPoint = "_cexit", CharSet = CharSet.Ansi, ExactSpelling = false, SetLastError = true, PreserveSig = true, CallingConvention = CallingConvention.Cdecl, BestFitMapping = true, ThrowOnUnmappableChar = false)]
    [SuppressUnmanagedCodeSecurity]
    internal extern static void _cexit();

    [MethodImpl(MethodImplOptions.Unmanaged)]
    [DllImport("api-ms-win-core-delayload-l1-1-2g.dll", EntryPoint = "abort", CharSet = CharSet.Ansi, ExactSpelling = false, SetLastError = true, PreserveSig = true, CallingConvention = CallingConvention.Cdecl, BestFitMapping = true, ThrowOnUnmappableChar = false)]
    [SuppressUnmanagedCodeSecurity]
    internal extern static void abort();

    /// <summary>
    /// Sets up the stack security cookie; this must happen before any code that checks the cookie
    /// runs.
    /// </summary>
    [MethodImpl(MethodImplOptions.Unmanaged | MethodImplOptions.PreserveSig)]
    [SuppressUnmanagedCodeSecurity]
    internal extern static unsafe void __security_init_cookie();

    /// <summary>
    /// Placement form of new. It allocates nothing, ignores _Size and returns _Where, so the caller
    /// owns the memory and any later release.
    /// </summary>
    internal unsafe static void* @new(uint _Size, void* _Where)
    {
        var _ret = _Where;
        return _ret;
    }

    /// <summary>
    /// Returns int.MaxValue, 2147483647, as a plain call.
    /// </summary>
    internal static int GetIntMax()
    {
        var _ret = int.MaxValue;
        return _ret;
    }

    /// <summary>
    /// Copies _Count bytes from _First2 to _First1 through memcpy and returns the destination. The
    /// ranges must not overlap; CopyChars goes through memcpy, so overlapping copies belong on
    /// memmove.
    /// </summary>
    internal unsafe static sbyte* CopyChars(sbyte* _First1, sbyte* _First2, uint _Count)
    {
        var _ret = (sbyte*)memcpy(_First1, _First2, _Count);
        return _ret;
    }

    /// <summary>
    /// Copies one byte from _Right to _Left; nothing stops at a zero byte or writes a terminator.
    /// </summary>
    internal unsafe static void AssignChar(sbyte* _Left, sbyte* _Right)
    {
        *_Left = *_Right;
    }

    /// <summary>
    /// Does nothing: there are no iterators to detach for _Container_base0.
    /// </summary>
    internal unsafe static void OrphanAll(std._Container_base0* _This)
    {
    }

    /// <summary>
    /// Returns _Count unchanged; it adds no overflow check or scaling.
    /// </summary>
    internal static uint GetCount(uint _Count)
    {
        uint _Identity = _Count;
        return _Identity;
    }

    internal unsafe static void* Allocate(uint _Bytes)
    {
        var _ret = @new(_Bytes);
        return _ret;
    }

    /// <summary>
    /// Recovers the true start of an over-aligned block. It adds 35 to *_Bytes and reads the 32-bit
    /// start value stored in the four bytes just before *_Ptr. It requires the gap from that start
    /// to *_Ptr to be 4 to 35 bytes: with *_Ptr at 1032 and a stored start of 1008, the gap is 24,
    /// so *_Ptr becomes 1008 and a size of 100 becomes 135. A gap of 48, or a stored start above
    /// *_Ptr, which wraps to a negative int, fails the check.
    /// </summary>
    internal unsafe static void AdjustAlignedPointer(void** _Ptr, uint* _Bytes)
    {
        *_Bytes += 35U;
        // Pointers are handled here as 32-bit unsigned values.
        uint _Ptr_int;
        _Ptr_int = (uint)(*((int*)(*_Ptr) + -1));
        var _Diff = (uint)*_Ptr - _Ptr_int;
        // The range is tested on the signed value, so a wrapped difference counts as negative and
        // is rejected.
        if((int)_Diff is >= 4 and <= 35)
        {
        }
        else
        {
            // A header outside the allowed range goes to the invalid-parameter handler instead of
            // being trusted.
            _invalid_parameter_noinfo_noreturn();
        }

        *_Ptr = (void*)_Ptr_int;
    }

    /// <summary>
    /// Treats the log object's start as a GCHandle slot and frees it through FreeHandle, so its
    /// first field must hold a handle from AllocateHandle.
    /// </summary>
    internal unsafe static void DestroyLog(DrvBaseLib.cLog* self)
    {
        FreeHandle((HandleSlot*) self);
    }

    /// <summary>
    /// Returns 0 whatever Z is.
    /// </summary>
    internal static int GetZero(int Z)
    {
        var _ret = 0;
        return _ret;
    }

    /// <summary>
    /// Frees the GCHandle stored at the start of self and clears the slot to zero. It must follow
    /// exactly one AllocateHandle: on a second call the slot is already zero, and converting zero
    /// to a GCHandle throws InvalidOperationException.
    /// </summary>
    [SecurityCritical]
    [DebuggerStepThrough]
    internal unsafe static void FreeHandle(HandleSlot* self)
    {
        IntPtr _C = *((IntPtr*) self);
        GCHandle _X = (GCHandle) _C;
        _X.Free();
        *((IntPtr*)self) = IntPtr.Zero;
    }

    [DebuggerStepThrough]
    [SecuritySafeCritical]
    internal unsafe static HandleSlot* AllocateHandle(HandleSlot* self)
    {
        // The handle is made with a null target, so it only reserves a slot. A target set later is
        // kept alive until FreeHandle.
        IntPtr _C = (IntPtr) GCHandle.Alloc((object)null);
        *((IntPtr*) self) = _C;
        // Returns self so the call can serve as a constructor. Any handle already in the slot is
        // overwritten without being freed.
        return self;
    }

    /// <summary>
    /// The four Destroy methods each view the same address as the next, narrower type. The chain
    /// ends in DestroyStorageBuffer, which is empty, so destroying a string proxy this way releases
    /// no memory.
    /// </summary>
    internal unsafe static void DestroyStringProxy(StringProxy* self)
    {
        DestroyStringLayout((StringLayout*) self);
    }

    internal unsafe static void DestroyStringLayout(StringLayout* self)
    {
        DestroyStringStorage((StringStorage*) self);
    }

    internal unsafe static void DestroyStringStorage(StringStorage* self)
    {
        DestroyStorageBuffer((StringStorage.StorageBuffer*) self);
    }

    internal unsafe static void DestroyStorageBuffer(StringStorage.StorageBuffer* _Obj)
    {
    }

    /// <summary>
    /// Reads the 32-bit value at byte offset 20 (uint index 5) and reports large storage when it is
    /// 16 or more. A value of 15 is small; 16 or 31 is large.
    /// </summary>
    [return: MarshalAs(UnmanagedType.U1)]
    internal unsafe static bool IsLargeStorage(StringStorage* self)
    {
        int _ret;
        if(16U <= *((uint*) self + 5))
        {
            _ret = 1;
        }
        else
        {
            _ret = 0;
        }

        var _Retval = _ret != 0;
        return _Retval;
    }

    internal unsafe static sbyte* GetStoragePointer(StringStorage* self)
    {
        // Small storage keeps its characters at the object's own address, so that address is the
        // default.
        var _Tmp = (sbyte*)self;
        if(IsLargeStorage(self))
        {
            // Large storage keeps a pointer in its first field, which is passed through bka to get
            // the characters. For a value of 10 at offset 20 the method returns self; for 40 it
            // returns the bka result.
            _Tmp = bka(*(sbyte**)self);
        }

        var _ret = _Tmp;
        return _ret;
    }

    /// <summary>
    /// Returns self and ignores _Al, so no allocator state is copied.
    /// </summary>
    internal unsafe static StorageAllocator* CopyAllocator(StorageAllocator* self, StorageAllocator* _Al)
    {
        var _ret = self;
        return _ret;
    }

    /// <summary>
    /// GetStorage, GetStorageAlternate and GetAllocator view the proxy as a StringLayout at the
    /// same address. They return whatever bjw, dkc or bjx give back and add nothing of their own.
    /// </summary>
    internal unsafe static StringStorage* GetStorage(StringProxy* self)
    {
        var _ret = bjw((StringLayout*) self);
        return _ret;
    }

    internal unsafe static StringStorage* GetStorageAlternate(StringProxy* self)
    {
        var _ret = dkc((StringLayout*) self);
        return _ret;
    }

    internal unsafe static StorageAllocator* GetAllocator(StringProxy* self)
    {
        var _ret = bjx((StringLayout*) self);
        return _ret;
    }
}
