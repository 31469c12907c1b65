using System;
using System.Drawing;
using System.Windows.Forms;

namespace Pelvedor.Melvolio
{
    /// <summary>
    /// Owner-drawn label on the hoo background. The forms set Enabled = false so that keyboard
    /// navigation skips it, but the text is still drawn in ForeColor, never greyed. The text is
    /// word-wrapped within the bounds.
    /// </summary>
    public class Label2 : Control
    {
        public enum LabelAlignment
        {
            Left,
            Center,
            Right
        }

        private LabelAlignment alignment = LabelAlignment.Left;

        public Label2()
        {
            // Wrapping depends on the width, so any resize redraws the whole label.
            SetStyle(ControlStyles.ResizeRedraw, true);
        }

        public LabelAlignment Alignment
        {
            get { return alignment; }
            set
            {
                alignment = value;
                Invalidate();
            }
        }

        protected override void OnTextChanged(EventArgs e)
        {
            Invalidate();
            base.OnTextChanged(e);
        }

        protected override void OnPaintBackground(PaintEventArgs e)
        {
            BackgroundBitmap.DrawHooBackground(e.Graphics, this);
        }

        protected override void OnPaint(PaintEventArgs e)
        {
            using (StringFormat format = new StringFormat())
            using (Brush textBrush = new SolidBrush(ForeColor))
            {
                switch (alignment)
                {
                    case LabelAlignment.Center:
                        format.Alignment = StringAlignment.Center;
                        break;
                    case LabelAlignment.Right:
                        format.Alignment = StringAlignment.Far;
                        break;
                    default:
                        format.Alignment = StringAlignment.Near;
                        break;
                }

                e.Graphics.DrawString(Text, Font, textBrush, ClientRectangle, format);
            }
        }
    }
}
