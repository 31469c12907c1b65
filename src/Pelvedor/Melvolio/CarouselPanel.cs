using System;
using System.Collections.Generic;
using System.Drawing;
using System.Windows.Forms;

namespace Pelvedor.Melvolio
{
    /// <summary>
    /// Swipeable view over a list of items, one at a time: the item's photo with its Row1 in bold
    /// and Row2 below. "&lt;" and "&gt;" hints show when there is a previous or next item. A tap on
    /// the left third shows the previous item and on the right third the next one; a drag of more
    /// than dragDistance pixels swipes, a drag to the left showing the next item.
    /// </summary>
    public class CarouselPanel : Control
    {
        private const int dragDistance = 30;
        private const int margin = 4;

        private static readonly Font rowFont = Program.NormalBoldFont;
        private static readonly Font row2Font = Program.SmallNormalFont;
        private static readonly Font hintFont = Program.NormalBoldFont;
        private static readonly Brush hintBrush = new SolidBrush(Color.Gray);

        private List<CustomListItem> items;
        private int selectedIndex = -1;
        private int mouseDownX;

        public event EventHandler SelectedChanged;

        public CarouselPanel()
        {
            this.DoubleBuffered = true;
            SetStyle(ControlStyles.ResizeRedraw, true);
        }

        #region Selection

        /// <summary>
        /// Shows the first item, or nothing for an empty list, without raising SelectedChanged.
        /// Assign Items before SelectedItem.
        /// </summary>
        public List<CustomListItem> Items
        {
            set
            {
                items = value;
                selectedIndex = (items != null && items.Count > 0) ? 0 : -1;
                Invalidate();
            }
        }

        /// <summary>
        /// Null only when there are no items. An item that is not in Items selects the first one
        /// equal to it, or else the first item.
        /// </summary>
        public CustomListItem SelectedItem
        {
            get { return selectedIndex < 0 ? null : items[selectedIndex]; }
            set
            {
                if (selectedIndex < 0)
                {
                    return;
                }
                int index = items.FindIndex(delegate(CustomListItem item) { return ReferenceEquals(item, value); });
                if (index < 0)
                {
                    index = items.IndexOf(value);
                }
                Select(Math.Max(index, 0));
            }
        }

        /// <summary>
        /// Slides the strip left, showing the next item. Stops at the last one.
        /// </summary>
        public void MoveLeft()
        {
            if (selectedIndex >= 0 && selectedIndex < items.Count - 1)
            {
                Select(selectedIndex + 1);
            }
        }

        /// <summary>
        /// Slides the strip right, showing the previous item. Stops at the first one.
        /// </summary>
        public void MoveRight()
        {
            if (selectedIndex > 0)
            {
                Select(selectedIndex - 1);
            }
        }

        /// <summary>
        /// Repaints and raises SelectedChanged only on a real change.
        /// </summary>
        private void Select(int index)
        {
            if (index != selectedIndex)
            {
                selectedIndex = index;
                Invalidate();
                if (SelectedChanged != null)
                {
                    SelectedChanged(this, EventArgs.Empty);
                }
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
            CustomListItem item = SelectedItem;
            if (item == null)
            {
                return;
            }

            Graphics g = e.Graphics;
            int width = ClientSize.Width;

            // The text gets one bold line and two lines of Row2 at the bottom; the photo is the
            // largest square above it, between the hints.
            int hintWidth = (int)g.MeasureString(">", hintFont).Width + margin;
            int textHeight = rowFont.Height + 2 * row2Font.Height + margin;
            int side = Math.Min(width - 2 * (hintWidth + margin), ClientSize.Height - textHeight - 2 * margin);

            if (side > 0)
            {
                Rectangle photoRect = new Rectangle((width - side) / 2, margin, side, side);
                Bitmap photo = item.GetPhoto(photoRect.Size);
                if (photo != null)
                {
                    // Fits the square whatever size comes back, keeping the aspect ratio.
                    float ratio = Math.Min((float)side / photo.Width, (float)side / photo.Height);
                    Size size = new Size((int)(photo.Width * ratio), (int)(photo.Height * ratio));
                    g.DrawImage(photo, new Rectangle(photoRect.Left + (side - size.Width) / 2, photoRect.Top + (side - size.Height) / 2,
                        size.Width, size.Height), 0, 0, photo.Width, photo.Height, GraphicsUnit.Pixel);
                }
            }

            int textTop = margin + Math.Max(side, 0) + margin;
            using (StringFormat format = new StringFormat())
            using (Brush textBrush = new SolidBrush(ForeColor))
            {
                format.Alignment = StringAlignment.Center;

                g.DrawString(item.Row1, rowFont, textBrush,
                    new RectangleF(margin, textTop, width - 2 * margin, rowFont.Height), format);
                g.DrawString(item.Row2, row2Font, textBrush,
                    new RectangleF(margin, textTop + rowFont.Height, width - 2 * margin, ClientSize.Height - textTop - rowFont.Height), format);

                format.LineAlignment = StringAlignment.Center;
                RectangleF hintRect = new RectangleF(0, margin, hintWidth, Math.Max(side, rowFont.Height));
                if (selectedIndex > 0)
                {
                    g.DrawString("<", hintFont, hintBrush, hintRect, format);
                }
                if (selectedIndex < items.Count - 1)
                {
                    hintRect.X = width - hintWidth;
                    g.DrawString(">", hintFont, hintBrush, hintRect, format);
                }
            }
        }

        #endregion

        #region Mouse

        protected override void OnMouseDown(MouseEventArgs e)
        {
            base.OnMouseDown(e);
            mouseDownX = e.X;
        }

        protected override void OnMouseUp(MouseEventArgs e)
        {
            base.OnMouseUp(e);

            int dragged = e.X - mouseDownX;
            if (dragged < -dragDistance)
            {
                MoveLeft();
            }
            else if (dragged > dragDistance)
            {
                MoveRight();
            }
            else if (e.X < ClientSize.Width / 3)
            {
                MoveRight();
            }
            else if (e.X >= ClientSize.Width - ClientSize.Width / 3)
            {
                MoveLeft();
            }
        }

        #endregion
    }
}
