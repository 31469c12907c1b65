/*
 * Shows an Advert as a one-line list row. Row1 is the advert's text, Date is its When time, and
 * Paint draws a tinted row containing only that text.
 */
using System;
using System.Windows.Forms;
using System.Drawing;
using System.Drawing.Imaging;

namespace Pelvedor.Melvolio
{
    public class AdvertListItem : CustomListItem
    {
        /// <summary>
        /// Selected rows use the dark fill and other rows the pale yellow one. Both brushes are
        /// static and shared by every item.
        /// </summary>
        static readonly Brush brAdvert = new SolidBrush(Color.DarkGoldenrod);
        static readonly Brush brAdvertBack = new SolidBrush(Color.FromArgb(255, 255, 166));

        Advert _advert;

        public AdvertListItem(Advert advert)
        {
            _advert = advert;
        }

        public Advert Advert
        {
            get { return _advert; }
            set { _advert = value; }
        }

        public override string Row1
        {
            get { return _advert.Text; }
        }

        public override DateTime Date
        {
            get { return _advert.When; }
        }

        /// <summary>
        /// Unlike the base Paint, this always fills the row, draws no icon or number, and places
        /// the text at Column1 instead of Column2. Nothing is drawn when Row1's offset does not fit
        /// the row height.
        /// </summary>
        public override void Paint(Graphics gr, CustomListBox listBox, int n, bool selected, Rectangle drawRect)
        {
            Brush textBrush;
            if (selected)
            {
                gr.FillRectangle(brAdvert, drawRect);
                textBrush = listBox.SelectedFontBrush;
            }
            else
            {
               gr.FillRectangle(brAdvertBack, drawRect);
                textBrush = listBox.UnSelectedFontBrush;
            }
            if (listBox.Row1 < drawRect.Height)
            {
               gr.DrawString(Row1, listBox.NameFont, textBrush, drawRect.Left + listBox.Column1, drawRect.Top + listBox.Row1);
            }
         }
    }
}
