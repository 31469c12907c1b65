using System;
using System.IO;
using System.Text;
using System.Xml;
using System.Xml.Schema;
using System.Xml.Serialization;

namespace Pelvedor.Melvolio
{
    /// <summary>
    /// Base of everything exchanged with the app server. Each message is one XML element with
    /// single-letter attributes, and one signed tab-separated line in the comms queue files. The
    /// first field of a line names the kind: "m" chat, "s" sighting, "p" profile.
    /// </summary>
    public abstract class MelvolioMessage : IXmlSerializable
    {
        private string deviceAddress;

        protected MelvolioMessage()
        {
        }

        protected MelvolioMessage(string deviceAddress)
        {
            this.DeviceAddress = deviceAddress;
        }

        /// <summary>
        /// The device the message is about or addressed to.
        /// </summary>
        public string DeviceAddress
        {
            get { return deviceAddress; }
            set { deviceAddress = value; }
        }

        /// <summary>
        /// Identifies the message's content; equal hashes mean the same message.
        /// </summary>
        public abstract string HashString { get; }

        #region IXmlSerializable Members

        public XmlSchema GetSchema()
        {
            return null;
        }

        /// <summary>
        /// Reads the attributes of the element the reader is on and leaves the reader there, so a
        /// list reading element after element moves on itself.
        /// </summary>
        public abstract void ReadXml(XmlReader rdr);

        public abstract void WriteXml(XmlWriter wtr);

        #endregion

        public override bool Equals(object obj)
        {
            MelvolioMessage other = obj as MelvolioMessage;
            return other != null && other.GetType() == this.GetType() && other.HashString == this.HashString;
        }

        public override int GetHashCode()
        {
            return HashString.GetHashCode();
        }

        /// <summary>
        /// Writes the ToString line followed by a tab and its signature.
        /// </summary>
        public void WriteText(TextWriter sw)
        {
            string line = this.ToString();
            sw.WriteLine("{0}\t{1}", line, MelvolioComms.SignPayload(line));
        }

        /// <summary>
        /// Null for an empty line, an unknown kind, or a line that fails its signature check.
        /// </summary>
        public static MelvolioMessage ReadText(string line)
        {
            if (String.IsNullOrEmpty(line))
            {
                return null;
            }
            switch (line.Split('\t')[0])
            {
                case "m":
                    return ChatMessage.ReadFromText(line);
                case "s":
                    return Sighting.ReadFromText(line);
                case "p":
                    return Profile.ReadFromText(line);
            }
            return null;
        }

        /// <summary>
        /// The fields of a signed line without its signature, or null when the last field does
        /// not sign the rest.
        /// </summary>
        protected static string[] SignedFields(string line)
        {
            int tab = line.LastIndexOf('\t');
            if (tab < 0 || line.Substring(tab + 1) != MelvolioComms.SignPayload(line.Substring(0, tab)))
            {
                return null;
            }
            return line.Substring(0, tab).Split('\t');
        }

        /// <summary>
        /// Keeps a text field on one line: backslash, tab and line breaks are written as escapes.
        /// </summary>
        protected static string Escape(string value)
        {
            if (value == null)
            {
                return "";
            }
            return value.Replace("\\", "\\\\").Replace("\t", "\\t").Replace("\r", "\\r").Replace("\n", "\\n");
        }

        protected static string Unescape(string value)
        {
            StringBuilder sb = new StringBuilder(value.Length);
            for (int i = 0; i < value.Length; i++)
            {
                char c = value[i];
                if (c == '\\' && i + 1 < value.Length)
                {
                    c = value[++i];
                    c = c == 't' ? '\t' : c == 'r' ? '\r' : c == 'n' ? '\n' : c;
                }
                sb.Append(c);
            }
            return sb.ToString();
        }

        /// <summary>
        /// Times travel as "yyyy-MM-ddTHH:mm:ss", the form ChatMessage uses. A missing or bad
        /// value reads as DateTime.MinValue.
        /// </summary>
        protected static DateTime ReadTime(string value)
        {
            DateTime dt;
            if (value == null || !DateTime.TryParseExact(value, "yyyy-MM-ddTHH:mm:ss", null, System.Globalization.DateTimeStyles.None, out dt))
            {
                return DateTime.MinValue;
            }
            return dt;
        }
    }
}
