/*
 * Shows the files named on the command line, with folders expanded to their picture and video
 * files, as pages of a columns-by-rows grid on a borderless black window. ShowPage frees the
 * previous page and gives each file on the new page one cell, holding either a still image or an
 * ImageAnimator; the animator plays an animated picture's frames, or a video's frames that
 * OpenVideo decodes through Media Foundation. Animators start only once the window has a handle,
 * from Shown or a later ShowPage. Each animator reports changed frames through Inform, which
 * invalidates its cell, and pictureBox_refresh then paints that cell on the UI thread. Keys page
 * through the files, toggle playback and step stopped animations; a right click changes the grid,
 * dragging moves the window and its edges resize it.
 */
using MediaFoundation;
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.Linq;
using System.Windows.Forms;

namespace MaViewer
{
    public class MainForm : Form
    {
        /// <summary>
        /// Width in pixels of the right, top and bottom strips that WndProc reports as resize
        /// borders.
        /// </summary>
        private const int HIT_MARGIN = 8;
        /// <summary>
        /// The Win32 hit-test message and the HT codes WndProc answers it with; there is no
        /// left-edge code here, so the left edge does not resize.
        /// </summary>
        private const int WM_NCHITTEST = 0x0084;
        private const int HTRIGHT = 11, HTTOP = 12, HTTOPRIGHT = 14, HTBOTTOM = 15, HTBOTTOMRIGHT = 17;
        /// <summary>
        /// Media Foundation version passed to MFStartup, which runs once per process.
        /// </summary>
        private const int MF_VERSION = 0x20070;
        /// <summary>
        /// The source reader's index for the first video stream; unchecked because its bit pattern
        /// lies beyond int's positive range.
        /// </summary>
        private const int MF_SOURCE_READER_FIRST_VIDEO_STREAM = unchecked((int)0xFFFFFFFC);
        private static readonly string[] VideoExtensions = { ".avi", ".mp4", ".mov", ".wmv" };
        /// <summary>
        /// A folder argument contributes only files whose lower-cased extension is in this list;
        /// the video extensions make ShowPage use OpenVideo.
        /// </summary>
        private static readonly string[] Extensions = VideoExtensions.Concat(new[] { ".bmp", ".gif", ".jpg", ".jpeg", ".png", ".tif", ".tiff" }).ToArray();
        /// <summary>
        /// Static, so MFStartup runs only for the first video any MainForm opens; it stays true
        /// afterwards.
        /// </summary>
        private static bool mfStarted = false;

        /// <summary>
        /// Internal so that tests can read its pixels.
        /// </summary>
        internal GrablePanel surface;
        /// <summary>
        /// Every file the pages step through, in argument order; a folder adds its matching files
        /// sorted by path, while a file argument is kept whatever its extension.
        /// </summary>
        private List<string> files = new List<string>();
        /// <summary>
        /// The page: the file index of its first cell, its grid, and each cell's image or animator.
        /// </summary>
        internal int index, columns = 1, rows = 1;
        /// <summary>
        /// One slot per cell of the current page, null for empty cells, failed files and videos;
        /// the page owns these, and ClosePage disposes them.
        /// </summary>
        private Image[] images = new Image[0];
        /// <summary>
        /// Parallel to images: set for animated pictures and videos, null otherwise; internal so
        /// tests can reach the animators.
        /// </summary>
        internal ImageAnimator[] animators = new ImageAnimator[0];
        /// <summary>
        /// Where the left button went down, in surface coordinates, used while dragging the window.
        /// </summary>
        private Point grab;

        public MainForm(string[] args)
        {
            // The surface must exist before ShowPage invalidates it.
            InitializeComponent();
            foreach (string arg in args)
            {
                if (Directory.Exists(arg))
                {
                    this.files.AddRange(Directory.GetFiles(arg).Where(f => Extensions.Contains(Path.GetExtension(f).ToLowerInvariant())).OrderBy(f => f));
                }
                else
                {
                    this.files.Add(arg);
                }
            }
            // The handle does not exist yet, so this page's animators wait for MainForm_Shown.
            this.ShowPage(0);
        }

