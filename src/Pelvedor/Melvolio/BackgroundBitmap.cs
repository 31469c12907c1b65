using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Reflection;
using System.Windows.Forms;
using LeagueTable;

namespace Pelvedor.Melvolio
{
    /// <summary>
    /// The app's shared background colour and images. Images are embedded in the assembly under
    /// "Pelvedor.Melvolio.Images.", loaded on first use and then kept in a cache by name, so
    /// callers must not dispose them. A name with no embedded image gives null.
    /// </summary>
    public static class BackgroundBitmap
    {
        #region members

        private const string resourcePrefix = "Pelvedor.Melvolio.Images.";

        // Colour at (0,0) of the generated bubble; callers treat the top-left pixel as
        // transparent.
        private static readonly Color keyColor = Color.Magenta;

        private static readonly Color colorBackground = Color.FromArgb(255, 250, 240);

        private static readonly Brush brushBackground = new SolidBrush(colorBackground);

        private static readonly Dictionary<string, Bitmap> bitmaps = new Dictionary<string, Bitmap>();

        #endregion


        #region Background

        /// <summary>
        /// The one background colour behind every form and owner-drawn control.
        /// </summary>
        public static Color ColorBackground
        {
            get { return colorBackground; }
        }

        /// <summary>
        /// Fills the client area of c with ColorBackground. Forms and controls call this from
        /// OnPaintBackground, so they all match.
        /// </summary>
        public static void DrawHooBackground(Graphics g, Control c)
        {
            g.FillRectangle(brushBackground, c.ClientRectangle);
        }

        /// <summary>
        /// There is no splash art, so this always returns null and the caller clears to
        /// ColorBackground.
        /// </summary>
        public static Bitmap HooSplashBackground(int width, int height, Form owner)
        {
            return null;
        }

        #endregion


        #region Images

        /// <summary>
        /// Chat bubble image, "right" for incoming and "left" for outgoing messages. For example,
        /// "right" loads bubble_right.gif.
        /// </summary>
        public static Bitmap GetBitmap(string name)
        {
            return GetBitmap2(String.Format("bubble_{0}.gif", name));
        }

        /// <summary>
        /// An embedded image by its file name, e.g. "message.gif", or null when there is none.
        /// A missing name is remembered too, so the lookup is only tried once.
        /// </summary>
        public static Bitmap GetBitmap2(string name)
        {
            Bitmap bitmap;
            if (!bitmaps.TryGetValue(name, out bitmap))
            {
                using (Stream s = Assembly.GetExecutingAssembly().GetManifestResourceStream(resourcePrefix + name))
                {
                    if (s != null)
                    {
                        // The image is copied into a 32-bit bitmap, so it no longer needs the
                        // stream, and colour keys work on it: under Mono a keyed pixel of a
                        // palette GIF is drawn white instead of transparent.
                        using (Bitmap loaded = new Bitmap(s))
                        {
                            bitmap = new Bitmap(loaded);
                        }
                    }
                }
                bitmaps[name] = bitmap;
            }
            return bitmap;
        }

        /// <summary>
        /// A plain grey photo placeholder of the given size, one per size.
        /// </summary>
        public static Bitmap GetGreyHoo(Size size)
        {
            return GetPlain(String.Format("greyhoo {0}x{1}", size.Width, size.Height), size.Width, size.Height, Color.LightGray, false);
        }

        /// <summary>
        /// The header's speech bubble behind the text: a plain white rectangle whose top-left
        /// pixel is the key colour. Null when the size leaves no room for it.
        /// </summary>
        public static Bitmap GetBubble(int width, int height)
        {
            if (width <= 0 || height <= 0)
            {
                return null;
            }
            return GetPlain(String.Format("bubble {0}x{1}", width, height), width, height, Color.White, true);
        }

        /// <summary>
        /// Makes, or finds in the cache, a bitmap filled with one colour, optionally with the key
        /// colour at (0,0).
        /// </summary>
        private static Bitmap GetPlain(string key, int width, int height, Color color, bool keyed)
        {
            Bitmap bitmap;
            if (!bitmaps.TryGetValue(key, out bitmap))
            {
                bitmap = new Bitmap(width, height);
                using (Graphics g = Graphics.FromImage(bitmap))
                {
                    g.Clear(color);
                }
                if (keyed)
                {
                    bitmap.SetPixel(0, 0, keyColor);
                }
                bitmaps[key] = bitmap;
            }
            return bitmap;
        }

        #endregion


        #region Drawing

        /// <summary>
        /// Draws the named image at its own size with its top-left corner at x,y; c is the control
        /// being painted. Returns the drawn width, or 0 when there is no such image.
        /// </summary>
        public static int Draw(Graphics g, Control c, string name, int x, int y)
        {
            Bitmap bitmap = GetBitmap2(name);
            if (bitmap == null)
            {
                return 0;
            }
            g.DrawImage(bitmap, x, y, bitmap.Width, bitmap.Height);
            return bitmap.Width;
        }

        /// <summary>
        /// Draws the named image at half its size, scaled for the screen. Nothing is drawn when
        /// there is no such image.
        /// </summary>
        public static void DrawScale(Graphics g, CustomListBox listBox, string name, int x, int y)
        {
            Bitmap bitmap = GetBitmap2(name);
            if (bitmap != null)
            {
                DrawScale(g, listBox, bitmap, x, y);
            }
        }

        /// <summary>
        /// Draws bmp at half its size, scaled for the screen. A 12x12 image covers
        /// Scale(6) x Scale(6) pixels from x,y.
        /// </summary>
        public static void DrawScale(Graphics g, CustomListBox listBox, Bitmap bmp, int x, int y)
        {
            Rectangle rect = new Rectangle(x, y, DeviceInfo.Scale(bmp.Width / 2), DeviceInfo.Scale(bmp.Height / 2));
            g.DrawImage(bmp, rect, 0, 0, bmp.Width, bmp.Height, GraphicsUnit.Pixel);
        }

        #endregion
    }
}
