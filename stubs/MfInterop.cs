// Stand-in for the types of the Media Foundation interop library that MfIStreamFromDotNetStream
// implements and returns; that library is not served for this platform.
using System;
using System.IO;
using System.Runtime.InteropServices;

namespace MediaFoundation
{
    public enum HResult
    {
        S_OK = 0,
        E_NOTIMPL = unchecked((int)0x80004001),
        E_FAIL = unchecked((int)0x80004005),
        MF_E_UNSUPPORTED_BYTESTREAM_TYPE = unchecked((int)0xC00D36C4),
    }
}

namespace MediaFoundation.Misc
{
    public enum STGC { }

    public enum STATFLAG { }

    /// <summary>
    /// The COM IStream, with HResult results as the interop library declares it.
    /// </summary>
    public interface IStream
    {
        HResult Read(byte[] pv, int cb, IntPtr pcbRead);
        HResult Write(byte[] pv, int cb, IntPtr pcbWritten);
        HResult Seek(long dlibMove, SeekOrigin dwOrigin, IntPtr plibNewPosition);
        HResult SetSize(long libNewSize);
        HResult CopyTo(IStream pstm, long cb, IntPtr pcbRead, IntPtr pcbWritten);
        HResult Commit(STGC grfCommitFlags);
        HResult Revert();
        HResult LockRegion(long libOffset, long cb, int dwLockType);
        HResult UnlockRegion(long libOffset, long cb, int dwLockType);
        HResult Stat(out STATSTG pstatstg, STATFLAG grfStatFlag);
        HResult Clone(out IStream ppstm);
    }
}
