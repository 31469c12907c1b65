/*
 * Base row for CustomListBox. It holds up to four text rows, an icon with a key color, a date, a
 * height and a highlight flag, and paints itself into a row rectangle using the list box's fonts,
 * brushes and column and row offsets. Subclasses override the virtual properties to feed in their
 * own data, and Paint only draws rows whose offset fits within the rectangle height. Changed lets
 * listeners react whenever OnChanged is called.
 */
using System;
using System.Windows.Forms;
using System.Drawing;
using System.Drawing.Imaging;

namespace Pelvedor.Melvolio
{
    public class CustomListItem
    {

        public CustomListItem()
        {
            // Rows start as empty strings rather than null. Height starts at 20, Date at
            // DateTime.MinValue and MaskColor at Transparent.
            Row1 = "";
            Row2 = "";
            Row3 = "";
            Row4 = "";
            Height = 20;
            MaskColor = Color.Transparent;
            Date = DateTime.MinValue;
        }

        /// <summary>
        /// Fill for selected rows; unselected rows are not filled here.
        /// </summary>
        public static readonly Brush brBackground = new SolidBrush(Color.FromArgb(201, 161, 100));
        public event ChangedHandler Changed;
        public delegate void ChangedHandler(CustomListItem itm);


        Bitmap _bmp = null;
        public virtual Bitmap Icon
        {
            get { return _bmp; }
            set { _bmp = value; }
        }

        /// <summary>
        /// Photo, GetPhoto and Device all return null unless a subclass overrides them.
        /// </summary>
        public virtual Bitmap Photo
        {
            get { return null; }
        }

        public virtual Bitmap GetPhoto(Size suggestedSize)
        {
            return null;
        }

        public virtual Device Device
        {
            get { return null; }
        }

        string _row1;
        public virtual string Row1
        {
            get { return _row1; }
            set { _row1 = value; }
        }

        string _row2;
        public virtual string Row2
        {
            get { return _row2; }
            set { _row2 = value; }
        }
   
        string _row3;
        public virtual string Row3
        {
            get { return _row3; }
            set { _row3 = value; }
        }

        string _row4;
        public virtual string Row4
        {
            get { return _row4; }
            set { _row4 = value; }
        }

        Color _maskColor;
        public virtual Color MaskColor
        {
            get { return _maskColor; }
            set { _maskColor = value; }
        }

        DateTime _date;
        public virtual DateTime Date
        {
            get { return _date; }
            set { _date = value; }
        }

        bool _highlight = false;
        public virtual bool Highlight
        {
            get { return _highlight; }
            set { _highlight = value; }
        }

        /// <summary>
        /// Raises Changed with this item; nothing happens when no handler is attached.
        /// </summary>
        public void OnChanged()
        {
            if (Changed != null)
            {
                Changed(this);
            }
        }

        int _height;
        public virtual int Height
        {
            get { return _height; }
            set { _height = value; }
        }

        /// <summary>
        /// Draws the selection fill first. When Row1's offset fits, it draws the icon at Column1
        /// and the Row1 text at Column2. It then draws Row2 and Row3 at Column2 when they fit and
        /// are non-empty; Row4 is never drawn.
        /// </summary>
        public virtual void Paint(Graphics gr, CustomListBox listBox, int n, bool selected, Rectangle drawRect)
        {
            Brush textBrush;
            if (selected)
            {
                gr.FillRectangle(brBackground, drawRect);
                textBrush = listBox.SelectedFontBrush;
            }
            else
            {
                textBrush = listBox.UnSelectedFontBrush;
            }
            if (listBox.Row1 < drawRect.Height)
            {
                Bitmap image = Icon;
                if (image != null)
                {
                    // MaskColor is used as both ends of the color key, so only that exact color is
                    // left out. The image is centered vertically: a 40-pixel row and a 16-pixel
                    // image give a top of drawRect.Top + 12.
                    ImageAttributes attrib = new ImageAttributes();
                    attrib.SetColorKey(MaskColor, MaskColor);
                    gr.DrawImage(image, new Rectangle(drawRect.Left + listBox.Column1, drawRect.Top + (drawRect.Height - image.Height) / 2,
                        image.Width, image.Height), 0, 0, image.Width, image.Height, GraphicsUnit.Pixel, attrib);
                    attrib.Dispose();
                }
                if (listBox.ShowNumbers)
                {
                    // Numbers are one-based: n = 0 draws "1" and n = 9 draws "0". For n = 10 or
                    // more the number is 11 or more and is not drawn, so only the first ten rows
                    // are numbered.
                    int number = n + 1;
                    if (number == 10)
                    {
                        number = 0;
                    }
                    if (number < 10)
                    {
                        gr.DrawString(number.ToString(), listBox.NameFont, textBrush, drawRect.Left + 3, drawRect.Top + listBox.Row1);
                    }
                }
                gr.DrawString(Row1, listBox.NameFont, textBrush, drawRect.Left + listBox.Column2, drawRect.Top + listBox.Row1);
            }
            // Rows 2 and 3 are skipped when null or empty, so a subclass can hide one by returning
            // "".
            if (listBox.Row2 < drawRect.Height && Row2 != null && Row2.Length > 0)
            {
                gr.DrawString(Row2, listBox.ValueFont, textBrush, drawRect.Left + listBox.Column2, drawRect.Top + listBox.Row2);
            }
            if (listBox.Row3 < drawRect.Height && Row3 != null && Row3.Length > 0)
            {
                gr.DrawString(Row3, listBox.ValueFont, textBrush, drawRect.Left + listBox.Column2, drawRect.Top + listBox.Row3);
            }
        }

    }
}
