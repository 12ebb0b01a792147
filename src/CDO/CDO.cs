/*
 * Declares the CDO message interfaces: a Message exposes its headers, text body, top-level body
 * part, data source and ADO Fields. Body parts nest through BodyParts, and GetDecodedContentStream
 * hands back an ADODB.Stream, which ties this namespace to the ADO declarations. IDataSource loads
 * a message from a source object or saves it.
 */
namespace CDO
{
	using ADODB;
	using System;
	using System.Collections;
	using System.Runtime.InteropServices;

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
        /// Returns the part's content as an ADO Stream, whose Size, LoadFromFile and Close members
        /// are declared in the ADODB namespace.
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
		[DispId(0)]
		IBodyPart this[[In] int Index] { [return: MarshalAs(UnmanagedType.Interface)] get; }
	}

	[ComImport, Guid("CD000029-8B95-11D1-82DB-00C04FB1625D"), TypeIdentifier]
	public interface IDataSource
	{
		/// <summary>
		/// Source is marshaled as a bare IUnknown, so InterfaceName must say which interface the
		/// passed object stands for.
		/// </summary>
		[DispId(0x25f)]
		void OpenObject([In, MarshalAs(UnmanagedType.IUnknown)] object Source, [In, MarshalAs(UnmanagedType.BStr)] string InterfaceName);
		[DispId(0x262)]
		void Save();
	}

	/// <summary>
	/// The coclass interface of CDO's Message: new Message() makes a MessageClass.
	/// </summary>
	[ComImport, Guid("CD000020-8B95-11D1-82DB-00C04FB1625D"), CoClass(typeof(MessageClass))]
	public interface Message
	{
		[DispId(0x201)]
		string BCC { [return: MarshalAs(UnmanagedType.BStr)] get; }
		[DispId(0x202)]
		string CC { [return: MarshalAs(UnmanagedType.BStr)] get; }
		[DispId(0x204)]
		string From { [return: MarshalAs(UnmanagedType.BStr)] get; }
		/// <summary>
		/// Declared as DateTime, so the runtime converts the COM DATE value on each read.
		/// </summary>
		[DispId(0x20c)]
		DateTime SentOn { get; }
		[DispId(0x20d)]
		string Subject { [return: MarshalAs(UnmanagedType.BStr)] get; }
		[DispId(0x20e)]
		string To { [return: MarshalAs(UnmanagedType.BStr)] get; }
		[DispId(0x20f)]
		string TextBody { [return: MarshalAs(UnmanagedType.BStr)] get; }
		[DispId(0x218)]
		IBodyPart BodyPart { [return: MarshalAs(UnmanagedType.Interface)] get; }
		[DispId(0x219)]
		IDataSource DataSource { [return: MarshalAs(UnmanagedType.Interface)] get; }
		[DispId(0x21a)]
		Fields Fields { [return: MarshalAs(UnmanagedType.Interface)] get; }
	}
}
