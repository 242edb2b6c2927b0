/*
 * Makes a WinForms panel answer hit tests with HTTRANSPARENT along its right edge and its top and
 * bottom bands, each 8 pixels deep, so Windows sends mouse input there to the window underneath.
 * Every other point, and every other message, gets the normal panel handling.
 */
namespace MaViewer
{
    internal class GrablePanel : System.Windows.Forms.Panel
    {
        private const int HIT_MARGIN = 8;
        private const int HTTRANSPARENT = (-1);
        private const int WM_NCHITTEST = 0x0084;

        protected override void WndProc(ref System.Windows.Forms.Message m)
        {
            if (m.Msg == WM_NCHITTEST)
            {
                // LParam carries screen coordinates, x in the low word and y in the high word, each
                // signed, as screens left of or above the primary one give negative values.
                var pos = this.PointToClient(new System.Drawing.Point((short)m.LParam.ToInt64(), (short)(m.LParam.ToInt64() >> 16)));

                // The test admits one pixel past each edge, so points on the border line itself
                // still count as inside.
                if (pos.X <= this.ClientRectangle.Right + 1 && pos.X >= this.ClientRectangle.Left - 1 &&
                    pos.Y >= this.ClientRectangle.Top - 1 && pos.Y <= this.ClientRectangle.Bottom + 1)
                {
                    // Example: with a client width of 200, Right is 200, so x from 193 to 201 is
                    // transparent.
                    if (pos.X > this.ClientRectangle.Right - HIT_MARGIN)
                    {
                        m.Result = (System.IntPtr)HTTRANSPARENT;
                        return;
                    }
                    else if (pos.Y < this.ClientRectangle.Top + HIT_MARGIN)
                    {
                        m.Result = (System.IntPtr)HTTRANSPARENT;
                        return;
                    }
                    else if (pos.Y > this.ClientRectangle.Bottom - HIT_MARGIN)
                    {
                        m.Result = (System.IntPtr)HTTRANSPARENT;
                        return;
                    }
                }
            }

            base.WndProc(ref m);
        }
    }
}
