/*
 * Starts the viewer: the command-line arguments go to one MainForm, whose message loop runs until
 * it closes.
 */
namespace MaViewer
{
    internal static class Program
    {
        [System.STAThread]
        private static void Main(string[] args)
        {
            System.Windows.Forms.Application.EnableVisualStyles();
            System.Windows.Forms.Application.Run(new MainForm(args));
        }
    }
}
