/*
 * Declares the part of ADO's COM type library this program uses: a Field with a name, type and
 * value, the Fields collection, and the Stream with its open, load, flush and close calls, plus
 * the enums their signatures need. TypeIdentifier marks each type as a local copy that the runtime
 * treats as equivalent to the type library's type with the same GUID, so no separate interop
 * assembly is referenced. Each DispId is the dispatch ID the COM object expects for that member.
 */
namespace ADODB
{
	using System;
	using System.Reflection;
	using System.Runtime.InteropServices;
	using System.Runtime.CompilerServices;

	/// <summary>
	/// DispId 0 is the IDispatch default member, which with DefaultMember lets Value be read
	/// without naming it; Type is redeclared here with a setter that Field20 lacks.
	/// </summary>
	[TypeIdentifier]
	[ComImport, Guid("00000569-0000-0010-8000-00AA006D2EA4"), DefaultMember("Value")]
	public interface Field : Field20, _ADO
	{
		new string Name { [DispId(0x44c)] [return: MarshalAs(UnmanagedType.BStr)] get; }
		new DataTypeEnum Type { [DispId(0x44e)] get; [DispId(0x44e)] [param: In] set; }
		object Value { [DispId(0)] [return: MarshalAs(UnmanagedType.Struct)] get; [DispId(0)] [param: In, MarshalAs(UnmanagedType.Struct)] set; }
	}

	[TypeIdentifier]
	[ComImport, Guid("00000564-0000-0010-8000-00AA006D2EA4")]
	public interface Fields : Fields20, Fields15, _Collection, System.Collections.IEnumerable
	{
		new int Count { [DispId(1)] get; }
		/// <summary>
		/// The index is passed as a VARIANT, so it can hold either a field name string or a numeric
		/// position.
		/// </summary>
		Field this[[In, MarshalAs(UnmanagedType.Struct)] object Index] { [DispId(0)] [return: MarshalAs(UnmanagedType.Interface)] get; }
	}

	[TypeIdentifier("b691e011-1797-432e-907a-4d8c69339129", "ADODB.StreamOpenOptionsEnum")]
	[Guid("0000057A-0000-0010-8000-00aa006d2ea4")]
	public enum StreamOpenOptionsEnum
	{
		adOpenStreamUnspecified = -1,
		adOpenStreamAsync = 1,
		adOpenStreamFromRecord = 4
	}

	[TypeIdentifier]
	[ComImport, Guid("00000565-0000-0010-8000-00AA006D2EA4")]
	public interface _Stream
	{
		int Size { [DispId(1)] get; }
		/// <summary>
		/// Omitting Source passes Type.Missing, which COM receives as a missing optional VARIANT;
		/// the other defaults are the enum values declared in this namespace and empty credential
		/// strings.
		/// </summary>
		[DispId(10)]
		void Open([Optional, MarshalAs(UnmanagedType.Struct), In] object Source, [In] ConnectModeEnum Mode = ConnectModeEnum.adModeUnknown, [In] StreamOpenOptionsEnum Options = StreamOpenOptionsEnum.adOpenStreamUnspecified, [MarshalAs(UnmanagedType.BStr), In] string UserName = "", [In, MarshalAs(UnmanagedType.BStr)] string Password = "");
		[DispId(11)]
		void Close();
		[DispId(0x10)]
		void Flush();
		[DispId(0x12)]
		void LoadFromFile([MarshalAs(UnmanagedType.BStr), In] string FileName);
	}

	[TypeIdentifier]
	[ComImport, Guid("0000054C-0000-0010-8000-00AA006D2EA4")]
	public interface Field20
	{
		string Name { [DispId(0x44c)] [return: MarshalAs(UnmanagedType.BStr)] get; }
		DataTypeEnum Type { [DispId(0x44e)] get; }
	}

	[TypeIdentifier]
	[ComImport, Guid("00000534-0000-0010-8000-00AA006D2EA4")]
	public interface _ADO
	{
	}

	[TypeIdentifier]
	[ComImport, Guid("00000512-0000-0010-8000-00AA006D2EA4")]
	public interface _Collection
	{
		int Count { [DispId(1)] get; }
	}

	[TypeIdentifier]
	[ComImport, Guid("00000506-0000-0010-8000-00AA006D2EA4")]
	public interface Fields15
	{
	}

	[TypeIdentifier]
	[ComImport, Guid("0000054D-0000-0010-8000-00AA006D2EA4")]
	public interface Fields20
	{
	}

	[TypeIdentifier("b691e011-1797-432e-907a-4d8c69339129", "ADODB.DataTypeEnum")]
	[Guid("0000051F-0000-0010-8000-00aa006d2ea4")]
	public enum DataTypeEnum
	{
		adEmpty = 0,
		adBSTR = 8
	}

	[TypeIdentifier("b691e011-1797-432e-907a-4d8c69339129", "ADODB.ConnectModeEnum")]
	[Guid("00000521-0000-0010-8000-00aa006d2ea4")]
	public enum ConnectModeEnum
	{
		adModeUnknown = 0
	}

	/// <summary>
	/// The coclass interface of ADO's Stream: new Stream() makes a StreamClass.
	/// </summary>
	[ComImport, Guid("00000565-0000-0010-8000-00AA006D2EA4"), CoClass(typeof(StreamClass))]
	public interface Stream : _Stream
	{
	}
}
