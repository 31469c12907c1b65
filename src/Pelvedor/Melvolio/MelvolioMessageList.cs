/*
 * Holds a batch of sightings, profiles and chat messages exchanged with the server as one msgs XML
 * element, and applies that batch to the program's state. ReadXml fills the list from server XML.
 * It also derives the server clock offset and the newest message time on the server, and may
 * trigger an immediate exchange when that time is ahead of what was received. WriteXml produces
 * the outgoing form with id, date and an optional hash. Process then routes each item to its
 * device or conversation and raises NewMessage for chat messages that were newly added.
 */
using System;
using System.Collections.Generic;
using System.Text;
using System.Xml;
using System.Xml.Serialization;
using System.Security.Cryptography;
using System.Globalization;

namespace Pelvedor.Melvolio
{
	[XmlRoot("msgs")]
	public class MelvolioMessageList : List<MelvolioMessage>, IXmlSerializable
	{
		#region Properties
		private string vId;
		public string Id
		{
			get { return vId; }
			set { vId = value; }
		}

		private string vDateString;
		public string DateString
		{
			get { return vDateString; }
			set { vDateString = value; }
		}

		private string vClientVersion;
		public string ClientVersion
		{
			get { return vClientVersion; }
			set { vClientVersion = value; }
		}

		private bool vIncludeHash;
		public bool IncludeHash
		{
			get { return vIncludeHash; }
			set { vIncludeHash = value; }
		}

		private string vAuthToken;
		public string AuthToken
		{
			get { return vAuthToken; }
			set { vAuthToken = value; }
		}

		/// <summary>
		/// Concatenates Id, DateString and AuthToken, where a null part adds nothing. It hashes the
		/// ASCII bytes with SHA-1 and returns the 20-byte digest as 28 Base64 characters, so equal
		/// inputs always give the same string.
		/// </summary>
		public string HashString
		{
			get
			{
				StringBuilder text = new StringBuilder();
				text.Append(this.Id);
				text.Append(this.DateString);
				text.Append(this.AuthToken);
				SHA1 sha1 = SHA1.Create();
				byte[] hash = sha1.ComputeHash(Encoding.ASCII.GetBytes(text.ToString()));

				return Convert.ToBase64String(hash);
			}
		}
		#endregion

		#region IXmlSerializable Members

		public System.Xml.Schema.XmlSchema GetSchema() { return null; }

		public void ReadXml(XmlReader rdr)
		{
			DateTime whenServerSent;
			try
			{
				// Attributes are read while the reader still sits on the root element, before the
				// loop moves it away. The server time is taken as UTC, so the offset is server
				// minus local: server 12:00:05 against local 12:00:00 gives +5 seconds. A missing
				// or badly formed dt leaves the offset at zero.
				DateString = rdr["dt"];
				whenServerSent = DateTime.ParseExact(DateString, "yyyy-MM-ddTHH:mm:ss", null, System.Globalization.DateTimeStyles.AssumeUniversal).ToUniversalTime();
				Program.ServerToClientOffset = whenServerSent - DateTime.UtcNow;
			}
			catch (Exception)
			{ Program.ServerToClientOffset = TimeSpan.Zero; }

			ClientVersion = rdr["v"];

			string when = rdr["m"];

			XmlSerializer ser = null;

			// Each s, p or m element is deserialized as a Sighting, Profile or ChatMessage, and
			// Deserialize consumes the whole element. Any other node clears the serializer, so
			// nothing is added for it.
			while (rdr.Read())
			{
				if (rdr.NodeType == XmlNodeType.Element && rdr.Name == "s")
				{
					if (ser == null || ser.GetType() != typeof(Sighting))
					{
						ser = new XmlSerializer(typeof(Sighting));
					}
				}

				else if (rdr.NodeType == XmlNodeType.Element && rdr.Name == "p")
				{
					if (ser == null || ser.GetType() != typeof(Profile))
					{
						ser = new XmlSerializer(typeof(Profile));
					}
				}
				else if (rdr.NodeType == XmlNodeType.Element && rdr.Name == "m")
				{
					if (ser == null || ser.GetType() != typeof(ChatMessage))
					{
						ser = new XmlSerializer(typeof(ChatMessage));
					}
				}
				else
				{
					ser = null;
				}

				if (ser != null)
				{
					Add((MelvolioMessage)ser.Deserialize(rdr));
				}
			}

			// The m attribute is the newest message time on the server. When it is later than the
			// newest message already received, CommsNow is called to fetch the rest at once.
			if (!string.IsNullOrEmpty(when))
			{
				Settings.LatestMessageOnServer = DateTime.ParseExact(when, "yyyy-MM-ddTHH:mm:ss", null, System.Globalization.DateTimeStyles.None);
				Trace.Write("Received data from server, latest message {0}", Settings.LatestMessageOnServer);

				if (Settings.LatestMessageOnServer > Settings.LatestMessageReceivedFromServer)
				{
					Trace.Write("asking for messages urgent {0}", Settings.LatestMessageOnServer);
					Program.CommsNow();
				}
			}
		}

