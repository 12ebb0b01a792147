/*
 * Declares the OLE structured-storage entry points and interfaces for reading compound files:
 * StgIsStorageFile tests a path, StgOpenStorage opens it as a root IStorage, EnumElements yields
 * an IEnumSTATSTG, and its Next returns one STATSTG per child element. STGM supplies the open
 * flags and STGTY the element kinds found in STATSTG.type, while the STATFLAG and STGC enums from
 * the header file feed Stat and Commit.
 */
using System;
using System.Runtime.InteropServices;
using System.Runtime.InteropServices.ComTypes;

namespace MsgHeader
{
    class NativeMethods
    {
        /// <summary>
        /// Returns the HRESULT as an int instead of throwing, so 0 means success and ppstgOpen is
        /// usable only then; reserved must be 0 and snbExclude may be IntPtr.Zero.
        /// </summary>
        [DllImport("OLE32.DLL")]
        public static extern int StgOpenStorage(
            [MarshalAs(UnmanagedType.LPWStr)] string pwcsName,
            IStorage pstgPriority,
            STGM grfMode,
            IntPtr snbExclude,
            UInt32 reserved,
            out IStorage ppstgOpen
            );

        /// <summary>
        /// Returns S_OK (0) for a compound storage file and S_FALSE (1) otherwise, both success
        /// codes, so callers must compare with 0 rather than test for failure.
        /// </summary>
        [DllImport("OLE32.DLL")]
        public static extern int StgIsStorageFile(
            [MarshalAs(UnmanagedType.LPWStr)] string pwcsName
            );

        /// <summary>
        /// The OLE STGM access and sharing flags, with their OLE values.
        /// </summary>
        [Flags]
        public enum STGM
        {
            /// <summary>
            /// DIRECT and READ are both 0, so they apply whenever no other flag sets them; READ |
            /// SHARE_DENY_WRITE is 0x20 and READ | SHARE_EXCLUSIVE is 0x10.
            /// </summary>
            DIRECT = 0x00000000,
            READ = 0x00000000,
            SHARE_EXCLUSIVE = 0x00000010,
            SHARE_DENY_WRITE = 0x00000020
        }

        public enum STGTY
        {
            STGTY_STORAGE = 1,
            STGTY_STREAM,
            STGTY_LOCKBYTES,
            STGTY_PROPERTY,
        };
    }

    /// <summary>
    /// OLE's IStorage: every method stands in its vtable slot, in OLE's order.
    /// </summary>
    [ComImport, Guid("0000000B-0000-0000-C000-000000000046"), InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
    public interface IStorage
    {
        void CreateStream([MarshalAs(UnmanagedType.LPWStr)] string pwcsName, uint grfMode, uint reserved1, uint reserved2, out IStream ppstm);
        void OpenStream([MarshalAs(UnmanagedType.LPWStr)] string pwcsName, IntPtr reserved1, uint grfMode, uint reserved2, out IStream ppstm);
        void CreateStorage([MarshalAs(UnmanagedType.LPWStr)] string pwcsName, uint grfMode, uint reserved1, uint reserved2, out IStorage ppstg);
        void OpenStorage([MarshalAs(UnmanagedType.LPWStr)] string pwcsName, IStorage pstgPriority, uint grfMode, IntPtr snbExclude, uint reserved, out IStorage ppstg);
        void CopyTo(uint ciidExclude, IntPtr rgiidExclude, IntPtr snbExclude, IStorage pstgDest);
        void MoveElementTo([MarshalAs(UnmanagedType.LPWStr)] string pwcsName, IStorage pstgDest, [MarshalAs(UnmanagedType.LPWStr)] string pwcsNewName, uint grfFlags);
        void Commit(uint grfCommitFlags);
        void Revert();
        void EnumElements(uint reserved1, IntPtr reserved2, uint reserved3, out IEnumSTATSTG ppenum);
        void DestroyElement([MarshalAs(UnmanagedType.LPWStr)] string pwcsName);
        void RenameElement([MarshalAs(UnmanagedType.LPWStr)] string pwcsOldName, [MarshalAs(UnmanagedType.LPWStr)] string pwcsNewName);
        void SetElementTimes([MarshalAs(UnmanagedType.LPWStr)] string pwcsName, IntPtr pctime, IntPtr patime, IntPtr pmtime);
        void SetClass(ref Guid clsid);
        void SetStateBits(uint grfStateBits, uint grfMask);
        void Stat(out System.Runtime.InteropServices.ComTypes.STATSTG pstatstg, STATFLAG grfStatFlag);
    }

    /// <summary>
    /// OLE's IEnumSTATSTG; Next returns S_OK (0) only while it fills every element asked for.
    /// </summary>
    [ComImport, Guid("0000000D-0000-0000-C000-000000000046"), InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
    public interface IEnumSTATSTG
    {
        /// <summary>
        /// PreserveSig keeps the S_FALSE success code that the runtime would otherwise drop; the
        /// array length comes from celt, and once the elements run out a call returns 1 with
        /// pceltFetched 0.
        /// </summary>
        [PreserveSig]
        int Next(uint celt, [Out, MarshalAs(UnmanagedType.LPArray, SizeParamIndex = 0)] System.Runtime.InteropServices.ComTypes.STATSTG[] rgelt, out uint pceltFetched);
        void Skip(uint celt);
        void Reset();
        void Clone(out IEnumSTATSTG ppenum);
    }

}
