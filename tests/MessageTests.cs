/*
 * Covers how chat messages, sightings and profiles survive the comms queue's text lines and the
 * server's XML answers. Each message writes itself as one signed, tab-separated line, and
 * MelvolioMessage.ReadText returns null for any line that fails its signature or parse. An answer
 * deserialized into a MelvolioMessageList also updates Program's clock offset, Settings'
 * latest-message time and the comms timer as a side effect of being read. Process then applies the
 * answer to Program.Devices and ConversationList. The header and Process tests change static
 * state, so the header test puts Program's comms timer back in a finally block.
 */
using System;
using System.Drawing;
using System.IO;
using System.Threading;
using System.Xml;
using System.Xml.Serialization;
using Pelvedor.Melvolio;
using Xunit;

namespace Melvolio.Tests
{
    public class MessageTests
    {
        /// <summary>
        /// XmlSerializer builds the whole list in one Deserialize call, so any header effects have
        /// already happened when this returns; that is why the header test asserts on Program and
        /// Settings after calls whose result it ignores.
        /// </summary>
        private static MelvolioMessageList ReadList(string xml)
        {
            // As MelvolioComms reads a server answer.
            XmlSerializer ser = new XmlSerializer(typeof(MelvolioMessageList));
            return (MelvolioMessageList)ser.Deserialize(XmlReader.Create(new StringReader(xml)));
        }

        /// <summary>
        /// The signature is computed over the payload alone. Signing a payload that was already
        /// edited isolates a parse failure in one field, while editing a line after signing must
        /// fail the signature check.
        /// </summary>
        private static string Signed(string payload)
        {
            return payload + "\t" + TestEnv.Call(typeof(MelvolioComms), "SignPayload", payload);
        }

        /// <summary>
        /// The comms queue file: each kind of message written as a signed line reads back whole,
        /// tabs and line breaks in its text included.
        /// </summary>
        [Fact]
        public void TextLinesRoundTripChatSightingAndProfile()
        {
            // Whole seconds and no fraction, so the round trip has to keep the time exactly.
            DateTime when = new DateTime(2024, 5, 15, 9, 30, 12);
            ChatMessage chat = new ChatMessage(when, "See you at 8?", TestEnv.MyAddress, "00AB00000201", "c-201");
            // The location holds a tab and the model a line break, the two characters that
            // separate fields and lines in the queue text, so both must come back unchanged.
            Sighting sighting = new Sighting("00AB00000202", when, "The Crown\tbeer garden", "Example Mobile", "234:15:4021:28771", 5898764, "Nokia\nN95");
            sighting.RequestProfile = true;
            // A 4x3 image with one red pixel lets the read-back photo be checked for both its size
            // and a known pixel.
            Bitmap photo = new Bitmap(4, 3);
            photo.SetPixel(1, 2, Color.Red);
            Profile profile = new Profile("00AB00000203", "Pat", null);
            profile.Age = 31;
            profile.Gender = "Female";
            // A backslash sits beside the tab and line break, so however the separators are
            // written, a literal backslash must still read back as one.
            profile.Tags = "music\tfilms\nC:\\jazz";
            profile.Photo = photo;

            // All three go into one writer, as into the queue file, so each WriteText must end its
            // own line for ReadLine to split them apart.
            StringWriter queue = new StringWriter();
            chat.WriteText(queue);
            sighting.WriteText(queue);
            profile.WriteText(queue);
            StringReader lines = new StringReader(queue.ToString());

            // ReadText returns the base type, so this cast throws if the line's kind comes back as
            // the wrong message class.
            ChatMessage chatRead = (ChatMessage)MelvolioMessage.ReadText(lines.ReadLine());
            Assert.Equal(chat.ToString(), chatRead.ToString());
            // The two are distinct objects, so this passes only if ChatMessage compares by value
            // rather than by reference.
            Assert.Equal(chat, chatRead);

            Sighting sightingRead = (Sighting)MelvolioMessage.ReadText(lines.ReadLine());
            Assert.Equal(sighting.ToString(), sightingRead.ToString());
            Assert.Equal("The Crown\tbeer garden", sightingRead.Location);

            Profile profileRead = (Profile)MelvolioMessage.ReadText(lines.ReadLine());
            Assert.Equal("Pat", profileRead.Name);
            Assert.Equal(31, profileRead.Age);
            Assert.Equal("Female", profileRead.Gender);
            Assert.Equal("music\tfilms\nC:\\jazz", profileRead.Tags);
            Assert.Equal(new Size(4, 3), profileRead.Photo.Size);
            Assert.Equal(Color.Red.ToArgb(), profileRead.Photo.GetPixel(1, 2).ToArgb());
            // Exactly three lines were written; a line break in any text that was not escaped
            // would leave a further line here.
            Assert.Null(lines.ReadLine());
        }

