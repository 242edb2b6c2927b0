/*
 * Checks the video path end to end. An uncompressed AVI is decoded into an animator with per-frame
 * delays, plays in order and comes out the right way up. A file with a video extension that is not
 * a video leaves its cell empty and logs its name. The IStream wrapper handles short reads,
 * end-relative seeks and non-seekable streams.
 */
using MaViewer;
using ImageAnimator = MaViewer.ImageAnimator;
using System;
using System.Drawing;
using System.IO;
using System.IO.Compression;
using System.Runtime.InteropServices;
using System.Windows.Forms;
using Xunit;

public class VideoTests
{
    [Fact]
    public void AviPlaysItsFramesAtItsFrameTimeTheRightWayUp()
    {
        // three.avi: 5 frames a second; red over blue, then lime, then yellow.
        using (MainForm form = Ui.Open("three.avi"))
        {
            ImageAnimator video = form.animators[0];
            Assert.Equal(3, video.maxFrameCount);
            // At 5 frames a second each delay is 200 ms, kept as 20 hundredths.
            Assert.Equal(new[] { 20, 20, 20 }, AnimationTests.Delays(video));
            Assert.True(Ui.Pump(() => Ui.At(form, .5, .5) == Color.Lime.ToArgb()));
            Assert.True(Ui.Pump(() => Ui.At(form, .5, .5) == Color.Yellow.ToArgb()));
            Bitmap first = (Bitmap)video.GetImage(0);
            // Red in row 0 and blue in row 7 show that the bottom-up AVI rows were turned
            // top-down.
            Assert.Equal(Color.Red.ToArgb(), first.GetPixel(4, 0).ToArgb());
            Assert.Equal(Color.Blue.ToArgb(), first.GetPixel(4, 7).ToArgb());
        }
    }

    [Fact]
    public void OtherVideoFilesLeaveTheirPlaceEmptyWithTheErrorOnTheConsole()
    {
        string other = Path.Combine(Path.GetTempPath(), Path.GetRandomFileName() + ".mp4");
        File.WriteAllText(other, "not a video");
        StringWriter console = new StringWriter();
        // Captures the console so the logged file name can be checked.
        Console.SetOut(console);
        using (MainForm form = new MainForm(new[] { other }))
        {
            Assert.Null(form.animators[0]);
            Assert.Contains(other, console.ToString());
        }
    }

    [Fact]
    public void StreamReadsShortAtTheEndSeeksFromTheEndAndRefusesForwardOnlyStreams()
    {
        MfIStreamFromDotNetStream stream = new MfIStreamFromDotNetStream(new MemoryStream(new byte[10]));
        IntPtr result = Marshal.AllocHGlobal(8);
        stream.Seek(-4, SeekOrigin.End, result);
        // Four bytes back from the end of ten is position 6, so reading 16 from there gets only 4.
        Assert.Equal(6, Marshal.ReadInt64(result));
        stream.Read(new byte[16], 16, result);
        Assert.Equal(4, Marshal.ReadInt32(result));
        Marshal.FreeHGlobal(result);
        System.Runtime.InteropServices.STATSTG stat;
        stream.Stat(out stat, default(MediaFoundation.Misc.STATFLAG));
        Assert.Equal(10, stat.cbSize);
        // A GZipStream cannot seek, so the wrapper rejects it.
        Assert.Throws<ArgumentException>(() => new MfIStreamFromDotNetStream(new GZipStream(new MemoryStream(), CompressionMode.Decompress)));
    }
}
