// Stand-in for Windows Media Foundation's source reader, in the names of the interop library, with
// only the members that MainForm calls. It reads the byte stream only through the IStream it was
// given and decodes uncompressed AVI (24 or 32 bit BI_RGB) into top-down RGB32 samples; anything
// else it refuses. The COM interfaces stand here as classes of the same names.
using MediaFoundation.Misc;
using System;
using System.Collections.Generic;
using System.IO;
using System.Runtime.InteropServices;
using System.Text;

namespace MediaFoundation
{
    public enum MFStartup { Full = 0 }

    public enum MF_SOURCE_READER_CONTROL_FLAG { None = 0 }

    [Flags]
    public enum MF_SOURCE_READER_FLAG { None = 0, EndOfStream = 2 }

    public static class MFAttributesClsid
    {
        public static readonly Guid MF_MT_MAJOR_TYPE = new Guid("48eba18e-f8c9-4687-bf11-0a74c9f96a8f");
        public static readonly Guid MF_MT_SUBTYPE = new Guid("f7e34c9a-42e8-4714-b74b-cb29d72c35e5");
        public static readonly Guid MF_MT_FRAME_SIZE = new Guid("1652c33d-d6b2-4012-b834-72030849a37d");
        public static readonly Guid MF_SOURCE_READER_ENABLE_VIDEO_PROCESSING = new Guid("fb394f3d-ccf1-42ee-bbb3-f9b845d5681d");
    }

    public static class MFMediaType
    {
        public static readonly Guid Video = new Guid("73646976-0000-0010-8000-00aa00389b71");
        public static readonly Guid RGB32 = new Guid("00000016-0000-0010-8000-00aa00389b71");
    }

    public static class MFExtern
    {
        /// <summary>
        /// Returns success without starting anything and ignores the version, whereas the real
        /// MFStartup initialises the platform and fails on a version mismatch.
        /// </summary>
        public static HResult MFStartup(int Version, MFStartup dwFlags)
        {
            return HResult.S_OK;
        }

        public static HResult MFCreateMFByteStreamOnStream(IStream pStream, out IMFByteStream ppByteStream)
        {
            ppByteStream = new IMFByteStream { stream = pStream };
            return HResult.S_OK;
        }

        public static HResult MFCreateAttributes(out IMFAttributes ppMFAttributes, int cInitialSize)
        {
            ppMFAttributes = new IMFAttributes();
            return HResult.S_OK;
        }

        public static HResult MFCreateMediaType(out IMFMediaType ppMFType)
        {
            ppMFType = new IMFMediaType();
            return HResult.S_OK;
        }

        /// <summary>
        /// The attributes are ignored here, unlike the real call, which applies them, such as video
        /// processing, to the reader.
        /// </summary>
        public static HResult MFCreateSourceReaderFromByteStream(IMFByteStream pByteStream, IMFAttributes pAttributes, out IMFSourceReader ppSourceReader)
        {
            ppSourceReader = new IMFSourceReader(pByteStream.stream);
            try
            {
                ppSourceReader.Open();
                return HResult.S_OK;
            }
            catch (Exception)
            {
                ppSourceReader = null;
                return HResult.MF_E_UNSUPPORTED_BYTESTREAM_TYPE;
            }
        }
    }

    public class IMFByteStream
    {
        internal IStream stream;
    }

    public class IMFAttributes
    {
        internal Dictionary<Guid, object> values = new Dictionary<Guid, object>();

        public HResult SetUINT32(Guid guidKey, int unValue)
        {
            this.values[guidKey] = unValue;
            return HResult.S_OK;
        }

        public HResult SetGUID(Guid guidKey, Guid guidValue)
        {
            this.values[guidKey] = guidValue;
            return HResult.S_OK;
        }

        /// <summary>
        /// A key that was never set throws KeyNotFoundException here, where the real GetUINT64
        /// returns MF_E_ATTRIBUTENOTFOUND.
        /// </summary>
        public HResult GetUINT64(Guid guidKey, out long punValue)
        {
            punValue = (long)this.values[guidKey];
            return HResult.S_OK;
        }
    }

    public class IMFMediaType : IMFAttributes
    {
    }

    public class IMFMediaBuffer
    {
        internal byte[] data;
        private GCHandle handle;

        public HResult Lock(out IntPtr ppbBuffer, out int pcbMaxLength, out int pcbCurrentLength)
        {
            this.handle = GCHandle.Alloc(this.data, GCHandleType.Pinned);
            ppbBuffer = this.handle.AddrOfPinnedObject();
            pcbMaxLength = pcbCurrentLength = this.data.Length;
            return HResult.S_OK;
        }

        public HResult Unlock()
        {
            this.handle.Free();
            return HResult.S_OK;
        }
    }

    public class IMFSample
    {
        internal IMFMediaBuffer buffer;

        public HResult ConvertToContiguousBuffer(out IMFMediaBuffer ppBuffer)
        {
            ppBuffer = this.buffer;
            return HResult.S_OK;
        }
    }

