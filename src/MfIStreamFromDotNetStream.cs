/*
 * Exposes a readable, seekable .NET Stream through the COM IStream interface that Media Foundation
 * reads from. Read, Seek and Stat forward to the wrapped stream, and any exception they raise
 * becomes E_FAIL instead of crossing the interop boundary. Write and the other changing operations
 * return E_NOTIMPL, and Commit succeeds without doing anything.
 */
using MediaFoundation;
using MediaFoundation.Misc;
using System;
using System.IO;
using System.Runtime.InteropServices;

public sealed class MfIStreamFromDotNetStream : IStream
{
    private readonly Stream _s;

    public MfIStreamFromDotNetStream(Stream s)
    {
        _s = s ?? throw new ArgumentNullException(nameof(s));
        // Checking here makes an unusable stream fail at construction rather than on the first
        // media call.
        if (!_s.CanRead) throw new ArgumentException("Stream must be readable.", nameof(s));
        if (!_s.CanSeek) throw new ArgumentException("Stream must be seekable for Media Foundation.", nameof(s));
    }

    // ISequentialStream

    public HResult Read(byte[] pv, int cb, IntPtr pcbRead)
    {
        try
        {
            // The stream may return fewer bytes than cb, or zero at the end; either count is
            // passed back through pcbRead and the result is still S_OK. Data is always placed from
            // index 0 of pv.
            int read = _s.Read(pv, 0, cb);
            // A zero pointer means the caller does not want the count.
            if (pcbRead != IntPtr.Zero)
                Marshal.WriteInt32(pcbRead, read);
            return HResult.S_OK;
        }
        catch
        {
            if (pcbRead != IntPtr.Zero) Marshal.WriteInt32(pcbRead, 0);
            return HResult.E_FAIL;
        }
    }

    public HResult Write(byte[] pv, int cb, IntPtr pcbWritten)
    {
        // Not supported for playback
        if (pcbWritten != IntPtr.Zero) Marshal.WriteInt32(pcbWritten, 0);
        return HResult.E_NOTIMPL;
    }

    // IStream

    public HResult Seek(long dlibMove, SeekOrigin dwOrigin, IntPtr plibNewPosition)
    {
        try
        {
            // SeekOrigin's Begin, Current and End are 0, 1 and 2, the same values as
            // STREAM_SEEK_SET, STREAM_SEEK_CUR and STREAM_SEEK_END, so the origin passes straight
            // through.
            long pos = _s.Seek(dlibMove, dwOrigin);
            if (plibNewPosition != IntPtr.Zero)
                Marshal.WriteInt64(plibNewPosition, pos);
            return HResult.S_OK;
        }
        catch
        {
            return HResult.E_FAIL;
        }
    }

    public HResult SetSize(long libNewSize)
    {
        // Not supported
        return HResult.E_NOTIMPL;
    }

    public HResult CopyTo(IStream pstm, long cb, IntPtr pcbRead, IntPtr pcbWritten)
    {
        return HResult.E_NOTIMPL;
    }

    public HResult Commit(STGC grfCommitFlags)
    {
        // Nothing is ever written, so there is nothing to commit.
        return HResult.S_OK;
    }

    public HResult Revert()
    {
        return HResult.E_NOTIMPL;
    }

    public HResult LockRegion(long libOffset, long cb, int dwLockType)
    {
        return HResult.E_NOTIMPL;
    }

    public HResult UnlockRegion(long libOffset, long cb, int dwLockType)
    {
        return HResult.E_NOTIMPL;
    }

    public HResult Stat(out STATSTG pstatstg, STATFLAG grfStatFlag)
    {
        // Minimal requirement: stream size
        pstatstg = default(STATSTG);
        try
        {
            // Only cbSize is filled in; every other field keeps its default, and grfStatFlag is
            // ignored.
            pstatstg.cbSize = _s.Length;
            return HResult.S_OK;
        }
        catch
        {
            return HResult.E_FAIL;
        }
    }

    public HResult Clone(out IStream ppstm)
    {
        ppstm = null;
        return HResult.E_NOTIMPL;
    }
}