        /// <summary>
        /// Called by ImageAnimator's shared loop from a background task, once for every batch of
        /// changed frames; paints the cells that their informAction invalidated.
        /// </summary>
        public void pictureBox_refresh()
        {
            // BeginInvoke needs a handle and returns at once, so the background caller never waits
            // on the UI thread; Update paints only what Inform invalidated.
            if (this.IsHandleCreated) this.BeginInvoke(new Action(() => this.surface.Update()));
        }

        /// <summary>
        /// Rebuilds the page from file first with the current grid. Example: a 2 by 2 grid with
        /// first 4 fills cells 0 to 3 from files 4 to 7; with only 6 files, cells 2 and 3 stay
        /// empty.
        /// </summary>
        private void ShowPage(int first)
        {
            // The old page's images and frames are disposed before the arrays are replaced.
            this.ClosePage();
            this.index = first;
            this.images = new Image[this.columns * this.rows];
            this.animators = new ImageAnimator[this.images.Length];
            for (int k = 0; k < this.images.Length && first + k < this.files.Count; k++)
            {
                string file = this.files[first + k];
                try
                {
                    // A video gets only an animator; its images slot stays null, and continue
                    // skips Image.FromFile.
                    if (VideoExtensions.Contains(Path.GetExtension(file).ToLowerInvariant()))
                    {
                        this.animators[k] = this.OpenVideo(file);
                        continue;
                    }
                    this.images[k] = Image.FromFile(file);
                    // The framework's test for an image with several frames; this program's own
                    // ImageAnimator, handed the image, then plays it.
                    if (System.Drawing.ImageAnimator.CanAnimate(this.images[k]))
                    {
                        this.animators[k] = new ImageAnimator(this.images[k], this.Inform, this);
                    }
                }
                catch (Exception ex)
                {
                    // A file that cannot be opened leaves its cell empty, and the rest of the page
                    // still shows.
                    Console.WriteLine("Open Error: " + file + ": " + ex.Message);
                }
            }
            // Animators start only once the window has a handle to invoke on.
            if (this.IsHandleCreated) this.StartAnimators();
            // Repaints every cell, including ones now empty.
            this.surface.Invalidate();
        }

        /// <summary>
        /// Frees everything the current page opened; the arrays keep their disposed entries until
        /// ShowPage replaces them.
        /// </summary>
        private void ClosePage()
        {
            foreach (ImageAnimator animator in this.animators.Where(a => a != null))
            {
                animator.Dispose();
                // A video's frames belong to its animator alone.
                foreach (Image frame in animator.images ?? new Image[0]) frame.Dispose();
            }
            // Animated pictures also sit in images, so a GIF's image is disposed here after its
            // animator.
            foreach (Image image in this.images.Where(i => i != null)) image.Dispose();
        }

        private void StartAnimators()
        {
            // Runs from MainForm_Shown for the first page and from ShowPage for later ones.
            foreach (ImageAnimator animator in this.animators.Where(a => a != null)) animator.StartAnimation();
        }

        private void Inform(ImageAnimator animator)
        {
            // Finds the animator's cell by reference. An animator no longer on the page gives -1,
            // whose rectangle lies left of or above the surface, so nothing visible is
            // invalidated.
            this.surface.Invalidate(this.CellBounds(Array.IndexOf(this.animators, animator)));
        }

        /// <summary>
        /// Cells run row by row and are sized by integer division, so leftover pixels at the right
        /// and bottom stay unused. Example: 800 by 600 with 3 columns and 2 rows gives 266 by 300
        /// cells, and cell 4 (column 1, row 1) starts at 266, 300.
        /// </summary>
        private Rectangle CellBounds(int k)
        {
            Size cell = new Size(this.surface.ClientSize.Width / this.columns, this.surface.ClientSize.Height / this.rows);
            return new Rectangle(new Point(k % this.columns * cell.Width, k / this.columns * cell.Height), cell);
        }