    public class IMFSourceReader
    {
        private IStream stream;
        private long frameTime;
        private int width, height, bitCount;
        private List<byte[]> frames = new List<byte[]>();
        private int next = 0;

        internal IMFSourceReader(IStream stream)
        {
            this.stream = stream;
        }

        /// <summary>
        /// Accepts any type and changes nothing, while the real reader sets the requested output
        /// type or returns an error; here the output is always RGB32.
        /// </summary>
        public HResult SetCurrentMediaType(int dwStreamIndex, object pdwReserved, IMFMediaType pMediaType)
        {
            return HResult.S_OK;
        }

        public HResult GetCurrentMediaType(int dwStreamIndex, out IMFMediaType ppMediaType)
        {
            ppMediaType = new IMFMediaType();
            ppMediaType.values[MFAttributesClsid.MF_MT_FRAME_SIZE] = ((long)this.width << 32) | (uint)Math.Abs(this.height);
            return HResult.S_OK;
        }

        /// <summary>
        /// The requested stream index and the control flags are ignored here, whereas the real
        /// reader reads from the stream it is asked for.
        /// </summary>
        public HResult ReadSample(int dwStreamIndex, MF_SOURCE_READER_CONTROL_FLAG dwControlFlags, out int pdwActualStreamIndex,
            out MF_SOURCE_READER_FLAG pdwStreamFlags, out long pllTimestamp, out IMFSample ppSample)
        {
            pdwActualStreamIndex = 0;
            pdwStreamFlags = this.next < this.frames.Count ? MF_SOURCE_READER_FLAG.None : MF_SOURCE_READER_FLAG.EndOfStream;
            pllTimestamp = this.next * this.frameTime;
            ppSample = this.next < this.frames.Count ? new IMFSample { buffer = new IMFMediaBuffer { data = this.ToRgb32(this.frames[this.next++]) } } : null;
            return HResult.S_OK;
        }

        internal void Open()
        {
            STATSTG stat;
            this.stream.Stat(out stat, default(STATFLAG));
            byte[] riff = this.ReadAt(0, 12);
            if (Encoding.ASCII.GetString(riff, 0, 4) != "RIFF" || Encoding.ASCII.GetString(riff, 8, 4) != "AVI ")
            {
                throw new InvalidDataException("not an AVI file");
            }
            this.Walk(12, Math.Min(stat.cbSize, 8 + BitConverter.ToUInt32(riff, 4)));
            if (this.bitCount != 24 && this.bitCount != 32)
            {
                throw new InvalidDataException("not an uncompressed 24 or 32 bit AVI");
            }
        }

        // RIFF and LIST chunks hold a four-character type and more chunks; the others hold data,
        // padded to an even size.
        private void Walk(long position, long end)
        {
            while (position + 8 <= end)
            {
                byte[] head = this.ReadAt(position, 8);
                string id = Encoding.ASCII.GetString(head, 0, 4);
                int size = BitConverter.ToInt32(head, 4);
                if (id == "RIFF" || id == "LIST") this.Walk(position + 12, position + 8 + size);
                else if (id == "avih") this.frameTime = BitConverter.ToInt32(this.ReadAt(position + 8, 4), 0) * 10L;
                else if (id == "strf" && this.bitCount == 0)
                {
                    byte[] format = this.ReadAt(position + 8, 40);
                    this.width = BitConverter.ToInt32(format, 4);
                    this.height = BitConverter.ToInt32(format, 8);
                    // Only BI_RGB (0) frames are uncompressed.
                    this.bitCount = BitConverter.ToInt32(format, 16) == 0 ? BitConverter.ToInt16(format, 14) : -1;
                }
                else if (id == "00db" || id == "00dc") this.frames.Add(this.ReadAt(position + 8, size));
                position += 8 + size + (size & 1);
            }
        }

        // Rows are padded to four bytes, and stored bottom-up unless the height is negative.
        private byte[] ToRgb32(byte[] frame)
        {
            int rows = Math.Abs(this.height), bytes = this.bitCount / 8, stride = (this.width * bytes + 3) & ~3;
            byte[] rgb = new byte[this.width * rows * 4];
            for (int y = 0; y < rows; y++)
            {
                int source = (this.height > 0 ? rows - 1 - y : y) * stride;
                for (int x = 0; x < this.width; x++)
                {
                    Buffer.BlockCopy(frame, source + x * bytes, rgb, (y * this.width + x) * 4, 3);
                    rgb[(y * this.width + x) * 4 + 3] = 255;
                }
            }
            return rgb;
        }

        private byte[] ReadAt(long position, int count)
        {
            byte[] bytes = new byte[count];
            IntPtr read = Marshal.AllocHGlobal(4);
            try
            {
                if (this.stream.Seek(position, SeekOrigin.Begin, IntPtr.Zero) != HResult.S_OK ||
                    this.stream.Read(bytes, count, read) != HResult.S_OK || Marshal.ReadInt32(read) != count)
                {
                    throw new EndOfStreamException();
                }
            }
            finally
            {
                Marshal.FreeHGlobal(read);
            }
            return bytes;
        }
    }
}
