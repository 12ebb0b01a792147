// Stand-in for ADO's Stream coclass (ADODB.Stream), which this Linux machine lacks: a binary
// stream held in memory. Only the members that MsgHeader and the CDO stand-in call do work; the
// IStream members that nobody calls throw NotSupportedException.
namespace ADODB
{
	using System;
	using System.IO;
	using System.Runtime.InteropServices;
	using System.Runtime.InteropServices.ComTypes;

	public class StreamClass : Stream, IStream
	{
		private byte[] m_aData = new byte[0];
		private int m_nPos;

		public StreamClass()
		{
		}

		internal StreamClass(byte[] aData)
		{
			m_aData = aData;
		}

		public int Size
		{
			get { return m_aData.Length; }
		}

		/// <summary>
		/// Opens an empty stream; the stand-in opens no Source.
		/// </summary>
		public void Open(object Source, ConnectModeEnum Mode, StreamOpenOptionsEnum Options, string UserName, string Password)
		{
			m_aData = new byte[0];
			m_nPos = 0;
		}

		public void Close()
		{
			m_aData = new byte[0];
			m_nPos = 0;
		}

		/// <summary>
		/// The data lives in memory, so there is nothing to flush.
		/// </summary>
		public void Flush()
		{
		}

		public void LoadFromFile(string FileName)
		{
			m_aData = File.ReadAllBytes(FileName);
			m_nPos = 0;
		}

		public void Read(byte[] pv, int cb, IntPtr pcbRead)
		{
			int nRead = Math.Max(0, Math.Min(cb, m_aData.Length - m_nPos));
			Buffer.BlockCopy(m_aData, m_nPos, pv, 0, nRead);
			m_nPos += nRead;
			if (pcbRead != IntPtr.Zero)
				Marshal.WriteInt32(pcbRead, nRead);
		}

		#region IStream members nobody calls
		public void Write(byte[] pv, int cb, IntPtr pcbWritten) { throw new NotSupportedException(); }
		public void Seek(long dlibMove, int dwOrigin, IntPtr plibNewPosition) { throw new NotSupportedException(); }
		public void SetSize(long libNewSize) { throw new NotSupportedException(); }
		public void CopyTo(IStream pstm, long cb, IntPtr pcbRead, IntPtr pcbWritten) { throw new NotSupportedException(); }
		public void Commit(int grfCommitFlags) { throw new NotSupportedException(); }
		public void Revert() { throw new NotSupportedException(); }
		public void LockRegion(long libOffset, long cb, int dwLockType) { throw new NotSupportedException(); }
		public void UnlockRegion(long libOffset, long cb, int dwLockType) { throw new NotSupportedException(); }
		public void Stat(out System.Runtime.InteropServices.ComTypes.STATSTG pstatstg, int grfStatFlag) { throw new NotSupportedException(); }
		public void Clone(out IStream ppstm) { throw new NotSupportedException(); }
		#endregion
	}
}
