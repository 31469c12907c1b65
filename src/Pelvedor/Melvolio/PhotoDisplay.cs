using System;
using System.Drawing;
using System.Drawing.Imaging;
using System.Windows.Forms;
using Microsoft.WindowsMobile.Forms;

namespace Pelvedor.Melvolio
{
    /// <summary>
    /// Shows a photo on the hoo background. Unless ReadOnly, a tap or Return lets the user pick a
    /// picture file, which becomes the photo and raises PhotoChanged. Assigning Photo does not
    /// raise it.
    /// </summary>
    public class PhotoDisplay : Control
    {
        /// <summary>
        /// A picked picture is scaled down to fit this square, since a profile photo travels over
        /// the network.
        /// </summary>
        private const int maxPhotoSize = 160;

        private Bitmap photo;
        private Color photoMaskColor = Color.Empty;
        private Bitmap highlightImage;
        private string pictureName;
        private bool showHighlight;
        private bool readOnly;
        private bool stretch;
        private Pen focusPen;

        public event EventHandler PhotoChanged;

        public PhotoDisplay()
        {
            this.TabStop = true;
            // The photo is centred, so any resize redraws the whole control.
            SetStyle(ControlStyles.ResizeRedraw, true);
        }

        #region Properties

        public Bitmap Photo
        {
            get { return photo; }
            set
            {
                photo = value;
                Invalidate();
            }
        }

        /// <summary>
        /// Pixels of this colour are drawn transparent. Color.Empty draws every pixel.
        /// </summary>
        public Color PhotoMaskColor
        {
            set
            {
                photoMaskColor = value;
                Invalidate();
            }
        }

        /// <summary>
        /// Drawn over the control, in place of the focus border, when the highlight shows.
        /// </summary>
        public Bitmap HighlightImage
        {
            set
            {
                highlightImage = value;
                Invalidate();
            }
        }

        /// <summary>
        /// The file the photo came from; a pick sets it to the chosen file.
        /// </summary>
        public string PictureName
        {
            set { pictureName = value; }
        }

        /// <summary>
        /// Shows the highlight while the control has focus.
        /// </summary>
        public bool ShowHighlight
        {
            set
            {
                showHighlight = value;
                Invalidate();
            }
        }

        public bool ReadOnly
        {
            set { readOnly = value; }
        }

        /// <summary>
        /// True scales the photo to fill the control, keeping its aspect ratio; false draws it at
        /// its own size. Either way it is centred.
        /// </summary>
        public bool Stretch
        {
            set
            {
                stretch = value;
                Invalidate();
            }
        }

        #endregion

        #region Painting

        protected override void OnPaintBackground(PaintEventArgs e)
        {
            BackgroundBitmap.DrawHooBackground(e.Graphics, this);
        }

        protected override void OnPaint(PaintEventArgs e)
        {
            if (photo != null)
            {
                Size size = photo.Size;
                if (stretch)
                {
                    // The smaller ratio fits both sides, e.g. 160x120 in 66x88 gives 66x49.
                    float ratio = Math.Min((float)ClientSize.Width / size.Width, (float)ClientSize.Height / size.Height);
                    size = new Size((int)(size.Width * ratio), (int)(size.Height * ratio));
                }
                Rectangle destRect = new Rectangle((ClientSize.Width - size.Width) / 2, (ClientSize.Height - size.Height) / 2,
                    size.Width, size.Height);

                using (ImageAttributes attrib = new ImageAttributes())
                {
                    if (photoMaskColor != Color.Empty)
                    {
                        attrib.SetColorKey(photoMaskColor, photoMaskColor);
                    }
                    e.Graphics.DrawImage(photo, destRect, 0, 0, photo.Width, photo.Height, GraphicsUnit.Pixel, attrib);
                }
            }

            if (showHighlight && Focused)
            {
                if (highlightImage != null)
                {
                    e.Graphics.DrawImage(highlightImage, ClientRectangle);
                }
                else
                {
                    // Shrunk by one so the right and bottom edges stay inside the control.
                    Rectangle focusRectangle = ClientRectangle;
                    focusRectangle.Width -= 1;
                    focusRectangle.Height -= 1;

                    if (focusPen == null)
                    {
                        focusPen = new Pen(Color.Orange);
                    }
                    e.Graphics.DrawRectangle(focusPen, focusRectangle);
                }
            }
        }

        protected override void OnGotFocus(EventArgs e)
        {
            base.OnGotFocus(e);
            Invalidate();
        }

        protected override void OnLostFocus(EventArgs e)
        {
            base.OnLostFocus(e);
            Invalidate();
        }

        #endregion

        #region Picking a picture

        protected override void OnMouseDown(MouseEventArgs e)
        {
            base.OnMouseDown(e);
            Focus();
            if (!readOnly)
            {
                PickPicture();
            }
        }

        protected override void OnKeyDown(KeyEventArgs e)
        {
            if (e.KeyCode == Keys.Return && !readOnly)
            {
                PickPicture();
                e.Handled = true;
            }
            base.OnKeyDown(e);
        }

        /// <summary>
        /// Cancelling the dialog, or a file that is not a picture, leaves the photo as it was.
        /// </summary>
        private void PickPicture()
        {
            SelectPictureDialog dialog = new SelectPictureDialog();
            dialog.Filter = "Pictures|*.jpg;*.jpeg;*.gif;*.png;*.bmp";
            dialog.Title = "Select Photo";
            if (dialog.ShowDialog() != DialogResult.OK)
            {
                return;
            }

            Bitmap picked;
            try
            {
                picked = ScaleToFit(dialog.FileName);
            }
            catch (Exception ex)
            {
                Trace.Write("Photo load failed '{0}': {1}", dialog.FileName, ex.Message);
                return;
            }

            pictureName = dialog.FileName;
            Photo = picked;
            if (PhotoChanged != null)
            {
                PhotoChanged(this, EventArgs.Empty);
            }
        }

        /// <summary>
        /// Loads a picture file into a new bitmap no larger than maxPhotoSize on either side,
        /// keeping the aspect ratio; a smaller picture keeps its size. For example, 640x480 gives
        /// 160x120. The file is not held open afterwards.
        /// </summary>
        private static Bitmap ScaleToFit(string fileName)
        {
            using (Bitmap loaded = new Bitmap(fileName))
            {
                float ratio = Math.Min(1f, Math.Min((float)maxPhotoSize / loaded.Width, (float)maxPhotoSize / loaded.Height));
                int width = Math.Max(1, (int)(loaded.Width * ratio));
                int height = Math.Max(1, (int)(loaded.Height * ratio));

                Bitmap scaled = new Bitmap(width, height);
                using (Graphics g = Graphics.FromImage(scaled))
                {
                    g.DrawImage(loaded, new Rectangle(0, 0, width, height), 0, 0, loaded.Width, loaded.Height, GraphicsUnit.Pixel);
                }
                return scaled;
            }
        }

        #endregion
    }
}
