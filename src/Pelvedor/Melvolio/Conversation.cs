using System;
using System.Collections.Generic;
using System.IO;
using System.Text;
using System.Xml;
using System.Xml.Serialization;

namespace Pelvedor.Melvolio
{
    /// <summary>
    /// The chat messages exchanged with one other party, oldest first. Saved to its own file in
    /// the conversations folder; the file keeps each message's read state.
    /// </summary>
    public class Conversation
    {
        private readonly Device otherParty;
        private readonly List<ChatMessage> items = new List<ChatMessage>();

        public Conversation(Device otherParty)
        {
            this.otherParty = otherParty;
        }

        public Device OtherParty
        {
            get { return otherParty; }
        }

        /// <summary>
        /// A copy of the messages, oldest first.
        /// </summary>
        public List<ChatMessage> Items
        {
            get
            {
                lock (items)
                {
                    return new List<ChatMessage>(items);
                }
            }
        }

        /// <summary>
        /// The newest message, or null when there is none.
        /// </summary>
        public ChatMessage MostRecentItem
        {
            get
            {
                lock (items)
                {
                    return items.Count == 0 ? null : items[items.Count - 1];
                }
            }
        }

        /// <summary>
        /// Incoming messages not yet shown to the user.
        /// </summary>
        public int NumberOfUnreadItems
        {
            get
            {
                int n = 0;
                foreach (ChatMessage msg in Items)
                {
                    if (msg.Incoming && !msg.IsRead)
                    {
                        n++;
                    }
                }
                return n;
            }
        }

        /// <summary>
        /// Adds the message in time order. A message already held, by id or by content, is not
        /// added again and gives false. An incoming message names its sender when the device has
        /// no name of its own.
        /// </summary>
        public bool AddItem(ChatMessage msg)
        {
            lock (items)
            {
                foreach (ChatMessage held in items)
                {
                    if ((msg.Id != null && held.Id == msg.Id) || held.Equals(msg))
                    {
                        return false;
                    }
                }
                int i = items.Count;
                while (i > 0 && items[i - 1].When > msg.When)
                {
                    i--;
                }
                items.Insert(i, msg);
            }
            if (msg.Incoming && !String.IsNullOrEmpty(msg.FromName) && otherParty.Name == otherParty.Address)
            {
                otherParty.Name = msg.FromName;
            }
            return true;
        }

        internal static string Folder
        {
            get
            {
                string folder = Path.Combine(Settings.AppDataFolder, "conversations");
                Directory.CreateDirectory(folder);
                return folder;
            }
        }

        /// <summary>
        /// Writes the conversation to conversations/&lt;address&gt;.xml: the other party's address
        /// and name, then each message with its read state.
        /// </summary>
        public void Save()
        {
            XmlWriterSettings xs = new XmlWriterSettings();
            xs.Encoding = Encoding.UTF8;
            xs.Indent = true;
            // The declaration is kept so that ChatMessage.WriteXml writes the read state.
            xs.OmitXmlDeclaration = false;
            lock (items)
            {
                using (XmlWriter writer = XmlWriter.Create(Path.Combine(Folder, otherParty.Address + ".xml"), xs))
                {
                    writer.WriteStartElement("conversation");
                    writer.WriteAttributeString("a", otherParty.Address);
                    writer.WriteAttributeString("n", otherParty.Name);
                    XmlSerializer ser = new XmlSerializer(typeof(ChatMessage));
                    foreach (ChatMessage msg in items)
                    {
                        ser.Serialize(writer, msg);
                    }
                    writer.WriteEndElement();
                }
            }
        }

        /// <summary>
        /// Reads a saved conversation; its other party is taken from, or added to,
        /// Program.Devices.
        /// </summary>
        internal static Conversation Load(string fileName)
        {
            Conversation conversation = null;
            using (XmlReader reader = XmlReader.Create(fileName))
            {
                XmlSerializer ser = new XmlSerializer(typeof(ChatMessage));
                while (reader.Read())
                {
                    if (reader.NodeType != XmlNodeType.Element)
                    {
                        continue;
                    }
                    if (reader.Name == "conversation")
                    {
                        conversation = new Conversation(Program.Devices.AddOrMerge(new Device(reader["a"], reader["n"])));
                    }
                    else if (reader.Name == "m" && conversation != null)
                    {
                        conversation.AddItem((ChatMessage)ser.Deserialize(reader));
                    }
                }
            }
            return conversation;
        }
    }
}