        /// <summary>
        /// A queue line that was tampered with, cut short or carries a bad time or number is
        /// dropped, as are empty lines and unknown kinds.
        /// </summary>
        [Fact]
        public void ReadTextDropsBadLines()
        {
            StringWriter queue = new StringWriter();
            new ChatMessage(new DateTime(2024, 5, 15, 9, 30, 12), "hi", TestEnv.MyAddress, "00AB00000211", "c-211").WriteText(queue);
            // Without the trailing line ending, the string is the bare line that ReadLine would
            // hand to ReadText.
            string chat = queue.ToString().TrimEnd('\n', '\r');
            Assert.NotNull(MelvolioMessage.ReadText(chat));

            // The text is changed after signing, so the signature no longer matches.
            Assert.Null(MelvolioMessage.ReadText(chat.Replace("\thi\t", "\tho\t")));
            // A chat line with too few fields and no signature.
            Assert.Null(MelvolioMessage.ReadText("m\t20240515093012\thi\tc-211"));
            // This edit is also made after signing, so the line is rejected for its signature as
            // well as for its time format.
            Assert.Null(MelvolioMessage.ReadText(chat.Replace("20240515093012", "2024-05-15 09:30")));

            // A minimal sighting of nine fields: kind, address, a yyyyMMddHHmmss time, location,
            // operator, an empty cell, 0, model and 0.
            string sighting = "s\t00AB00000212\t20240515093012\tPub\tExample Mobile\t\t0\tN95\t0";
            Assert.NotNull(MelvolioMessage.ReadText(Signed(sighting)));
            Assert.Null(MelvolioMessage.ReadText(Signed(sighting).Replace("Pub", "Bar")));
            // It is signed correctly but ends after the location, so only the missing fields can
            // cause the rejection.
            Assert.Null(MelvolioMessage.ReadText(Signed("s\t00AB00000212\t20240515093012\tPub")));
            // The edit is re-signed, so only the unreadable time can cause the rejection.
            Assert.Null(MelvolioMessage.ReadText(Signed(sighting.Replace("20240515093012", "yesterday"))));
            // The same applies to a non-numeric value in the number field.
            Assert.Null(MelvolioMessage.ReadText(Signed(sighting.Replace("\t0\tN95", "\tx\tN95"))));

            // A profile of eight fields: kind, address, name, age, gender, tags, an empty field
            // and 0.
            string profile = "p\t00AB00000213\tPat\t31\tFemale\tjazz\t\t0";
            Assert.NotNull(MelvolioMessage.ReadText(Signed(profile)));
            Assert.Null(MelvolioMessage.ReadText(Signed(profile).Replace("jazz", "rock")));
            Assert.Null(MelvolioMessage.ReadText(Signed("p\t00AB00000213\tPat\t31")));
            Assert.Null(MelvolioMessage.ReadText(Signed(profile.Replace("\t31\t", "\tthirty\t"))));

            // An empty line gives null rather than an exception.
            Assert.Null(MelvolioMessage.ReadText(""));
            Assert.Null(MelvolioMessage.ReadText(Signed("x\t00AB00000214")));
        }

