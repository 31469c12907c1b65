using System;
using System.Globalization;
using System.Xml;
using System.Xml.Serialization;

namespace Pelvedor.Melvolio
{
    /// <summary>
    /// One device seen at a place and time. Serialized as element "s"; DeviceAddress is the device
    /// seen. Sightings made here are this phone's own; those read from the server were reported
    /// by someone else.
    /// </summary>
    [XmlRoot("s")]
    public class Sighting : MelvolioMessage
    {
        private DateTime when;
        private string location;
        private string operatorName;
        private string cellId;
        private int cod;
        private string name;
        private bool requestProfile;
        private bool seenByMe;

        public Sighting()
        {
        }

        public Sighting(string address, DateTime when, string location, string operatorName, string cellId, int cod, string name)
            : base(address)
        {
            this.when = when;
            this.location = location;
            this.operatorName = operatorName;
            this.cellId = cellId;
            this.cod = cod;
            this.name = name;
            this.seenByMe = true;
        }

        public DateTime When
        {
            get { return when; }
        }

        public string Location
        {
            get { return location; }
        }

        public string Name
        {
            set { name = value; }
        }

        /// <summary>
        /// Asks the server to answer with the seen device's profile.
        /// </summary>
        public bool RequestProfile
        {
            set { requestProfile = value; }
        }

        internal bool SeenByMe
        {
            get { return seenByMe; }
        }

        public override string HashString
        {
            get { return String.Format("{0}{1:yyyy-MM-ddTHH:mm:ss}{2}", DeviceAddress, when, location); }
        }

        /// <summary>
        /// Tab-separated: "s", address, time to the second, location, operator, cell id, class of
        /// device, name, and "1" when a profile is requested.
        /// </summary>
        public override string ToString()
        {
            return String.Format("s\t{0}\t{1:yyyyMMddHHmmss}\t{2}\t{3}\t{4}\t{5}\t{6}\t{7}", DeviceAddress, when, Escape(location),
                Escape(operatorName), Escape(cellId), cod, Escape(name), requestProfile ? "1" : "0");
        }

        /// <summary>
        /// Null on a bad signature, too few fields, or a bad time or class of device.
        /// </summary>
        public static MelvolioMessage ReadFromText(string data)
        {
            try
            {
                string[] parts = SignedFields(data);
                if (parts == null)
                {
                    return null;
                }
                Sighting s = new Sighting(parts[1], DateTime.ParseExact(parts[2], "yyyyMMddHHmmss", null), Unescape(parts[3]),
                    Unescape(parts[4]), Unescape(parts[5]), int.Parse(parts[6]), Unescape(parts[7]));
                s.requestProfile = parts[8] == "1";
                return s;
            }
            catch
            {
                return null;
            }
        }

        public override void WriteXml(XmlWriter wtr)
        {
            wtr.WriteAttributeString("h", DeviceAddress);
            wtr.WriteAttributeString("w", when.ToString("yyyy-MM-ddTHH:mm:ss"));
            wtr.WriteAttributeString("l", location);
            wtr.WriteAttributeString("o", operatorName);
            wtr.WriteAttributeString("c", cellId);
            wtr.WriteAttributeString("d", cod.ToString(CultureInfo.InvariantCulture));
            wtr.WriteAttributeString("n", name);
            if (requestProfile)
            {
                wtr.WriteAttributeString("r", "1");
            }
        }

        public override void ReadXml(XmlReader rdr)
        {
            DeviceAddress = rdr["h"];
            when = ReadTime(rdr["w"]);
            location = rdr["l"];
            operatorName = rdr["o"];
            cellId = rdr["c"];
            int.TryParse(rdr["d"], out cod);
            name = rdr["n"];
            requestProfile = rdr["r"] == "1";
            seenByMe = false;
        }
    }
}
