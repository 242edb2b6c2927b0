using MaViewer;
using System;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Reflection;
using System.Threading;
using System.Windows.Forms;

internal static class Ui
{
    /// <summary>
    /// Opens and shows the main window as Program does, with awaits coming back to this thread.
    /// </summary>
    public static MainForm Open(params string[] args)
    {
        SynchronizationContext.SetSynchronizationContext(new WindowsFormsSynchronizationContext());
        MainForm form = new MainForm(args);
        form.Show();
        Pump(() => false, 200);
        return form;
    }

    /// <summary>
    /// Pumps messages until the condition holds or the time is up, and tells whether it holds.
    /// </summary>
    public static bool Pump(Func<bool> until, int milliseconds = 5000)
    {
        Stopwatch stopwatch = Stopwatch.StartNew();
        while (!until() && stopwatch.ElapsedMilliseconds < milliseconds)
        {
            Application.DoEvents();
            Thread.Sleep(10);
        }
        return until();
    }

    /// <summary>
    /// Calls a handler such as OnKeyDown or WndProc as the message loop would; ref arguments are
    /// written back into args.
    /// </summary>
    public static object Call(object target, string method, params object[] args)
    {
        return target.GetType().GetMethod(method, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic).Invoke(target, args);
    }

    public static void Key(MainForm form, Keys key)
    {
        Call(form, "OnKeyDown", new KeyEventArgs(key));
    }

    /// <summary>
    /// The colour that the surface shows at a fraction of its width and height.
    /// </summary>
    public static int At(MainForm form, double x, double y)
    {
        using (Bitmap bitmap = new Bitmap(form.surface.Width, form.surface.Height))
        {
            form.surface.DrawToBitmap(bitmap, new Rectangle(Point.Empty, bitmap.Size));
            return bitmap.GetPixel((int)(bitmap.Width * x), (int)(bitmap.Height * y)).ToArgb();
        }
    }

    /// <summary>
    /// A new folder with one picture of each colour, named in their order.
    /// </summary>
    public static string Folder(params Color[] colors)
    {
        string folder = Path.Combine(Path.GetTempPath(), Path.GetRandomFileName());
        Directory.CreateDirectory(folder);
        for (int i = 0; i < colors.Length; i++)
        {
            using (Bitmap bitmap = new Bitmap(16, 12))
            {
                using (Graphics g = Graphics.FromImage(bitmap)) g.Clear(colors[i]);
                bitmap.Save(Path.Combine(folder, i + ".png"));
            }
        }
        return folder;
    }
}