        /// <summary>
        /// A server answer's header: dt sets the clock offset (zero when missing or bad), v the
        /// version on offer, and an m newer than the last message received calls comms at once.
        /// </summary>
        [Fact]
        public void ServerAnswerHeaderSetsOffsetVersionAndLatestMessage()
        {
            // Saved so the finally block can restore the real comms timer for later tests.
            System.Threading.Timer saved = TestEnv.Get<System.Threading.Timer>(typeof(Program), "timerComms");
            ManualResetEvent commsRun = new ManualResetEvent(false);
            // With both times infinite, this timer never fires on its own, so commsRun is set only
            // if the header code changes its due time.
            TestEnv.SetStatic(typeof(Program), "timerComms", new System.Threading.Timer(delegate { commsRun.Set(); }, null, Timeout.Infinite, Timeout.Infinite));
            try
            {
                // The format drops fractions of a second, so the offset comes out between about 4
                // and 5 s; for example, at 12:00:00.9 UTC the header reads 12:00:05 and the offset
                // is about 4.1 s. The range allows for that and for run time.
                string ahead = DateTime.UtcNow.AddSeconds(5).ToString("yyyy-MM-ddTHH:mm:ss");
                MelvolioMessageList list = ReadList("<msgs dt=\"" + ahead + "\" v=\"2.1.0.0\" />");
                Assert.InRange(Program.ServerToClientOffset.TotalSeconds, 3.5, 6);
                Assert.Equal("2.1.0.0", list.ClientVersion);

                // A day/month form that is not ISO is treated as bad, so the offset falls to zero
                // rather than keeping the earlier 5 s.
                ReadList("<msgs dt=\"15/05/2024 09:30\" />");
                Assert.Equal(TimeSpan.Zero, Program.ServerToClientOffset);
                // Made non-zero first, so the next check shows a missing dt resets the offset
                // rather than just leaving a zero.
                Program.ServerToClientOffset = TimeSpan.FromSeconds(5);
                ReadList("<msgs />");
                Assert.Equal(TimeSpan.Zero, Program.ServerToClientOffset);

                // The last message received is at 9:00, so an m of 8:00 is older and one of 10:00
                // is newer.
                Settings.LatestMessageReceivedFromServer = new DateTime(2024, 5, 15, 9, 0, 0);
                ReadList("<msgs m=\"2024-05-15T08:00:00\" />");
                Assert.Equal(new DateTime(2024, 5, 15, 8, 0, 0), Settings.LatestMessageOnServer);
                // The older m is still recorded, but the timer must not fire within 300 ms.
                Assert.False(commsRun.WaitOne(300));

                ReadList("<msgs m=\"2024-05-15T10:00:00\" />");
                Assert.Equal(new DateTime(2024, 5, 15, 10, 0, 0), Settings.LatestMessageOnServer);
                // The newer m triggers comms, and this waits up to 5 s for it.
                Assert.True(commsRun.WaitOne(5000));
            }
            finally
            {
                TestEnv.SetStatic(typeof(Program), "timerComms", saved);
            }
        }

        /// <summary>
        /// Message elements side by side, with or without white space between them, are all read
        /// in order.
        /// </summary>
        [Fact]
        public void ServerAnswerReadsEveryMessageElement()
        {
            // Some elements are directly adjacent and others are separated by a line break and
            // indentation, in the order s, p, m, s, p, so both layouts and the ordering are
            // checked.
            MelvolioMessageList list = ReadList("<msgs>"
                + "<s h=\"00AB00000221\" w=\"2024-05-15T09:30:12\" l=\"Pub\" /><p h=\"00AB00000221\" n=\"Pat\" a=\"31\" />"
                + "<m h=\"" + TestEnv.MyAddress + "\" f=\"00AB00000221\" t=\"hi\" i=\"c-221\" w=\"2024-05-15T09:31:00\" /><s h=\"00AB00000222\" w=\"2024-05-15T09:30:12\" />\n"
                + "  <p h=\"00AB00000222\" n=\"Sam\" />\n</msgs>");

            // Five elements give five items, with none skipped and none doubled.
            Assert.Equal(5, list.Count);
            Assert.Equal("Pub", ((Sighting)list[0]).Location);
            Assert.Equal("Pat", ((Profile)list[1]).Name);
            Assert.Equal("hi", ((ChatMessage)list[2]).Text);
            Assert.Equal("00AB00000222", ((Sighting)list[3]).DeviceAddress);
            Assert.Equal("Sam", ((Profile)list[4]).Name);
        }

