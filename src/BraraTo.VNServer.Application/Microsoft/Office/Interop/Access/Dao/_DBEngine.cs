/*
 * Declares a COM interop view of the DAO database engine interface that exposes only its
 * CompactDatabase method. It is matched to the COM type by GUID and type equivalence rather than
 * through a referenced interop assembly.
 */
namespace Microsoft.Office.Interop.Access.Dao
{
	[System.Runtime.InteropServices.ComImport]
	[System.Reflection.DefaultMember("Workspaces")]
	[System.Runtime.InteropServices.TypeIdentifier]
	[System.Runtime.InteropServices.Guid("00000021-0000-0010-8000-00AA006D2EA4")]
	public interface _DBEngine : Microsoft.Office.Interop.Access.Dao._DAO
	{
		/// <summary>
		/// Source and destination names are marshalled as BSTRs, and the locale and options are
		/// optional VARIANTs that callers may omit.
		/// </summary>
		[System.Runtime.InteropServices.DispId(1610809354)]
		void CompactDatabase([System.Runtime.InteropServices.In][System.Runtime.InteropServices.MarshalAs(System.Runtime.InteropServices.UnmanagedType.BStr)] string SrcName, [System.Runtime.InteropServices.In][System.Runtime.InteropServices.MarshalAs(System.Runtime.InteropServices.UnmanagedType.BStr)] string DstName, [System.Runtime.InteropServices.In][System.Runtime.InteropServices.Optional][System.Runtime.InteropServices.MarshalAs(System.Runtime.InteropServices.UnmanagedType.Struct)] object DstLocale, [System.Runtime.InteropServices.In][System.Runtime.InteropServices.Optional][System.Runtime.InteropServices.MarshalAs(System.Runtime.InteropServices.UnmanagedType.Struct)] object Options, [System.Runtime.InteropServices.In][System.Runtime.InteropServices.Optional][System.Runtime.InteropServices.MarshalAs(System.Runtime.InteropServices.UnmanagedType.Struct)] object SrcLocale);
	}
}
