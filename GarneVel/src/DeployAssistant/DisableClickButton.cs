/*
 * Provides a button that can ignore left-mouse clicks while staying enabled, and that paints an X
 * glyph centred on top of its normal drawing, plus a static holder for a WPF Dispatcher. WndProc
 * filters the mouse messages, and OnPaint sizes the glyph from the control's shorter side.
 */
using System;
using System.Drawing;
using System.Windows.Forms;

namespace DeployAssistant
{
    public class DisableClickButton : Button
    {
        public bool AllowClick { get; set; } = true;

        protected override void WndProc(ref Message m)
        {
            if (!AllowClick)
            {
                // When AllowClick is false, left down, up and double-click never reach the base
                // procedure, so Click does not fire, yet Enabled is left unchanged.
                if (m.Msg == 0x0201 || m.Msg == 0x0202 || m.Msg == 0x0203) // WM_LBUTTONDOWN, UP, DBLCLK
                    return;
            }
            base.WndProc(ref m);
        }

        private float GetDpiScaleY(float height)
        {
            float dpiScaleY = 1.0f;
            using (Graphics g = this.CreateGraphics())
            {
                dpiScaleY = g.DpiY / 96f;
            }

            // The scaled value is truncated to a whole number: 1.2 gives 1 at 96 DPI, 1 at 144 DPI
            // (1.8) and 2 at 192 DPI (2.4).
            height = (int)(dpiScaleY * height);

            return height;
        }

        protected override void OnPaint(PaintEventArgs e)
        {
            base.OnPaint(e);

            // 描画品質を指定
            e.Graphics.SmoothingMode = System.Drawing.Drawing2D.SmoothingMode.AntiAlias;
            e.Graphics.PixelOffsetMode = System.Drawing.Drawing2D.PixelOffsetMode.HighQuality;

            // Example: a 37×24 button gives d = 6, cx = 15 and cy = 9, so the two strokes cross
            // inside the square from (15,9) to (21,15).
            int d = (int)(Math.Min(Width, Height) * 0.25); // 斜線の長さ
            int cx = (Width - d) / 2;
            int cy = (Height - d) / 2;

            using (Pen pen = new Pen(ForeColor, GetDpiScaleY(1.2f))) // 太さ1px
            {
                pen.StartCap = System.Drawing.Drawing2D.LineCap.Round;
                pen.EndCap = System.Drawing.Drawing2D.LineCap.Round;
                e.Graphics.DrawLine(pen, cx, cy, cx + d, cy + d);
                e.Graphics.DrawLine(pen, cx + d, cy, cx, cy + d);
            }
        }
    }

    public class DispatcherHelperEx
    {
        public static System.Windows.Threading.Dispatcher MainWindowDispatcher { get; set; }

        public static void InvokeOnMainWindow(Action doAction, string callerName = null)
        {
            try
            {
                if (MainWindowDispatcher == null)
                    return;
            }
            catch (Exception)
            {
            }
        }
    }


}
