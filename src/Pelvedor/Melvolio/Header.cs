/*
 * A header control that paints, through an off-screen bitmap, a background, the hoo image, a
 * speech bubble, one or two text lines, an optional message icon and, while a scan runs, device
 * counts and the time remaining. With AnimateIcon on, it listens to the scan and comms events. The
 * start events set a flag and arm a one-shot 200 ms timer. Each tick invalidates the active sprite
 * areas and arms the timer again. The finish events clear the flag, stop the timer once both flags
 * are clear and repaint to remove the last frame. OnPaint moves the frame counters forward, so
 * each repaint is one animation step. Events and timer ticks can arrive on other threads, so
 * repaint requests go through Invoke.
 */
using System;
using System.Drawing;
using System.Drawing.Imaging;
using System.Windows.Forms;
using System.Threading;
using LeagueTable;

namespace Pelvedor.Melvolio
{
    public class Header : Control
    {
        private const int kPaddingx = 10;
        private const int kPaddingy = 10;
        /// <summary>
        /// Read from Program once, when the type is first used. The instance font fields start from
        /// these values.
        /// </summary>
        private static readonly Font s_largeFont = Program.NormalBoldFont;
        private static readonly Font s_smallFont = Program.SmallNormalFont;
        private static readonly Brush s_brushBlack = new SolidBrush(Color.Black);
        private Brush m_brushTextLarge;
        private Brush m_brushTextSmall;
        private int m_hoosPerHour;
        private int m_numHoos;
        private int m_numNewHoos;
        private string m_text2;
        /// <summary>
        /// Reused between paints and created again only when the client size changes.
        /// </summary>
        private Bitmap m_buffer;
        private bool m_animateIcon;
        /// <summary>
        /// One-shot timer: each Change(200, Infinite) call gives a single tick, and TimerCallback
        /// arms the next one.
        /// </summary>
        private readonly System.Threading.Timer m_timer;
        /// <summary>
        /// Direction of the back-and-forth frame walk, either +1 or -1.
        /// </summary>
        private int m_scanningStep = 1;
        /// <summary>
        /// Set to the full strip bitmap's size whenever the scan sprite is drawn, and used as the
        /// size of the area to invalidate.
        /// </summary>
        private Size m_sizeScanningHoo = new Size(0, 0);
        /// <summary>
        /// Given in design pixels and scaled for the screen's DPI in the constructor.
        /// </summary>
        private Point m_pointScanningHoo = new Point(12, 0);
        private int m_scanningFrame;
        private bool m_scanning;
        private int m_commsFrame;
        private bool m_commsing;
        private int m_commsStep = 1;
        private Size m_sizeComms = new Size(0, 0);
        private Point m_pointComms = new Point(19, 22);
        private Font m_largeFont = s_largeFont;
        private Font m_smallFont = s_smallFont;
        private bool m_scanInfo;
        private bool m_showMessages;
        private bool m_hasMessages;

        public Header()
        {
            m_pointComms = DeviceInfo.ScaleDPI(m_pointComms);
            m_pointScanningHoo = DeviceInfo.ScaleDPI(m_pointScanningHoo);

            this.TabStop = false;
            LargeFont = s_largeFont;
            SmallFont = s_smallFont;

            // Created disarmed. Only the start events arm it.
            m_timer = new System.Threading.Timer(TimerCallback, null, Timeout.Infinite, Timeout.Infinite);
        }

        public Font LargeFont
        {
            get { return m_largeFont; }
            set { m_largeFont = value; }
        }

        public Font SmallFont
        {
            get { return m_smallFont; }
            set { m_smallFont = value; }
        }

        public bool ShowScanInfo
        {
            get { return m_scanInfo; }
            set { m_scanInfo = value; }
        }

        public bool ShowMessages
        {
            get { return m_showMessages; }
            set { m_showMessages = value; }
        }

        public bool HasMessages
        {
            get { return m_hasMessages; }
            set { m_hasMessages = value; }
        }

