/*
 * Drives MainForm and NupForm through the Ui helpers, calling their protected handlers and window
 * procedure directly, then checks colors sampled at fractional points, the column and row counts,
 * hit-test codes and window location. Popup opens the layout popup with a right-click on the
 * surface, and HitTest sends a WM_NCHITTEST to a control.
 */
using MaViewer;
using System;
using System.Drawing;
using System.Linq;
using System.Windows.Forms;
using Xunit;

public class ViewerTests
{
    [Fact]
    public void FolderOpensOnItsFirstPictureAndPagesWithPageDownAndUp()
    {
        using (MainForm form = Ui.Open(Ui.Folder(Color.Red, Color.Blue)))
        {
            Assert.Equal(Color.Red.ToArgb(), Ui.At(form, .5, .5));
            Ui.Key(form, Keys.PageDown);
            Assert.Equal(Color.Blue.ToArgb(), Ui.At(form, .5, .5));
            Ui.Key(form, Keys.PageUp);
            Assert.Equal(Color.Red.ToArgb(), Ui.At(form, .5, .5));
        }
    }

    [Fact]
    public void NupPopupLaysOutItsGridAndPageDownMovesByIt()
    {
        Color[] colors = { Color.Red, Color.Lime, Color.Blue, Color.Yellow, Color.Magenta };
        using (MainForm form = Ui.Open(Ui.Folder(colors)))
        {
            // Column 1, row 1 of the popup's 5 × 5 buttons.
            Control button = Popup(form).Controls[6];
            Ui.Call(button, "OnMouseEnter", EventArgs.Empty);
            Ui.Call(button, "OnMouseClick", new MouseEventArgs(MouseButtons.Left, 1, 5, 5, 0));
            // Pump's result is asserted because the new layout may only appear after messages are
            // processed.
            Assert.True(Ui.Pump(() => form.columns == 2 && form.rows == 2));
            // The four quadrant centers show the first four pictures in row-major order.
            Assert.Equal(colors.Take(4).Select(c => c.ToArgb()), new[] { Ui.At(form, .25, .25), Ui.At(form, .75, .25), Ui.At(form, .25, .75), Ui.At(form, .75, .75) });
            Ui.Key(form, Keys.PageDown);
            // PageDown moves by a whole 2 × 2 page, so the fifth picture, Magenta, lands in the
            // top-left cell.
            Assert.Equal(Color.Magenta.ToArgb(), Ui.At(form, .25, .25));
        }
    }

    [Fact]
    public void NupHighlightsTheHoveredBlockAndCancelKeepsTheLayout()
    {
        using (NupForm nup = new NupForm())
        {
            // Column 2, row 1.
            Ui.Call(nup.Controls[7], "OnMouseEnter", EventArgs.Empty);
            // Index 7 is 1 × 5 + 2, so the highlighted block spans rows 0–1 and columns 0–2 from
            // the origin: indices 0, 1, 2, 5, 6 and 7.
            Assert.Equal(new[] { 0, 1, 2, 5, 6, 7 }, Enumerable.Range(0, 25).Where(i => nup.Controls[i].BackColor == Color.LightBlue));
        }
        using (MainForm form = Ui.Open(Ui.Folder(Color.Red, Color.Blue)))
        {
            NupForm nup = Popup(form);
            Ui.Call(nup.Controls[12], "OnMouseEnter", EventArgs.Empty);
            Ui.Call(nup, "OnDeactivate", EventArgs.Empty);
            Assert.True(Ui.Pump(() => nup.IsDisposed));
            // This waits 100 to let any late layout change show before checking that deactivation
            // left 1 × 1.
            Ui.Pump(() => false, 100);
            Assert.Equal(new[] { 1, 1 }, new[] { form.columns, form.rows });
        }
    }

    [Fact]
    public void EdgeStripsGoToTheWindowWhichResizesByThemAndTheSurfaceDragsIt()
    {
        using (MainForm form = Ui.Open())
        {
            Size size = form.surface.ClientSize;
            Point[] edges = { new Point(size.Width - 3, size.Height / 2), new Point(size.Width / 2, 3), new Point(size.Width / 2, size.Height - 3) };
            // -1 is HTTRANSPARENT, so the surface passes its right, top and bottom strips on to
            // the form.
            Assert.Equal(new[] { -1, -1, -1 }, edges.Select(p => HitTest(form.surface, p)));
            // 11, 12 and 15 are HTRIGHT, HTTOP and HTBOTTOM.
            Assert.Equal(new[] { 11, 12, 15 }, edges.Select(p => HitTest(form, p)));
            Assert.NotEqual(-1, HitTest(form.surface, new Point(size.Width / 2, size.Height / 2)));
            Assert.NotEqual(-1, HitTest(form.surface, new Point(3, size.Height / 2)));

            Point start = form.Location;
            Ui.Call(form.surface, "OnMouseDown", new MouseEventArgs(MouseButtons.Left, 1, 10, 10, 0));
            Ui.Call(form.surface, "OnMouseMove", new MouseEventArgs(MouseButtons.Left, 0, 30, 25, 0));
            // A drag from (10, 10) to (30, 25) moves the window by (20, 15).
            Assert.Equal(start + new Size(20, 15), form.Location);
        }
    }

    /// <summary>
    /// Right-clicks the surface and returns the popup that opens.
    /// </summary>
    private static NupForm Popup(MainForm form)
    {
        Ui.Call(form.surface, "OnMouseClick", new MouseEventArgs(MouseButtons.Right, 1, 50, 50, 0));
        return form.OwnedForms.OfType<NupForm>().Single();
    }

    /// <summary>
    /// What the control answers to WM_NCHITTEST at a point of the surface, in screen coordinates.
    /// </summary>
    private static int HitTest(Control control, Point point)
    {
        Point screen = control.PointToScreen(point);
        // 0x0084 is WM_NCHITTEST, and lParam packs screen Y into the high word and X into the low
        // 16 bits.
        object[] args = { Message.Create(control.Handle, 0x0084, IntPtr.Zero, (IntPtr)((screen.Y << 16) | (screen.X & 0xFFFF))) };
        Ui.Call(control, "WndProc", args);
        // WndProc takes its Message by ref, so the invoke writes the answered message back into
        // args.
        return ((Message)args[0]).Result.ToInt32();
    }
}
