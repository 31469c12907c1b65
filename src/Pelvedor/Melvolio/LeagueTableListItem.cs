/*
 * Renders one league table entry as a fixed-height list row showing position, device name and a
 * right-aligned value. Row1, Row2, Photo and GetPhoto supply the text and pictures the base list
 * item uses, with a grey placeholder image when there is no device.
 */
using System.Drawing;
using LeagueTable;

namespace Pelvedor.Melvolio
{
	public class LeagueTableListItem : CustomListItem
	{
		private readonly Device device;
	    private int position;
	    private long value;

	    public LeagueTableListItem(int position, long value, Device device)
		{
			this.device = device;
		    Position = position;
		    Value = value;
		}

        public int Position
        {
            get { return position; }
            set { position = value; }
        }

	    public long Value
        {
            get { return value; }
            set { this.value = value; }
        }

		public override Device Device
		{
			get
			{
				return device;
			}
		}

		public override string Row1
		{
			// Gives, for example, "3. " followed by the device name.
			get { return string.Format("{0}. {1}", Position, Device.Name); }
		}

        public override string Row2
        {
            get 
            {
                // Profile tags come first. Otherwise the row shows the interesting sighting's
                // location and how long ago it was, and with neither it is empty.
                if (Device.Profile != null)
                {
                    return string.Format("{0}", Device.Profile.Tags);
                }
                else if (Device.InterestingSighting != null)
                {
                    return string.Format("Also seen at {0} {1}", Device.InterestingSighting.Location, Program.TimeSpanString(Program.MelvolioTime - Device.InterestingSighting.When));
                }
                else
                    return "";
            }
        }

		public override Bitmap Photo
		{
			get {
                if (this.Device != null)
					return this.Device.Photo;
				else
					return BackgroundBitmap.GetGreyHoo(Settings.DefaultSize);
			}
		}

		public override Bitmap GetPhoto(Size suggestedSize)
		{
			if (this.Device != null)
				return this.Device.GetPhoto(suggestedSize);
			else
				return BackgroundBitmap.GetGreyHoo(suggestedSize);
		}

		/// <summary>
		/// Always 26 units passed through DeviceInfo.Scale.
		/// </summary>
		public override int Height
		{
			get { return DeviceInfo.Scale(26); }
		}

		public override void Paint(Graphics gr, CustomListBox listBox, int n, bool selected, Rectangle drawRect)
		{
			Brush br;
			if (selected)
			{
				gr.FillRectangle(brBackground, drawRect);
				br = listBox.SelectedFontBrush;
			}
			else
			{
				br = listBox.UnSelectedFontBrush;
			}

            gr.DrawString(string.Format("{0}.", Position), listBox.NameFont, br, DeviceInfo.Scale(drawRect.Left + listBox.Column1), drawRect.Top + DeviceInfo.Scale(listBox.Row1));
            gr.DrawString(this.Device.Name, listBox.NameFont, br, DeviceInfo.Scale(drawRect.Left + listBox.Column2), drawRect.Top + DeviceInfo.Scale(listBox.Row1));
			int x = drawRect.Right - 4;

            // "n0" adds group separators and no decimals, so 12345 shows as 12,345 under a culture
            // that uses commas.
            string valueString = Value.ToString("n0");
		    SizeF size = gr.MeasureString(valueString, listBox.NameFont);

		    // The value's right edge sits 4 pixels in from the row's right edge.
		    gr.DrawString(valueString, listBox.NameFont, br, x- (int)size.Width, drawRect.Top + DeviceInfo.Scale(listBox.Row1));
		}
	}
}
