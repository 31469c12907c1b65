using System;
using System.Drawing;
using System.Runtime.InteropServices;
using System.Text;

namespace LeagueTable
{
    /// <summary>
    /// Facts about the device the app runs on: its platform name, its screen's DPI for scaling
    /// design-time pixels, and its input mode. Also reached as AppInfo.DeviceInfo.
    /// </summary>
    public static class DeviceInfo
    {
        /// <summary>
        /// Input modes of the shell's IME, in the values SHSetImeMode takes.
        /// </summary>
        public enum InputMode
        {
            Spell = 0,
            T9 = 1,
            Numbers = 2
        }

        private const uint SPI_GETPLATFORMTYPE = 257;

        [DllImport("coredll.dll")]
        private static extern bool SystemParametersInfo(uint uiAction, uint uiParam, StringBuilder pvParam, uint fWinIni);

        [DllImport("coredll.dll")]
        private static extern IntPtr GetFocus();

        [DllImport("aygshell.dll")]
        private static extern int SHSetImeMode(IntPtr hwnd, int nMode);

        private static string platform;
        private static float dpi;

        /// <summary>
        /// "PocketPC" or "SmartPhone", as the system reports it; read once.
        /// </summary>
        public static string Platform
        {
            get
            {
                if (platform == null)
                {
                    StringBuilder sb = new StringBuilder(64);
                    platform = SystemParametersInfo(SPI_GETPLATFORMTYPE, (uint)sb.Capacity, sb, 0) ? sb.ToString() : "";
                }
                return platform;
            }
        }

        /// <summary>
        /// The screen's horizontal DPI, read once. Layouts are designed at 96 DPI.
        /// </summary>
        private static float Dpi
        {
            get
            {
                if (dpi == 0)
                {
                    using (Graphics g = Graphics.FromHwnd(IntPtr.Zero))
                    {
                        dpi = g.DpiX;
                    }
                }
                return dpi;
            }
        }

        /// <summary>
        /// Converts design-time pixels to device pixels, e.g. 42 gives 84 on a 192 DPI screen.
        /// </summary>
        public static int Scale(int value)
        {
            return (int)Math.Round(value * Dpi / 96f);
        }

        public static int ScaleDPI(int value)
        {
            return Scale(value);
        }

        public static Point ScaleDPI(Point value)
        {
            return new Point(Scale(value.X), Scale(value.Y));
        }

        public static Rectangle ScaleDPI(Rectangle value)
        {
            return new Rectangle(Scale(value.X), Scale(value.Y), Scale(value.Width), Scale(value.Height));
        }

        /// <summary>
        /// One line, cut off at the rectangle's edges.
        /// </summary>
        public static void DrawString(Graphics g, string text, Font font, Brush brush, Rectangle rect)
        {
            using (StringFormat format = new StringFormat(StringFormatFlags.NoWrap))
            {
                g.DrawString(text, font, brush, rect, format);
            }
        }

        /// <summary>
        /// One line inside the rectangle; text that does not fit ends in an ellipsis.
        /// </summary>
        public static void DrawText(Graphics g, string text, Font font, Brush brush, Rectangle rect)
        {
            using (StringFormat format = new StringFormat(StringFormatFlags.NoWrap))
            {
                format.Trimming = StringTrimming.EllipsisCharacter;
                g.DrawString(text, font, brush, rect, format);
            }
        }

        /// <summary>
        /// Wrapped text with a one-pixel white outline around the brush's fill, so it reads on any
        /// background.
        /// </summary>
        public static void fillAndOutlineText(Graphics g, string text, Font font, Brush brush, Rectangle rect)
        {
            for (int dx = -1; dx <= 1; dx++)
            {
                for (int dy = -1; dy <= 1; dy++)
                {
                    if (dx != 0 || dy != 0)
                    {
                        Rectangle r = rect;
                        r.Offset(dx, dy);
                        g.DrawString(text, font, Brushes.White, r);
                    }
                }
            }
            g.DrawString(text, font, brush, rect);
        }

        /// <summary>
        /// Switches the focused control's input mode through the shell.
        /// </summary>
        public static void SetInputMode(InputMode mode)
        {
            SHSetImeMode(GetFocus(), (int)mode);
        }
    }
}