        /// <summary>
        /// Decodes a video through Media Foundation into frames and their delays in ms.
        /// </summary>
        private ImageAnimator OpenVideo(string file)
        {
            if (!mfStarted) Check(MFExtern.MFStartup(MF_VERSION, MFStartup.Full));
            mfStarted = true;
            // The file stays open only while decoding; every frame is copied into its own bitmap
            // before returning, so the frames no longer need the file.
            using (FileStream stream = File.OpenRead(file))
            {
                IMFByteStream byteStream;
                IMFAttributes attributes;
                IMFSourceReader reader;
                IMFMediaType type;
                long size;
                // Media Foundation reads through an IStream, so the .NET stream is wrapped; the
                // tests show the wrapper refusing streams that cannot seek.
                Check(MFExtern.MFCreateMFByteStreamOnStream(new MfIStreamFromDotNetStream(stream), out byteStream));
                Check(MFExtern.MFCreateAttributes(out attributes, 1));
                // Lets the source reader convert decoded frames to the RGB32 type requested below
                // instead of refusing formats it would have to convert.
                Check(attributes.SetUINT32(MFAttributesClsid.MF_SOURCE_READER_ENABLE_VIDEO_PROCESSING, 1));
                Check(MFExtern.MFCreateSourceReaderFromByteStream(byteStream, attributes, out reader));
                Check(MFExtern.MFCreateMediaType(out type));
                Check(type.SetGUID(MFAttributesClsid.MF_MT_MAJOR_TYPE, MFMediaType.Video));
                Check(type.SetGUID(MFAttributesClsid.MF_MT_SUBTYPE, MFMediaType.RGB32));
                Check(reader.SetCurrentMediaType(MF_SOURCE_READER_FIRST_VIDEO_STREAM, null, type));
                // The frame size comes from the type the reader actually accepted, not from the
                // one built above.
                Check(reader.GetCurrentMediaType(MF_SOURCE_READER_FIRST_VIDEO_STREAM, out type));
                Check(type.GetUINT64(MFAttributesClsid.MF_MT_FRAME_SIZE, out size));
                // MF_MT_FRAME_SIZE packs the width into the upper 32 bits and the height into the
                // lower; 640 by 480 arrives as (640 << 32) | 480.
                int width = (int)(size >> 32), height = (int)size;

                List<Image> frames = new List<Image>();
                List<long> times = new List<long>();
                while (true)
                {
                    int streamIndex, length;
                    MF_SOURCE_READER_FLAG flags;
                    long time;
                    IMFSample sample;
                    IMFMediaBuffer buffer;
                    IntPtr data;
                    Check(reader.ReadSample(MF_SOURCE_READER_FIRST_VIDEO_STREAM, MF_SOURCE_READER_CONTROL_FLAG.None, out streamIndex, out flags, out time, out sample));
                    // End of stream ends the loop whether or not a sample came with it.
                    if ((flags & MF_SOURCE_READER_FLAG.EndOfStream) != 0) break;
                    // A read can succeed without a sample; it is skipped and reading goes on.
                    if (sample == null) continue;
                    Check(sample.ConvertToContiguousBuffer(out buffer));
                    Check(buffer.Lock(out data, out length, out length));
                    // Wraps the locked buffer as RGB32 rows of width times 4 bytes with no
                    // padding; this bitmap only points at that memory, so the copy is taken before
                    // Unlock releases it.
                    using (Bitmap frame = new Bitmap(width, height, width * 4, PixelFormat.Format32bppRgb, data))
                    {
                        frames.Add(new Bitmap(frame));
                    }
                    Check(buffer.Unlock());
                    // Frames and times stay in step, since both are added only for samples that
                    // reach this point.
                    times.Add(time);
                }
                // Sample times are in 100 ns units; the last frame repeats the delay before it.
                int[] delays = new int[frames.Count];
                // Example: times 0, 2000000 and 4000000 give delays of 200 and 200, and the last
                // frame repeats 200. A single frame keeps a delay of 0; no frames give empty
                // arrays.
                for (int i = 0; i + 1 < frames.Count; i++) delays[i] = (int)((times[i + 1] - times[i]) / 10000);
                if (frames.Count > 1) delays[frames.Count - 1] = delays[frames.Count - 2];
                // The animator owns these frames; ClosePage disposes them through its images.
                return new ImageAnimator(frames.ToArray(), delays, this.Inform, this);
            }
        }

