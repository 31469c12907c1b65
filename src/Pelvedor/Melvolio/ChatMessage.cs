/*
 * Models a chat message that moves in two forms: a signed, tab-separated text line and a set of
 * XML attributes for storage. ToString builds the line, and ReadFromText parses one back, keeping
 * it only if the signature in its seventh field matches one recomputed from the rebuilt line.
 * WriteXml and ReadXml map the same fields to short attribute names and fill in defaults for
 * anything missing. Incoming compares the destination with the local Bluetooth address, and Image
 * caches a bubble bitmap chosen by that direction.
 */
using System;
using System.Drawing;
using System.Xml;
using System.Xml.Serialization;
using System.Text;
using System.Security.Cryptography;

namespace Pelvedor.Melvolio
{
    [XmlRoot("m")]
    public class ChatMessage : MelvolioMessage
    {
	    private Bitmap image;

	    private DateTime when;
		private string text;
		private string fromName;
		private bool isRead;
		private string fromAddress;
	    private string id;

		public ChatMessage()
		{
		}

		public ChatMessage(DateTime dt, string text, string fromAddress, string toAddress, string id)
            : base(toAddress)
		{
			this.When = dt;
			this.Text = text;
			this.FromAddress = fromAddress;
			this.IsRead = false;
		    this.Id = id;
		}

        public ChatMessage(DateTime dt, string text, string fromAddress, string toAddress, string id, string name)
            : base(toAddress)
		{
			this.When = dt;
			this.Text = text;
			this.FromAddress = fromAddress;
			this.IsRead = false;
		    this.Id = id;
			this.FromName = name;
		}

		public bool Incoming
		{
			// True when this message's destination, the DeviceAddress given to the base
			// constructor, is the local Bluetooth address.
			get { return this.DeviceAddress == Program.BluetoothAddress; }
		}

		public DateTime When
		{
			get { return when; }
			set { when = value; }
		}

		public string Text
		{
			get { return text; }
			set { text = value; }
		}

		public string FromName
		{
			get { return fromName; }
			set { fromName = value; }
		}

		public bool IsRead
		{
			get { return isRead; }
			set { isRead = value; }
		}

		public string FromAddress
		{
			get { return fromAddress; }
			set { fromAddress = value; }
		}

	    public string Id
	    {
	        get { return id; }
	        set { id = value; }
	    }

	    public Bitmap Image
		{
			get {
				// The bitmap is fetched once and cached, so it does not follow later changes to
				// DeviceAddress.
				if (image == null)
					image = this.Incoming ? BackgroundBitmap.GetBitmap("right") : BackgroundBitmap.GetBitmap("left");

				return image;
			}
		}

		/// <summary>
		/// Tab-separated: "m", time to the second, text (escaped), id, to-address, from-address.
		/// ReadFromText signs exactly this string.
		/// </summary>
		public override string ToString()
		{
			return string.Format("m\t{0:yyyyMMddHHmmss}\t{1}\t{2}\t{3}\t{4}", When, Escape(Text), Id, DeviceAddress, FromAddress);
		}

        public override string HashString
        {
            get
            {
               // Joins destination, sender, text and id with no separators, skipping any that are
               // null, then appends the time to the second.
               StringBuilder str = new StringBuilder();
                if(this.DeviceAddress != null)
                    str.Append(DeviceAddress);
                if(this.FromAddress != null)
                    str.Append(FromAddress);
                if(this.Text != null)
                    str.Append(Text);
                if(this.Id != null)
                    str.Append(Id);
                str.Append(When.ToString("yyyy-MM-ddTHH:mm:ss"));

                return str.ToString();
            }
        }

        public static MelvolioMessage ReadFromText(string data)
        {
            try
            {
                ChatMessage m = new ChatMessage();

                // Fields are read by fixed position 1 to 5, and field 0 is not checked. A line
                // with fewer than six fields throws, and the catch below turns that into null.
                string[] parts = data.Split('\t');
                m.when = DateTime.ParseExact(parts[1], "yyyyMMddHHmmss", null);
                m.text = Unescape(parts[2]);
                m.id = parts[3];
                m.DeviceAddress = parts[4];
                m.FromAddress = parts[5];
                // A missing seventh field becomes an empty hash, which is compared like any other
                // value.
                string hash = (parts.Length > 6) ? parts[6] : "";

            // The signature is recomputed over ToString of the rebuilt message, so the time counts
            // only to the second and the text goes back through Escape.
            if (hash != MelvolioComms.SignPayload(m.ToString()))
                return null;
            else
                return m;
            }
            catch
            {
                // Bad dates, short lines and any other exception give null, the same result as a
                // signature mismatch.
                return null;
            }
        }

        public override void WriteXml(XmlWriter wtr)
		{

		    // The read flag "r" is written only when the writer's settings keep the XML
		    // declaration; ReadXml treats a missing "r" as unread.
		    bool keepsDeclaration = !wtr.Settings.OmitXmlDeclaration;
            if(keepsDeclaration)
                wtr.WriteAttributeString("r", IsRead ? "1" : "0");
			wtr.WriteAttributeString("h", this.DeviceAddress);
			wtr.WriteAttributeString("f", this.FromAddress);
			wtr.WriteAttributeString("t", this.Text);
			wtr.WriteAttributeString("i", this.Id);
            wtr.WriteAttributeString("w", this.When.ToString("yyyy-MM-ddTHH:mm:ss"));
			if (!string.IsNullOrEmpty(FromName))
				wtr.WriteAttributeString("n", this.FromName);
		}

		public override void ReadXml(XmlReader rdr)
		{
			this.DeviceAddress = rdr["h"];
			this.FromAddress = rdr["f"];

			// A missing "h" makes Incoming true for this message, because DeviceAddress then
			// equals the local address.
			if (this.DeviceAddress == null)
				this.DeviceAddress = Program.BluetoothAddress;      // compatibility with the old message format

			this.Text = rdr["t"];
			this.FromName = rdr["n"];
            this.Id = rdr["i"];
			string wStr =  rdr["w"];

		    try
		    {
		        // A missing "r" yields null, which is not "1", so IsRead becomes false.
		        IsRead = rdr["r"] == "1";
		    }
		    catch (Exception)
		    {
		        IsRead = false;
		    }

		    try
		    {
		        // Only the first 19 characters, the yyyy-MM-ddTHH:mm:ss part, are parsed exactly,
		        // so fractional seconds or a zone suffix are dropped. Shorter strings fall back to
		        // DateTime.Parse.
		        this.When = wStr.Length >= 19
                    ? DateTime.ParseExact(wStr.Substring(0, 19), "yyyy-MM-ddTHH:mm:ss", null)
                    : DateTime.Parse(wStr);
		    }
		    catch
		    {
		        // A null or unparsable "w" leaves the message stamped with the current UTC time.
		        When = DateTime.UtcNow;
		    }
		}
	}
}
