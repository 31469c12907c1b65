/*
 * Draws and runs a custom check box: a square box sized from the control's height, an X inside it
 * when checked, the text to its right, and an orange border while focused. OnResize computes the
 * box rectangle that both OnPaint and drawX use, so painting depends on a resize having set it.
 * Every change to Checked, whether from Enter or a mouse click on the focused control, repaints
 * the control and raises CheckStateChanged. Up and Down move focus to the neighbouring enabled
 * sibling, skipping Label2 controls.
 */
using System;
using System.Windows.Forms;
using System.Drawing;
using AppInfo = LeagueTable;

namespace Pelvedor.Melvolio
{
    public class CheckBox2 : Control
    {
        /// <summary>
        /// Shared by all instances and used as the default text brush on first paint.
        /// </summary>
        private static readonly Brush blackText = new SolidBrush(Color.Black);

        private bool _checked;
        private Brush textBrush;
        private Pen boxPen;
        private Pen focusPen;
        /// <summary>
        /// Box square, set only in OnResize; it stays an empty rectangle until the first resize.
        /// </summary>
        private Rectangle rectangle;

        public event EventHandler CheckStateChanged;

        public CheckBox2()
        {
            _checked = false;
            Height = AppInfo.DeviceInfo.Scale(22);
        }

        public bool Checked
        {
            get { return _checked; }
            set
            {
                // Assigning the current value does nothing: there is no repaint and no event.
                if (_checked != value)
                {
                    _checked = value;
                    Invalidate();
                    RaiseCheckStateChanged();
                }
            }
        }

        protected override void OnTextChanged(EventArgs e)
        {
            Invalidate();
            base.OnTextChanged(e);
        }

        protected override void OnKeyDown(KeyEventArgs e)
        {
            Control prevEnabledControl = null;
            Control nextEnabledControl = null;

            // Walks the siblings in collection order, ignoring Label2 and disabled controls, so
            // prev ends as the last match before this control and next as the first match after
            // it.
            bool reachedSelf = false;
            foreach (Control c in Parent.Controls)
            {
                if (c is Label2)
                    continue;
                if (!c.Enabled)
                    continue;
                if (c == this)
                {
                    reachedSelf = true;
                }
                else if (!reachedSelf)
                {
                    prevEnabledControl = c;
                }
                else if (nextEnabledControl == null)
                {
                    nextEnabledControl = c;
                }
            }

            switch (e.KeyCode)
            {
                case Keys.Return:
                    // Toggling through the setter also repaints and raises CheckStateChanged.
                    Checked = !Checked;
                    break;
                case Keys.Up:
                    if (prevEnabledControl != null)
                    {
                        prevEnabledControl.Focus();
                    }
                    break;
                case Keys.Down:
                    if (nextEnabledControl != null)
                    {
                        nextEnabledControl.Focus();
                    }
                    break;
                case Keys.Right:
                    break;
            }

            base.OnKeyDown(e);
        }

        protected override void OnResize(EventArgs e)
        {
            base.OnResize(e);

            // The box is a square whose side equals the client height, inset 3 pixels on every
            // side; a 22-pixel-high control gives (0,0,22,22), which shrinks to (3,3,16,16).
            rectangle = new Rectangle(ClientRectangle.Left, ClientRectangle.Top, ClientRectangle.Height, ClientRectangle.Height);
            rectangle.Inflate(-3, -3);
        }

        protected override void OnPaint(PaintEventArgs e)
        {
            // Pens are created on the first paint and reused for later paints.
            if (boxPen == null)
            {
                boxPen = new Pen(Color.Black, AppInfo.DeviceInfo.Scale(2));
            }

            e.Graphics.DrawRectangle(boxPen, rectangle);

            if (Checked)
            {
                drawX(e.Graphics, boxPen);
            }
            
            if (textBrush == null)
            {
                textBrush = blackText;
            }

            // The text starts 5 scaled pixels to the right of the box, aligned with its top edge.
            e.Graphics.DrawString(Text, Font, textBrush, rectangle.Right + AppInfo.DeviceInfo.Scale(5), rectangle.Top);

            if (Focused)
            {
                Rectangle focusRectangle = ClientRectangle;
                // DrawRectangle covers width+1 by height+1 pixels, so shrinking by one keeps the
                // right and bottom edges inside the control.
                focusRectangle.Height -= 1;
                focusRectangle.Width -= 1;

                if (focusPen == null)
                {
                    focusPen = new Pen(Color.Orange);
                }
                
                e.Graphics.DrawRectangle(focusPen, focusRectangle);
            }
        }

        protected override void OnGotFocus(EventArgs e)
        {
            base.OnGotFocus(e);
            
            // Repaints so OnPaint draws the focus border; OnLostFocus does the same to remove it.
            Invalidate();
        }

        protected override void OnLostFocus(EventArgs e)
        {
            base.OnLostFocus(e);

            Invalidate();
        }

        protected override void OnPaintBackground(PaintEventArgs e)
        {
            BackgroundBitmap.DrawHooBackground(e.Graphics, this);
        }

        protected override void OnMouseDown(MouseEventArgs e)
        {
            // A click on an unfocused control only gives it focus; a click on the already focused
            // control toggles it.
            if (Focused)
            {
                if (ClientRectangle.Contains(e.X, e.Y))
                {
                    Checked = !Checked;
                }
            }

            Focus();
        }

        protected void RaiseCheckStateChanged()
        {
            // The event is null when nothing has subscribed.
            if (CheckStateChanged != null)
            {
                CheckStateChanged(this, EventArgs.Empty);
            }
        }

        private void drawX(Graphics graphics, Pen pen)
        {
            // Draws both diagonals of the box, with each end pulled in from the corners by 3
            // scaled pixels.
            int padding = AppInfo.DeviceInfo.Scale(3);
            graphics.DrawLine(pen, rectangle.Left + padding, rectangle.Top + padding, rectangle.Right - padding, rectangle.Bottom - padding);
            graphics.DrawLine(pen, rectangle.Left + padding, rectangle.Bottom - padding, rectangle.Right - padding, rectangle.Top + padding);
        }
    }
}