        public bool AnimateIcon
        {
            get { return m_animateIcon; }
            set
            {
                // Handlers are attached or removed only on a real change, so setting the same
                // value twice never subscribes twice. Setting it to false is what detaches this
                // control from the static events.
                if (m_animateIcon != value)
                {
                    m_animateIcon = value;
                    if (m_animateIcon)
                    {
                        BluetoothScan.ScanStartedScan += BluetoothScan_ScanStartedScan;
                        BluetoothScan.ScanFinishedScan += BluetoothScan_ScanFinishedScan;
                        MelvolioComms.CommsStarted += MelvolioComms_CommsStarted;
                        MelvolioComms.CommsFinished += MelvolioComms_CommsFinished;
                    }
                    else
                    {
                        BluetoothScan.ScanStartedScan -= BluetoothScan_ScanStartedScan;
                        BluetoothScan.ScanFinishedScan -= BluetoothScan_ScanFinishedScan;
                        MelvolioComms.CommsStarted -= MelvolioComms_CommsStarted;
                        MelvolioComms.CommsFinished -= MelvolioComms_CommsFinished;
                    }
                }
            }
        }

        /// <summary>
        /// Stops the timer only when the scan sprite is idle too, so a running scan keeps
        /// animating.
        /// </summary>
        private void MelvolioComms_CommsFinished()
        {
            try
            {
                m_commsing = false;
                if (!m_scanning && !m_commsing)
                {
                    m_timer.Change(Timeout.Infinite, Timeout.Infinite);
                    // Clears the last comms frame, as ScanFinishedScan does for the scan.
                    RefreshSprites(null);
                }
            }
            catch (ObjectDisposedException)
            {
            }
        }

        private void MelvolioComms_CommsStarted()
        {
            try
            {
                m_commsing = true;
                // Arming again restarts the 200 ms countdown for the first tick.
                m_timer.Change(200, Timeout.Infinite);
            }
            catch (ObjectDisposedException)
            {
            }
        }

        private void BluetoothScan_ScanFinishedScan(object sender, BluetoothScan.ScanResultsEventArgs e)
        {
            try
            {
                // Runs after each inquiry round, not only at the end of a run.
                m_scanning = false;
                if (!m_scanning && !m_commsing)
                {
                    m_timer.Change(Timeout.Infinite, Timeout.Infinite);
                    RefreshSprites(null);
                }
            }
            catch (ObjectDisposedException)
            {
            }
        }

        private void BluetoothScan_ScanStartedScan(object sender, EventArgs e)
        {
            try
            {
                m_scanning = true;
                m_timer.Change(200, Timeout.Infinite);
            }
            catch (ObjectDisposedException)
            {
            }
        }

        private delegate void RedrawCallback(object state);
        /// <summary>
        /// Invalidates both sprite areas whatever the flags are, so a sprite that has just stopped
        /// is repainted with no frame on top.
        /// </summary>
        private void RefreshSprites(object state)
        {
            try
            {
                if (InvokeRequired)
                {
                    Invoke(new RedrawCallback(RefreshSprites), state);
                }
                else
                {
                    Invalidate(new Rectangle(m_pointScanningHoo.X, m_pointScanningHoo.Y, m_sizeScanningHoo.Width, m_sizeScanningHoo.Height));
                    Invalidate(new Rectangle(m_pointComms.X, m_pointComms.Y, m_sizeComms.Width, m_sizeComms.Height));
                }
            }
            catch (ObjectDisposedException)
            {
            }
        }

        /// <summary>
        /// One 200 ms tick. Only the sprites that are active get invalidated, then the one-shot
        /// timer is re-armed while either is.
        /// </summary>
        private void TimerCallback(object state)
        {
            try
            {
                if (InvokeRequired)
                {
                    // The timer tick runs on a worker thread, so the callback runs itself again on
                    // the UI thread before touching the control.
                    Invoke(new RedrawCallback(TimerCallback), state);
                }
                else
                {
                    if (m_scanning)
                    {
                        Invalidate(new Rectangle(m_pointScanningHoo.X, m_pointScanningHoo.Y, m_sizeScanningHoo.Width, m_sizeScanningHoo.Height));
                    }
                    if (m_commsing)
                    {
                        Invalidate(new Rectangle(m_pointComms.X, m_pointComms.Y, m_sizeComms.Width, m_sizeComms.Height));
                    }
                    // A tick queued before both animations stopped does not start the timer again.
                    if (m_scanning || m_commsing)
                    {
                        m_timer.Change(200, Timeout.Infinite);
                    }
                }
            }
            catch (ObjectDisposedException)
            {
            }
        }

