/*
 * Presents a Device as an entry in a custom list box, supplying its text rows, icon, photo, sort
 * date and row height, and drawing it. The constructor subscribes to the device's Changed event,
 * which Device_Changed passes on through OnChanged. Paint chooses a font and brush by whether the
 * device's profile is a hunter. It then draws a recency square, the first row, the icon at the
 * right edge, the second row when the height allows it, and a message marker to the left of the
 * icon. Equality compares the wrapped devices, while the hash code comes from the device address.
 */
using System;
using System.Drawing;
using System.Drawing.Imaging;
using System.Windows.Forms;
using AppInfo = LeagueTable;

namespace Pelvedor.Melvolio
{
    public class DeviceListItem : CustomListItem
    {


        private readonly Device _device;


        public DeviceListItem(Device device)
        {
            _device = device;
            MaskColor = System.Drawing.Color.White;
            // Each change raised by the device is relayed through Device_Changed to OnChanged.
            _device.Changed += Device_Changed;
        }

        public override Device Device
        {
            get { return _device; }
        }

        public override Bitmap Icon
        {
            get { return _device.Image; }
            set { _device.Image = value; }
        }

        public override Bitmap Photo
        {
            get
            {
                return Device.Photo;
            }
        }

        public override Bitmap GetPhoto(Size suggestedSize)
        {
            // Without a device, a grey bitmap of the requested size is returned.
            if(Device != null)
                return Device.GetPhoto(suggestedSize);
            else
                return BackgroundBitmap.GetGreyHoo(suggestedSize);
        }



        public override int Height
        {
            get { 
                // A non-empty Row2 makes the item two rows tall, Scale(2 * (5 + 16)) = Scale(42);
                // otherwise it is Scale(2 * 5 + 18) = Scale(28).
                if(Device != null && !String.IsNullOrEmpty(Row2))
                    return AppInfo.DeviceInfo.Scale(2 * (5 + 16));
                return AppInfo.DeviceInfo.Scale(2 * 5 + 18);
            }
        }

        public override string Row1
        {
            get
            {
                // Any exception from the device's ToString becomes an empty first row, so this
                // getter never throws.
                try
                {
                    return _device.ToString();
                }
                catch
                {
                    return "";
                }
            }
        }

        public override string Row2
        {
            get {
                // An interesting sighting is always shown. Otherwise the last own sighting is
                // shown only if it is at least 24 hours old or at a location other than
                // Settings.Location. For example, a sighting 3 hours ago at the current location
                // gives an empty string, and the same sighting 30 hours ago is shown.
                var s = Device.InterestingSighting;
                if(s == null)
                {
                    s =Device.LastSeenByMe;
                    if (s != null && ((Program.MelvolioTime - s.When).TotalHours >= 24 || s.Location != Settings.Location))
                        return String.Format("Also seen at {0} {1}", s.Location, Program.TimeSpanString(Program.MelvolioTime - s.When));
                }
                else
                    return String.Format("Also seen at {0} {1}", s.Location, Program.TimeSpanString(Program.MelvolioTime - s.When));
                return "";

            }
        }

        public override DateTime Date
        {
            get
            {
                // A device never seen by this user gets DateTime.MinValue, the earliest possible
                // date.
                if (_device.LastSeenByMe == null)
                    return DateTime.MinValue;
                return _device.LastSeenByMe.When;
            }
        }


        public override bool Equals(object obj)
        {
            // Two items are equal when their devices are equal; any other object falls back to
            // base equality.
            if (obj is DeviceListItem)
                return Device.Equals((obj as DeviceListItem).Device);
            return base.Equals(obj);
        }

        public override int GetHashCode()
        {
            return _device.Address.GetHashCode();
        }

        /// <summary>
        /// These brushes and fonts are static, so all items share them.
        /// </summary>
        private static readonly Brush brSelected = new SolidBrush(Color.White);
        private static readonly Brush brUnselected = new SolidBrush(Color.Black);
        private static readonly Brush brUnselectedNonHunter = new SolidBrush(Color.Gray);