        /// <summary>
        /// HRESULT failures have the sign bit set, so any negative value throws; in ShowPage that
        /// exception is caught and logged with the file name.
        /// </summary>
        private static void Check(HResult hr)
        {
            if (hr < 0) throw new Exception("Media Foundation error " + hr);
        }

        protected override void WndProc(ref Message m)
        {
            // The base handler answers first, so the client area and left edge keep its result and
            // only the strips below are replaced; X and Y are read as signed 16-bit values so
            // positions on monitors left of or above the primary one stay negative.
            base.WndProc(ref m);
            if (m.Msg == WM_NCHITTEST)
            {
                // With no border, the right, top and bottom strips (that GrablePanel hands on) resize
                // the window; LParam carries screen coordinates as in GrablePanel.
                Point pos = this.PointToClient(new Point((short)m.LParam.ToInt64(), (short)(m.LParam.ToInt64() >> 16)));
                // Example: in an 800-wide client, X of 793 or more counts as right; Y below 8 is
                // tested first and wins, so the top-right corner gets HTTOPRIGHT.
                bool right = pos.X > this.ClientSize.Width - HIT_MARGIN;
                if (pos.Y < HIT_MARGIN) m.Result = (IntPtr)(right ? HTTOPRIGHT : HTTOP);
                else if (pos.Y > this.ClientSize.Height - HIT_MARGIN) m.Result = (IntPtr)(right ? HTBOTTOMRIGHT : HTBOTTOM);
                else if (right) m.Result = (IntPtr)HTRIGHT;
            }
        }

        private void MainForm_Shown(object sender, EventArgs e)
        {
            // The handle now exists, so the first page's animators, held back in the constructor,
            // can start.
            this.StartAnimators();
        }

        private void MainForm_KeyDown(object sender, KeyEventArgs e)
        {
            // Cells per page, the step for paging.
            int count = this.columns * this.rows;
            switch (e.KeyCode)
            {
                case Keys.PageDown:
                    // Pages forward only if a file lies past this page; with 10 files on a 2 by 2
                    // grid, index 8 stays put.
                    if (this.index + count < this.files.Count) this.ShowPage(this.index + count);
                    break;
                case Keys.PageUp:
                    // Clamped at 0: after a grid change the index need not be a multiple of the
                    // page size, so index 3 with 4 cells goes back to 0.
                    if (this.index > 0) this.ShowPage(Math.Max(0, this.index - count));
                    break;
                case Keys.Space:
                    // Each animator is toggled on its own, so on a page with some running and some
                    // stopped, both groups swap.
                    foreach (ImageAnimator animator in this.animators.Where(a => a != null))
                    {
                        if (animator.isRunning()) animator.StopAnimation();
                        else animator.StartAnimation();
                    }
                    break;
                case Keys.Right:
                case Keys.Left:
                    // Only stopped animators step; the tests show stepping wraps around the frames
                    // in both directions.
                    foreach (ImageAnimator animator in this.animators.Where(a => a != null && !a.isRunning()))
                    {
                        animator.SetCurrentFrame(animator.GetCurrentFrame() + (e.KeyCode == Keys.Right ? 1 : -1));
                    }
                    // The whole surface is repainted, since any number of cells may have changed.
                    this.surface.Invalidate();
                    break;
            }
        }