        /// <summary>
        /// The setters here and below repaint at once through Refresh only when the value changes.
        /// They ignore ObjectDisposedException so a late update after disposal does nothing.
        /// </summary>
        public override string Text
        {
            get
            {
                return base.Text;
            }
            set
            {
                try
                {
                    if (base.Text != value)
                    {
                        base.Text = value;
                        this.Refresh();
                    }
                }
                catch (ObjectDisposedException)
                {
                }
            }
        }

        public string Text2
        {
            get
            {
                return m_text2;
            }
            set
            {
                try
                {
                    if (m_text2 != value)
                    {
                        m_text2 = value;
                        Refresh();
                    }
                }
                catch (ObjectDisposedException)
                {
                }
            }
        }

        public int NumNewHoos
        {
            get
            {
                return m_numNewHoos;
            }
            set
            {
                try
                {
                    if (m_numNewHoos != value)
                    {
                        m_numNewHoos = value;
                        this.Refresh();
                    }
                }
                catch (ObjectDisposedException)
                {
                }
            }
        }

        public int NumHoos
        {
            get
            {
                return m_numHoos;
            }
            set
            {
                try
                {
                    if (m_numHoos != value)
                    {
                        m_numHoos = value;
                        this.Refresh();
                    }
                }
                catch (ObjectDisposedException)
                {
                }
            }
        }

        public int HoosPerHour
        {
            get
            {
                return m_hoosPerHour;
            }
            set
            {
                try
                {
                    if (m_hoosPerHour != value)
                    {
                        m_hoosPerHour = value;
                        this.Refresh();
                    }
                }
                catch (ObjectDisposedException)
                {
                }
            }
        }

        /// <summary>
        /// Left empty so the background is not erased before OnPaint. The buffer blit is the only
        /// drawing, which avoids flicker.
        /// </summary>
        protected override void OnPaintBackground(PaintEventArgs e)
        {
        }

