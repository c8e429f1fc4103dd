/*
 * Asks the Desktop Window Manager to draw a window's native frame in dark mode, with a given
 * caption color, white caption text and optional rounded corners. Apply sets each attribute
 * through DwmSetWindowAttribute, and ToColorRef converts colors into the integer form those calls
 * take.
 */
using System;
using System.Drawing;
using System.Runtime.InteropServices;

namespace ValvoTix
{
    internal static class DarkTitleBar
    {
        private const int DWMWA_USE_IMMERSIVE_DARK_MODE = 20;
        private const int DWMWA_USE_IMMERSIVE_DARK_MODE_PRE_20H1 = 19;
        private const int DWMWA_WINDOW_CORNER_PREFERENCE = 33;
        private const int DWMWA_CAPTION_COLOR = 35;
        private const int DWMWA_TEXT_COLOR = 36;
        private const int DWMWCP_ROUND = 2;

        [DllImport("dwmapi.dll")]
        private static extern int DwmSetWindowAttribute(IntPtr hwnd, int attribute, ref int pvAttribute, int cbAttribute);

        internal static void Apply(IntPtr hwnd, Color caption, bool roundCorners)
        {
            try
            {
                int value = 1;
                // A nonzero HRESULT for attribute 20 triggers a retry with attribute 19. The
                // results of the other calls are not checked, and the catch swallows any
                // exception, such as the DLL failing to load.
                if (DwmSetWindowAttribute(hwnd, DWMWA_USE_IMMERSIVE_DARK_MODE, ref value, sizeof(int)) != 0)
                {
                    DwmSetWindowAttribute(hwnd, DWMWA_USE_IMMERSIVE_DARK_MODE_PRE_20H1, ref value, sizeof(int));
                }

                int c = ToColorRef(caption);
                DwmSetWindowAttribute(hwnd, DWMWA_CAPTION_COLOR, ref c, sizeof(int));
                int white = ToColorRef(Color.White);
                DwmSetWindowAttribute(hwnd, DWMWA_TEXT_COLOR, ref white, sizeof(int));

                if (roundCorners)
                {
                    int pref = DWMWCP_ROUND;
                    DwmSetWindowAttribute(hwnd, DWMWA_WINDOW_CORNER_PREFERENCE, ref pref, sizeof(int));
                }
            }
            catch
            {
            }
        }

        private static int ToColorRef(Color color)
        {
            // COLORREF order is 0x00BBGGRR, so blue goes to the high byte; Color.FromArgb(30, 30,
            // 30) becomes 0x1E1E1E.
            return color.R | (color.G << 8) | (color.B << 16);
        }
    }
}