        /// <summary>
        /// Applying a server answer: sightings only of known devices, a later profile copied into
        /// the one held, and a chat message filed under its sender and announced once.
        /// </summary>
        [Fact]
        public void ProcessAppliesSightingsProfilesAndChatMessages()
        {
            TestEnv.NewHome();
            const string known = "00AB00000231";
            const string unknown = "00AB00000232";
            const string sender = "00AB00000233";
            // Only the known address is added beforehand; the unknown address and the sender start
            // out absent from Program.Devices.
            Device device = Program.Devices.AddOrMerge(new Device(known));
            // Set earlier than the chat's 9:31, so the chat counts as newer than anything received
            // so far.
            Settings.LatestMessageReceivedFromServer = new DateTime(2024, 5, 15, 9, 0, 0);
            // The same element with the same id and time is added twice, so the answer carries a
            // duplicate chat.
            string chat = "<m h=\"" + TestEnv.MyAddress + "\" f=\"" + sender + "\" t=\"hi\" i=\"c-233\" n=\"Sam\" w=\"2024-05-15T09:31:00\" />";
            MelvolioMessageList answer = ReadList("<msgs>"
                + "<s h=\"" + known + "\" w=\"2024-05-15T09:30:12\" l=\"Pub\" />"
                + "<s h=\"" + unknown + "\" w=\"2024-05-15T09:30:12\" l=\"Pub\" />"
                + "<p h=\"" + known + "\" n=\"Pat\" a=\"31\" />"
                + "<p h=\"" + known + "\" n=\"Patricia\" a=\"32\" />"
                + chat + chat + "</msgs>");

            int announced = 0;
            EventHandler<ChatMessageEventArgs> count = delegate(object s, ChatMessageEventArgs e)
            {
                // Counts only this sender's messages, since NewMessage is static and other
                // messages may raise it.
                if (e.Message.FromAddress == sender)
                {
                    announced++;
                }
            };
            MelvolioMessageList.NewMessage += count;
            try
            {
                // Running Process a second time on the same answer must neither announce again nor
                // add a second item.
                answer.Process(true);
                answer.Process(true);
            }
            finally
            {
                // Unsubscribed in finally because a handler on a static event would otherwise
                // outlive the test.
                MelvolioMessageList.NewMessage -= count;
            }

            // A sighting from the server becomes the device's interesting sighting, not a sighting
            // by this phone, and a sighting of an unknown address creates no device.
            Assert.Equal("Pub", device.InterestingSighting.Location);
            Assert.Null(device.LastSeenByMe);
            Assert.Null(Program.Devices[unknown]);

            // Index 2 is the first profile, after the two sightings. The device keeps that object,
            // and the later profile's name and age are copied into it.
            Assert.Same(answer[2], device.Profile);
            Assert.Equal("Patricia", device.Profile.Name);
            Assert.Equal(32, device.Profile.Age);

            Assert.Equal(1, announced);
            Conversation conversation = ConversationList.Conversations[sender];
            // The sender gets a device in Program.Devices, named from the chat's n attribute, and
            // that device is the conversation's other party.
            Assert.Same(Program.Devices[sender], conversation.OtherParty);
            Assert.Equal("Sam", conversation.OtherParty.Name);
            Assert.Single(conversation.Items);
            // The conversation is saved to a file named after the sender under the conversations
            // folder.
            Assert.True(File.Exists(Path.Combine(Settings.AppDataFolder, "conversations", sender + ".xml")));
            // After processing, the latest-received time has advanced to the chat's time.
            Assert.Equal(new DateTime(2024, 5, 15, 9, 31, 0), Settings.LatestMessageReceivedFromServer);
        }
    }
}