        protected override void OnPaint(PaintEventArgs e)
        {
            if (m_buffer == null || m_buffer.Width != ClientSize.Width || m_buffer.Height != ClientSize.Height)
            {
                if (m_buffer != null)
                {
                    // The old buffer is disposed before it is replaced when the size changes.
                    m_buffer.Dispose();
                }
                m_buffer = new Bitmap(ClientSize.Width, ClientSize.Height);
            }

            Graphics g = Graphics.FromImage(m_buffer);

            try
            {
                int margin = DeviceInfo.ScaleDPI(1);
                int xIcon = margin;

                try
                {
                    // If drawing an image fails, the exception text is drawn over the header. The
                    // sprites and text below are still drawn.
                    BackgroundBitmap.DrawHooBackground(g, this);

                    //
                    // Draw the Hoo thing
                    // 
                    Bitmap bitmap = BackgroundBitmap.GetBitmap2("base_hoo_withspeech.gif");
                    if (bitmap != null)
                    {
                        ImageAttributes imageAttributes = new ImageAttributes();
                        Color transparentColor;

                        // The top-left pixel is taken as the transparent colour for this image.
                        transparentColor = bitmap.GetPixel(0, 0);
                        imageAttributes.SetColorKey(transparentColor, transparentColor);
                        g.DrawImage(bitmap, new Rectangle(0, 0, bitmap.Width, bitmap.Height), 0, 0, bitmap.Width, bitmap.Height, GraphicsUnit.Pixel, imageAttributes);

                        // The bubble overlaps the hoo by 2 px. For example, margin 1 and hoo width 50
                        // give xIcon 49.
                        xIcon += bitmap.Width - 2;
                    }

                    //
                    // Draw the game bubble
                    // 
                    bitmap = BackgroundBitmap.GetBubble(ClientSize.Width - xIcon - margin, ClientSize.Height - 2);
                    if (bitmap != null)
                    {
                        Rectangle bitmapRect = new Rectangle(xIcon, margin, bitmap.Width, bitmap.Height);
                        ImageAttributes imageAttributes = new ImageAttributes();
                        Color transparentColor;
                        transparentColor = bitmap.GetPixel(0, 0);
                        imageAttributes.SetColorKey(transparentColor, transparentColor);
                        g.DrawImage(bitmap, bitmapRect, 0, 0, bitmapRect.Width, bitmapRect.Height, GraphicsUnit.Pixel, imageAttributes);

                        // Text starts 12 scaled pixels inside the bubble's left edge. Without a
                        // bubble it starts just after the hoo.
                        xIcon = bitmapRect.Left + DeviceInfo.ScaleDPI(12);
                    }
                }
                catch (Exception ex)
                {
                    g.DrawString(ex.ToString(), this.Font, s_brushBlack, ClientRectangle);
                }

                //
                // Draw the Scanning Sprite
                //
                if (m_scanning)
                {
                    int numSteps = 10;

                    Bitmap bitmap = BackgroundBitmap.GetBitmap2("scanninghoo_eyes_strip_10across.gif");
                    if (bitmap != null)
                    {
                        m_sizeScanningHoo = bitmap.Size;

                        // The frame width is a tenth of the strip, by integer division. Example: a
                        // strip 400 wide gives 40-pixel frames, and frame 3 is read from x = 120.
                        Rectangle assetRect = new Rectangle(m_scanningFrame * (bitmap.Width / numSteps), 0, bitmap.Width / numSteps, bitmap.Height);

                        // The frame shown is picked before stepping. The walk reverses at 9 and at
                        // 0, giving the order 0, 1, ... 9, 8, ... 0, 1.
                        if (m_scanningFrame >= (numSteps - 1))
                        {
                            m_scanningStep = -1;
                        }
                        if (m_scanningFrame <= 0)
                        {
                            m_scanningStep = +1;
                        }
                        m_scanningFrame += m_scanningStep;


                        ImageAttributes imageAttributes = new ImageAttributes();
                        Color transparentColor = bitmap.GetPixel(0, 0);
                        imageAttributes.SetColorKey(transparentColor, transparentColor);
                        g.DrawImage(bitmap, new Rectangle(m_pointScanningHoo.X, m_pointScanningHoo.Y, assetRect.Width, assetRect.Height), assetRect.Left, assetRect.Top, assetRect.Width, assetRect.Height, GraphicsUnit.Pixel, imageAttributes);
                    }
                }

                //
                // Draw the sprite
                //
                if (m_commsing)
                {
                    Bitmap bitmap = BackgroundBitmap.GetBitmap2("scanninghoo_eyes_lightning_10across.gif");
                    if (bitmap != null)
                    {
                        int numSteps = 10;
                        m_sizeComms = bitmap.Size;

                        Rectangle assetRect = new Rectangle(m_commsFrame * (bitmap.Width / numSteps), 0, bitmap.Width / numSteps, bitmap.Height);

                        if (m_commsFrame >= (numSteps - 1))
                        {
                            m_commsStep = -1;
                        }
                        if (m_commsFrame <= 0)
                        {
                            m_commsStep = +1;
                        }

                        m_commsFrame += m_commsStep;

                        // This sprite is drawn with no colour key, unlike the other images.
                        g.DrawImage(bitmap, m_pointComms.X, m_pointComms.Y, assetRect, GraphicsUnit.Pixel);
                    }
                }
                // Width kept clear at the right for the message icon. It stays 0 when no icon is
                // drawn.
                int iRight = 0;
                //
                // Draw the message icon
                // 
                if (ShowMessages && HasMessages)
                {
                    Bitmap bitmap = BackgroundBitmap.GetBitmap2("message.gif");
                    if (bitmap != null)
                    {
                        Rectangle bitmapRect;
                        Color transparentColor = bitmap.GetPixel(0, 0);
                        ImageAttributes imageAttributes = new ImageAttributes();
                        imageAttributes.SetColorKey(transparentColor, transparentColor);

                        bitmapRect = DeviceInfo.ScaleDPI(new Rectangle(0, 0, bitmap.Width, bitmap.Height));
                        // The icon is scaled for DPI and then placed 12 pixels from the right edge
                        // and 8 pixels down, with those offsets not scaled.
                        bitmapRect.Offset(ClientRectangle.Right - bitmapRect.Width - 12, 8);
                        
                        g.DrawImage(bitmap, bitmapRect, 0, 0, bitmap.Width, bitmap.Height, GraphicsUnit.Pixel, imageAttributes);
                        iRight = ClientSize.Width - bitmapRect.Left;
                    }
                }

                // Brushes are created on the first paint. The large brush keeps the ForeColor of
                // that moment.
                if (m_brushTextLarge == null)
                {
                    m_brushTextLarge = new SolidBrush(ForeColor);
                }

                if (m_brushTextSmall == null)
                {
                    m_brushTextSmall = s_brushBlack;
                }
                //
                // Draw the text
                //
                Rectangle rect = ClientRectangle;
                // Text starts at xIcon and is narrowed by the margin, xIcon and the width kept for
                // the message icon.
                rect = new Rectangle(rect.Left + xIcon, rect.Top + 3, rect.Width - margin - xIcon - iRight, rect.Height);
                if (LargeFont != null)
                {
                    DeviceInfo.DrawString(g, Text, LargeFont, m_brushTextLarge, rect);
                }

                // The second line shows Text2 unless a whole scan run is active, per
                // BluetoothScan.IsScanning, and ShowScanInfo is set.
                if (!BluetoothScan.IsScanning || !ShowScanInfo)
                {
                    if (!string.IsNullOrEmpty(Text2) && LargeFont != null)
                    {
                        rect.Y += DeviceInfo.ScaleDPI(22);
                        DeviceInfo.DrawString(g, Text2, SmallFont, m_brushTextLarge, rect);
                    }
                }
                else
                {
                    //
                    // Draw the hoos found and time remaining indicators
                    //
                    int xIcon2 = rect.Left;
                    int yIcon2 = rect.Top + DeviceInfo.ScaleDPI(22);

                    // x moves forward by the value Draw returns, plus 4 pixels of gap.
                    xIcon2 += BackgroundBitmap.Draw(g, this, "minihoo.gif", xIcon2, yIcon2 + DeviceInfo.ScaleDPI(2)) + 4;

                    // Number of Hoos found
                    if (Font != null)
                    {
                        rect = new Rectangle(xIcon2, yIcon2 + 1, rect.Width - 62, rect.Height);
                        // Shows NumHoos and then Program.HooCount in brackets, for example "3
                        // [120]".
                        string countText = string.Format("{0} [{1}]", NumHoos, Program.HooCount);
                        g.DrawString(countText, SmallFont, m_brushTextSmall, rect);
                        xIcon2 += (int)g.MeasureString(countText, SmallFont).Width + 10;
                    }

                    xIcon2 += BackgroundBitmap.Draw(g, this, "clock.gif", xIcon2, yIcon2 + DeviceInfo.ScaleDPI(2)) + 4;


                    // Time remaining in scan
                    if (Font != null)
                    {
                        rect = new Rectangle(xIcon2, yIcon2 + 1, rect.Width - 12, rect.Height);

                        string timeText = Program.ShortTimeSpanString(BluetoothScan.TimeRemaining);
                        // When the formatted time is empty, nothing is drawn after the clock.
                        if (!string.IsNullOrEmpty(timeText))
                        {
                            g.DrawString(timeText, SmallFont, m_brushTextSmall, rect);
                        }
                    }
                }
            }
            finally
            {
                // The buffer's Graphics is disposed even if drawing throws. The blit below still
                // copies whatever was drawn.
                if (g != null)
                {
                    g.Dispose();
                }
            }

            //
            // Blit the contents to the screen to avoid flickering
            //
            e.Graphics.DrawImage(m_buffer, 0, 0);
        }

        /// <summary>
        /// The header passes focus to the next control in its parent's Controls, wrapping around.
        /// For example, a header at index 0 of 3 gives focus to index 1, and one at the last index
        /// gives it to index 0.
        /// </summary>
        protected override void OnGotFocus(EventArgs e)
        {
            for (int i = 0; i < this.Parent.Controls.Count; i++)
            {
                if ((this.Parent.Controls[i]).Equals(this))
                {
                    if (i < (this.Parent.Controls.Count - 1))
                    {
                        this.Parent.Controls[i + 1].Focus();
                    }
                    else
                    {
                        this.Parent.Controls[0].Focus();
                    }
                    break;
                }
            }
        }
    }
}