        private static readonly Font hunterFont = Program.SmallBoldFont;
        private static readonly Font row2Font = Program.SmallItalicFont;
        private static readonly Font nonHunterFont = Program.SmallNormalFont;

        public override void Paint(Graphics gr, CustomListBox listBox, int n, bool selected, Rectangle drawRect)
        {
            var isHunter = _device.Profile != null && _device.Profile.IsHunter;
            Brush br;
            Font f;
            if (isHunter)
            {
                br = selected ? brSelected : brUnselected;
                f = hunterFont;
            }
            else
            {
                br = selected ? brSelected : brUnselectedNonHunter;
                f = nonHunterFont;
            }

            var f2 = row2Font;
            // The selected background is filled first so that the squares, text and icons are
            // drawn over it.
            if (selected)
                gr.FillRectangle(brBackground, drawRect);
                    

            // The square's colour follows the minutes since last seen: green up to 5, orange up to
            // 20, white beyond. For example, 12 minutes gives orange.
            var minutesSince = _device.LastSeenByMeMinutes;
            if(minutesSince <= 5)
                BackgroundBitmap.DrawScale(gr, listBox, "greensquare.gif", drawRect.Left + AppInfo.DeviceInfo.Scale(listBox.Column1), drawRect.Top  + AppInfo.DeviceInfo.Scale(listBox.Row1 + 5));
            else if(minutesSince <= 20 )
                BackgroundBitmap.DrawScale(gr, listBox, "orangesquare.gif", drawRect.Left + AppInfo.DeviceInfo.Scale(listBox.Column1), drawRect.Top + AppInfo.DeviceInfo.Scale(listBox.Row1 + 5));
            else 
                BackgroundBitmap.DrawScale(gr, listBox, "whitesquare.gif", drawRect.Left + AppInfo.DeviceInfo.Scale(listBox.Column1), drawRect.Top + AppInfo.DeviceInfo.Scale(listBox.Row1 + 5));


            gr.DrawString(Row1, f, br, AppInfo.DeviceInfo.Scale(drawRect.Left + listBox.Column2), drawRect.Top + AppInfo.DeviceInfo.Scale(listBox.Row1));
            // x moves leftward from 14 scaled pixels inside the right edge. The icon is placed
            // half its width further left, and the message marker goes further left again by its
            // width plus 4.
            int x = drawRect.Right - AppInfo.DeviceInfo.Scale(14);
            if (Icon != null)
            {
                x -= AppInfo.DeviceInfo.Scale(Icon.Width/2);  // half size

                BackgroundBitmap.DrawScale(gr, listBox, Icon, x, drawRect.Top + AppInfo.DeviceInfo.Scale(6));
            }
            // The second row is drawn only when the item is taller than the list's Row2 offset
            // plus 10.
            if (Height > listBox.Row2 + 10)
            {
                gr.DrawString(Row2, f2, br, drawRect.Left + AppInfo.DeviceInfo.Scale(listBox.Column1), drawRect.Top + AppInfo.DeviceInfo.Scale(listBox.Row2));
            }
            if (_device.Profile != null && _device.Profile.MessagesWaiting)
            {
                var b = BackgroundBitmap.GetBitmap2("message.gif");

                if (b != null)
                {

                    // The top-left pixel's colour becomes the transparent key for the message
                    // bitmap.
                    Color clr = b.GetPixel(0, 0);
                    ImageAttributes imageAttributes = new ImageAttributes();
                    imageAttributes.SetColorKey(clr, clr);

                    x -= AppInfo.DeviceInfo.Scale(b.Width + 4);
                    gr.DrawImage(b,
                            new Rectangle(x, drawRect.Top + 4, b.Width, b.Height),
                            0, 0, b.Width, b.Height, GraphicsUnit.Pixel, imageAttributes);
                    imageAttributes.Dispose();
                }
            }
            


        }
        /// <summary>
        /// Forwards a change of the wrapped device to this item's own change notification.
        /// </summary>
        private void Device_Changed()
        {
            OnChanged();
        }



    }
}
