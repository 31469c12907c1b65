/*
 * Holds the user's settings and own profile in static fields, which keep their defaults until Init
 * reads an XML file in a Melvolio folder under the user's personal folder. Init reads the scalar
 * settings from the root element's attributes and takes a child element named p as the profile.
 * Save writes the same attributes and then serializes the profile as a child. The two must agree
 * on attribute names and formats, so a change to one needs the same change in the other.
 */
using System;
using System.Drawing;
using System.Globalization;
using System.IO;
using System.Text;
using System.Xml;
using System.Xml.Serialization;

namespace Pelvedor.Melvolio
{
    /// <summary>
    /// The user's settings and own profile, kept in settings.xml in the app data folder. Init
    /// loads them and Save writes them back.
    /// </summary>
    public static class Settings
    {
        private const string settingsFile = "settings.xml";
        /// <summary>
        /// Used for all three stored times in both directions. It keeps whole seconds, so fractions
        /// are lost on a round trip, and DateTime.MinValue is written as 0001-01-01T00:00:00.
        /// </summary>
        private const string timeFormat = "yyyy-MM-ddTHH:mm:ss";

        private static Profile profile;
        private static string location = "";
        private static TimeSpan scanDuration = new TimeSpan(0, 5, 0);
        private static bool useComms = true;
        private static bool manuallyTurnedCommsOff;
        private static DateTime lastChatMessage = DateTime.MinValue;
        private static DateTime latestMessageOnServer = DateTime.MinValue;
        private static DateTime latestMessageReceivedFromServer = DateTime.MinValue;
        private static string clientVersionAvailableForDownload;
        private static DateTime lastUserInteraction = DateTime.MinValue;

        /// <summary>
        /// The Melvolio folder in the user's home; created on first use.
        /// </summary>
        public static string AppDataFolder
        {
            get
            {
                string folder = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.Personal), "Melvolio");
                // CreateDirectory does nothing when the folder already exists, so every read makes
                // sure the folder is there before a file in it is opened.
                Directory.CreateDirectory(folder);
                return folder;
            }
        }

        /// <summary>
        /// The phone keeps its data connection; whether the app uses it is UseComms.
        /// </summary>
        public static bool HasComms
        {
            get { return true; }
        }

        public static bool UseComms
        {
            get { return useComms; }
            set { useComms = value; }
        }

        /// <summary>
        /// Remembers that the user, not the app, switched the network off.
        /// </summary>
        public static bool ManuallyTurnedCommsOff
        {
            set { manuallyTurnedCommsOff = value; }
        }

        /// <summary>
        /// The client version the server last advertised.
        /// </summary>
        public static string ClientVersionAvailableForDownload
        {
            get { return clientVersionAvailableForDownload; }
            set { clientVersionAvailableForDownload = value; }
        }

        public static Size DefaultSize
        {
            get { return new Size(96, 96); }
        }

        public static DateTime LastChatMessage
        {
            get { return lastChatMessage; }
            set { lastChatMessage = value; }
        }

        public static DateTime LatestMessageOnServer
        {
            get { return latestMessageOnServer; }
            set { latestMessageOnServer = value; }
        }

        public static DateTime LatestMessageReceivedFromServer
        {
            get { return latestMessageReceivedFromServer; }
            set { latestMessageReceivedFromServer = value; }
        }

        public static string Location
        {
            get { return location; }
            set { location = value; }
        }

        public static TimeSpan ScanDuration
        {
            get { return scanDuration; }
            set { scanDuration = value; }
        }

        /// <summary>
        /// The user's own profile, addressed to this phone.
        /// </summary>
        public static Profile Profile
        {
            get
            {
                if (profile == null)
                {
                    // Created on first read when Init loaded none, so Save always has a profile to
                    // write.
                    profile = new Profile(Program.BluetoothAddress, "", null);
                }
                return profile;
            }
        }

        public static void MarkUserInteraction()
        {
            lastUserInteraction = DateTime.Now;
        }

        /// <summary>
        /// Seconds since the last MarkUserInteraction; very large before the first.
        /// </summary>
        public static double LastUserInteractionSeconds
        {
            // While lastUserInteraction is still DateTime.MinValue, the result spans back to year
            // 1, so any check against a small number of seconds treats the user as idle.
            get { return (DateTime.Now - lastUserInteraction).TotalSeconds; }
        }

        /// <summary>
        /// Loads settings.xml when it exists; a missing or unreadable file leaves the defaults.
        /// </summary>
        public static void Init()
        {
            string fileName = Path.Combine(AppDataFolder, settingsFile);
            if (!File.Exists(fileName))
            {
                return;
            }
            try
            {
                using (XmlReader reader = XmlReader.Create(fileName))
                {
                    // Moves to the root element so that the indexer reads that element's
                    // attributes.
                    reader.MoveToContent();
                    location = reader["location"] ?? "";
                    // A missing or unparsable attribute throws into the catch. Fields read before
                    // it keep their new values; later ones keep their defaults, and so does the
                    // profile.
                    scanDuration = TimeSpan.FromSeconds(double.Parse(reader["scan"], CultureInfo.InvariantCulture));
                    // Any value other than "1", including a missing attribute, reads as false.
                    useComms = reader["useComms"] == "1";
                    manuallyTurnedCommsOff = reader["commsOff"] == "1";
                    lastChatMessage = DateTime.ParseExact(reader["lastChat"], timeFormat, null);
                    latestMessageOnServer = DateTime.ParseExact(reader["latestOnServer"], timeFormat, null);
                    latestMessageReceivedFromServer = DateTime.ParseExact(reader["latestReceived"], timeFormat, null);
                    while (reader.Read())
                    {
                        // Deserialize consumes the whole p element before the loop reads on. If
                        // several p elements appear, the last one becomes the profile.
                        if (reader.NodeType == XmlNodeType.Element && reader.Name == "p")
                        {
                            profile = (Profile)new XmlSerializer(typeof(Profile)).Deserialize(reader);
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                Trace.Write("Failed to load settings {0}", ex);
            }
        }

        public static void Save()
        {
            XmlWriterSettings xs = new XmlWriterSettings();
            xs.Encoding = Encoding.UTF8;
            xs.Indent = true;
            // Replaces any existing file. An exception here propagates to the caller, unlike in
            // Init.
            using (XmlWriter writer = XmlWriter.Create(Path.Combine(AppDataFolder, settingsFile), xs))
            {
                writer.WriteStartElement("settings");
                writer.WriteAttributeString("location", location);
                // Stored as total seconds in the invariant culture: five minutes becomes "300",
                // which Init parses back with the same culture.
                writer.WriteAttributeString("scan", scanDuration.TotalSeconds.ToString(CultureInfo.InvariantCulture));
                writer.WriteAttributeString("useComms", useComms ? "1" : "0");
                writer.WriteAttributeString("commsOff", manuallyTurnedCommsOff ? "1" : "0");
                writer.WriteAttributeString("lastChat", lastChatMessage.ToString(timeFormat));
                writer.WriteAttributeString("latestOnServer", latestMessageOnServer.ToString(timeFormat));
                writer.WriteAttributeString("latestReceived", latestMessageReceivedFromServer.ToString(timeFormat));
                // Written after all attributes, because XmlWriter allows no attribute once child
                // content has started. Reading the Profile property rather than the field writes a
                // default profile when none was loaded.
                new XmlSerializer(typeof(Profile)).Serialize(writer, Profile);
                writer.WriteEndElement();
            }
        }
    }
}
