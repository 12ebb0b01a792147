using System;
using System.Runtime.InteropServices;

namespace MsgHeader
{
    class NativeMethods
    {
        /// <summary>
        /// Returns an HRESULT instead of throwing, so callers must check for a negative result
        /// before using ppstgOpen.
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
        /// Returns an HRESULT; zero means the file is a structured storage file, and callers should
        /// test for that value rather than treat the result as a bool.
        /// </summary>
        [DllImport("OLE32.DLL")]
        public static extern int StgIsStorageFile(
            [MarshalAs(UnmanagedType.LPWStr)] string pwcsName
            );
    }

}
