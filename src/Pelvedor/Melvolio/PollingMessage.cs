using System;
using System.Xml;
using System.Xml.Serialization;

namespace Pelvedor.Melvolio
{
    /// <summary>
    /// Asks the server for the chat messages newer than the newest one received from it.
    /// Serialized as element "q".
    /// </summary>
    [XmlRoot("q")]
    public class PollingMessage : MelvolioMessage
    {
        private DateTime latestMessageReceivedFromServer;

        public PollingMessage()
        {
        }

        public PollingMessage(DateTime latestMessageReceivedFromServer)
        {
            this.latestMessageReceivedFromServer = latestMessageReceivedFromServer;
        }

        public override string HashString
        {
            get { return "q" + latestMessageReceivedFromServer.ToString("yyyy-MM-ddTHH:mm:ss"); }
        }

        public override void WriteXml(XmlWriter wtr)
        {
            wtr.WriteAttributeString("w", latestMessageReceivedFromServer.ToString("yyyy-MM-ddTHH:mm:ss"));
        }

        public override void ReadXml(XmlReader rdr)
        {
            latestMessageReceivedFromServer = ReadTime(rdr["w"]);
        }
    }
}
