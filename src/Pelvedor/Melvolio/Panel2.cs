using System;
using System.Drawing;
using System.Windows.Forms;

namespace Pelvedor.Melvolio
{
    /// <summary>
    /// Scrollable panel on the hoo background. With UseOffScreen the background is drawn into an
    /// off-screen bitmap first and copied to the screen in one call.
    /// </summary>
    public class Panel2 : Panel
    {
        private bool useOffScreen;
        private Bitmap offScreen;

        public bool UseOffScreen
        {
            get { return useOffScreen; }
            set { useOffScreen = value; }
        }

        protected override void OnPaintBackground(PaintEventArgs e)
        {
            if (!useOffScreen)
            {
                BackgroundBitmap.DrawHooBackground(e.Graphics, this);
                return;
            }

            // The bitmap is kept and only replaced when the client size changes.
            if (offScreen == null || offScreen.Size != ClientSize)
            {
                if (offScreen != null)
                {
                    offScreen.Dispose();
                }
                offScreen = new Bitmap(ClientSize.Width, ClientSize.Height);
            }

            using (Graphics g = Graphics.FromImage(offScreen))
            {
                BackgroundBitmap.DrawHooBackground(g, this);
            }
            e.Graphics.DrawImage(offScreen, 0, 0);
        }

        protected override void Dispose(bool disposing)
        {
            if (disposing && offScreen != null)
            {
                offScreen.Dispose();
                offScreen = null;
            }
            base.Dispose(disposing);
        }
    }
}
