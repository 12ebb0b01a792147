namespace CDO
{
	using ADODB;
	using System;
	using System.Collections;
	using System.Runtime.InteropServices;

	/// <summary>
	/// Only the members used here are declared, and each DispId must match the CDO type library
	/// because calls bind through it.
	/// </summary>
	[ComImport, Guid("CD000021-8B95-11D1-82DB-00C04FB1625D"), TypeIdentifier]
	public interface IBodyPart
	{
		[DispId(200)]
		IBodyParts BodyParts { [return: MarshalAs(UnmanagedType.Interface)] get; }
		[DispId(202)]
		string ContentMediaType { [return: MarshalAs(UnmanagedType.BStr)] get; [param: In, MarshalAs(UnmanagedType.BStr)] set; }
		[DispId(0xcd)]
		string FileName { [return: MarshalAs(UnmanagedType.BStr)] get; }

        /// <summary>
        /// Returns the attachment content with its transfer encoding already removed, which makes
        /// it suitable for saving to disk.
        /// </summary>
        [DispId(253)]
        [return: MarshalAs(UnmanagedType.Interface)]
        ADODB.Stream GetDecodedContentStream();
	}

	[ComImport, Guid("CD000023-8B95-11D1-82DB-00C04FB1625D"), TypeIdentifier]
	public interface IBodyParts : IEnumerable
	{
		[DispId(1)]
		int Count { get; }
		/// <summary>
		/// The Index type is int, so a part can be looked up only by position and not by name.
		/// </summary>
		[DispId(0)]
		IBodyPart this[[In] int Index] { [return: MarshalAs(UnmanagedType.Interface)] get; }
	}
}
