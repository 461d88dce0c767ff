/*
 * Declares a local COM view of the DAO database engine interface that carries only the database
 * compaction method, which managed code calls through its dispatch ID.
 */
namespace Microsoft.Office.Interop.Access.Dao
{
	using System;
	using System.Reflection;
	using System.Runtime.InteropServices;

	/// <summary>
	/// TypeIdentifier and the fixed GUID let this partial declaration stand for the engine's COM
	/// interface.
	/// </summary>
	[ComImport, TypeIdentifier, DefaultMember("Workspaces"), Guid("00000021-0000-0010-8000-00AA006D2EA4")]
	public interface _DBEngine : _DAO
	{
		/// <summary>
		/// Source and destination names go as BSTRs, and the three locale and option arguments are
		/// optional VARIANTs.
		/// </summary>
		[DispId(1610809354)]
		void CompactDatabase([In, MarshalAs(UnmanagedType.BStr)] string SrcName, [In, MarshalAs(UnmanagedType.BStr)] string DstName, [In, Optional, MarshalAs(UnmanagedType.Struct)] object DstLocale, [In, Optional, MarshalAs(UnmanagedType.Struct)] object Options, [In, Optional, MarshalAs(UnmanagedType.Struct)] object SrcLocale);
	}
}