		public void WriteXml(XmlWriter wtr)
		{
			// Holds a lock on the list itself while writing attributes and items. The ha attribute
			// is written only when IncludeHash is set. Each item gets a serializer for its runtime
			// type, so each subclass writes its own element.
			lock (this)
			{
				wtr.WriteAttributeString("id", Id);
				wtr.WriteAttributeString("dt", DateString);

				if (IncludeHash)
				{
					wtr.WriteAttributeString("ha", HashString);
				}

				XmlSerializer ser;
				foreach (MelvolioMessage thing in this)
				{
					ser = new XmlSerializer(thing.GetType());
					ser.Serialize(wtr, thing);
				}
			}
		}
		#endregion

		#region New Messages
		public static event EventHandler<ChatMessageEventArgs> NewMessage;
		/// <summary>
		/// Raises NewMessage with a null sender, and does nothing when no handler is attached.
		/// </summary>
		public static void OnNewMessage(ChatMessage msg)
		{
			if (NewMessage != null)
			{
				NewMessage(null, new ChatMessageEventArgs(msg));
			}
		}
		#endregion

		/// <summary>
		/// Sightings and profiles whose DeviceAddress is not a known device are skipped. A profile
		/// either fills a missing one or is copied into the existing object, and any exception
		/// there is only traced.
		/// </summary>
		public void Process(bool fromServer)
		{
			foreach (MelvolioMessage thing in this)
			{
				if (thing is Sighting)
				{
					var device = Program.Devices[thing.DeviceAddress];
					if (device != null)
					{
						device.AddLastSeen(thing as Sighting);
					}
				}

				if (thing is Profile)
				{
					Device dev = Program.Devices[thing.DeviceAddress];

					try
					{
						if (dev != null)
						{
							if (dev.Profile == null)
							{
								dev.Profile = thing as Profile;
							}
							else
							{
								dev.Profile.CopyFrom(thing as Profile);
							}
						}
					}
					catch (Exception ex)
					{
						Trace.Write("exception while processing profile: {0}", ex);
					}
				}

				if (thing is ChatMessage)
				{
					ChatMessage msg = (ChatMessage)thing;

					// we got a message so that is the last time we chatted
					Settings.LastChatMessage = Program.MelvolioTime;

					// Only messages from the server move the received high-water mark, and only
					// forward; ReadXml compares the server's newest time against it.
					if (fromServer)
					{
						if (msg.When > Settings.LatestMessageReceivedFromServer)
						{
							Settings.LatestMessageReceivedFromServer = msg.When;
						}
					}

					Device fromDevice = Program.Devices.AddOrMerge(new Device(msg.FromAddress));

					if (fromDevice != null)
					{
						Conversation conversation = ConversationList.GetConversation(fromDevice);
						if (conversation != null)
						{
							// Saving and raising the event happen only when AddItem returns true.
							if (conversation.AddItem(msg))
							{
								conversation.Save();

								OnNewMessage(msg);
							}
						}
					}
				}
			}
		}
	}
}
