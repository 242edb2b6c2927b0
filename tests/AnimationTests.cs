using MaViewer;
using ImageAnimator = MaViewer.ImageAnimator;
using System.Drawing;
using System.Reflection;
using System.Windows.Forms;
using Xunit;

public class AnimationTests
{
    [Fact]
    public void GifPlaysAndSpaceStopsItForFrameSteps()
    {
        // anim.gif: red, lime and blue frames of 100, 200 and 300 ms.
        using (MainForm form = Ui.Open("anim.gif"))
        {
            ImageAnimator gif = form.animators[0];
            Assert.True(Ui.Pump(() => Ui.At(form, .5, .5) == Color.Lime.ToArgb()));
            Ui.Key(form, Keys.Space);
            // Lets a frame change already under way land before stepping.
            Ui.Pump(() => false, 500);
            Assert.False(gif.isRunning());
            int frame = gif.GetCurrentFrame();
            Ui.Key(form, Keys.Right);
            Assert.Equal((frame + 1) % 3, gif.GetCurrentFrame());
            for (int i = 0; i < 3; i++) Ui.Key(form, Keys.Left);
            Assert.Equal(0, gif.GetCurrentFrame());
            Assert.Equal(Color.Red.ToArgb(), Ui.At(form, .5, .5));
            // Stopped and started again within one frame, it plays on.
            Ui.Key(form, Keys.Space);
            Ui.Pump(() => false, 50);
            Ui.Key(form, Keys.Space);
            Ui.Key(form, Keys.Space);
            Assert.True(Ui.Pump(() => gif.GetCurrentFrame() == 2));
        }
        // The same frames with no loop-count extension, as some editors save them.
        using (MainForm form = Ui.Open("noloop.gif"))
        {
            Assert.True(Ui.Pump(() => Ui.At(form, .5, .5) == Color.Lime.ToArgb()));
        }
    }

    [Fact]
    public void FrameDelaysAreKeptInHundredths()
    {
        Assert.Equal(new[] { 10, 20, 30 }, Delays(new ImageAnimator(Image.FromFile("anim.gif"), null, null)));
        Assert.Equal(new[] { 4, 25 }, Delays(new ImageAnimator(new Image[2], new[] { 40, 250 }, null, null)));
        Assert.Equal(new[] { 10, 10 }, Delays(new ImageAnimator(new Image[2], null, null, null)));
    }

    internal static int[] Delays(ImageAnimator animator)
    {
        return (int[])typeof(ImageAnimator).GetField("frameDelays", BindingFlags.Instance | BindingFlags.NonPublic).GetValue(animator);
    }
}