        private void surface_Paint(object sender, PaintEventArgs e)
        {
            for (int k = 0; k < this.images.Length; k++)
            {
                // An animator's current frame takes precedence over the still image.
                Image image = this.animators[k] != null ? this.animators[k].GetCurrentImage() : this.images[k];
                if (image == null) continue;
                // As large as fits in the cell, keeping the image's shape, centred.
                Rectangle cell = this.CellBounds(k);
                // Example: a 400 by 300 image in a 200 by 300 cell gives scale 0.5, drawn 200 by
                // 150 at offset 0, 75 within the cell. Small images are enlarged too, since the
                // scale may exceed 1.
                float scale = Math.Min((float)cell.Width / image.Width, (float)cell.Height / image.Height);
                Size size = new Size((int)(image.Width * scale), (int)(image.Height * scale));
                e.Graphics.DrawImage(image, new Rectangle(cell.X + (cell.Width - size.Width) / 2, cell.Y + (cell.Height - size.Height) / 2, size.Width, size.Height));
            }
        }

        private void surface_Resize(object sender, EventArgs e)
        {
            // Every cell's size depends on the surface size, so all of it is repainted.
            this.surface.Invalidate();
        }

        private void surface_MouseDown(object sender, MouseEventArgs e)
        {
            // Recorded for MouseMove; other buttons leave the last grab point.
            if (e.Button == MouseButtons.Left) this.grab = e.Location;
        }

        private void surface_MouseMove(object sender, MouseEventArgs e)
        {
            // The point grabbed stays under the mouse, so the window moves by the mouse's movement.
            if (e.Button == MouseButtons.Left) this.Location += new Size(e.X - this.grab.X, e.Y - this.grab.Y);
        }

        /// <summary>
        /// Being async void, the handler returns while the popup is open; the grid changes only
        /// when the popup closes with OK.
        /// </summary>
        private async void surface_MouseClick(object sender, MouseEventArgs e)
        {
            if (e.Button != MouseButtons.Right) return;
            NupForm nup = new NupForm();
            // The popup opens at the clicked point, converted to screen coordinates.
            nup.Location = this.surface.PointToScreen(e.Location);
            if (await nup.ShowPopupAsync(this, this.columns, this.rows) == DialogResult.OK)
            {
                this.columns = nup.w;
                this.rows = nup.h;
                // The page is rebuilt from the same first file with the new number of cells.
                this.ShowPage(this.index);
            }
        }

        protected override void Dispose(bool disposing)
        {
            // Frees the open page's images and frames along with the form.
            if (disposing) this.ClosePage();
            base.Dispose(disposing);
        }

        #region Windows フォーム デザイナーで生成されたコード

        /// <summary>
        /// Designer layout: the surface fills the borderless form, which is why WndProc supplies
        /// resize edges and the mouse handlers move the window.
        /// </summary>
        private void InitializeComponent()
        {
            this.surface = new MaViewer.GrablePanel();
            this.SuspendLayout();
            // 
            // surface
            // 
            this.surface.Dock = System.Windows.Forms.DockStyle.Fill;
            this.surface.Name = "surface";
            this.surface.Paint += new System.Windows.Forms.PaintEventHandler(this.surface_Paint);
            this.surface.Resize += new System.EventHandler(this.surface_Resize);
            this.surface.MouseDown += new System.Windows.Forms.MouseEventHandler(this.surface_MouseDown);
            this.surface.MouseMove += new System.Windows.Forms.MouseEventHandler(this.surface_MouseMove);
            this.surface.MouseClick += new System.Windows.Forms.MouseEventHandler(this.surface_MouseClick);
            // 
            // MainForm
            // 
            this.AutoScaleDimensions = new System.Drawing.SizeF(6F, 12F);
            this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
            this.BackColor = System.Drawing.Color.Black;
            this.ClientSize = new System.Drawing.Size(800, 600);
            this.Controls.Add(this.surface);
            this.FormBorderStyle = System.Windows.Forms.FormBorderStyle.None;
            this.Name = "MainForm";
            this.Text = "MaViewer";
            this.Shown += new System.EventHandler(this.MainForm_Shown);
            this.KeyDown += new System.Windows.Forms.KeyEventHandler(this.MainForm_KeyDown);
            this.ResumeLayout(false);

        }

        #endregion
    }
}
