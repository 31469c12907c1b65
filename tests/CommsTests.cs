using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Reflection;
using System.Threading;
using System.Xml;
using System.Xml.Serialization;
using Pelvedor.Melvolio;
using Xunit;

namespace Melvolio.Tests
{
    public class CommsTests
    {
        const string B = "0022FD0000C1";

        /// <summary>
        /// Empties the app data folder and puts back what the shared comms object and Settings
        /// keep between runs: no leftover messages, no pending poll, a last send long ago. The
        /// comms timer CommsNow arms is one that never fires, so the test runs comms itself.
        /// </summary>
        internal static string Fresh()
        {
            string data = TestEnv.NewHome();
            Settings.UseComms = true;
            Settings.LatestMessageOnServer = DateTime.MinValue;
            Settings.LatestMessageReceivedFromServer = DateTime.MinValue;
            Program.ServerToClientOffset = TimeSpan.Zero;
            TestEnv.SetStatic(typeof(Program), "timerComms", new Timer(delegate { }, null, Timeout.Infinite, Timeout.Infinite));
            TestEnv.Get<MelvolioMessageList>(Program.MelvolioComms, "m_pMelvolio").Clear();
            FiveMinutesLater();
            return data;
        }

        /// <summary>
        /// Makes the next Send poll, as it does once five minutes have passed since the last one.
        /// </summary>
        internal static void FiveMinutesLater()
        {
            typeof(MelvolioComms).GetField("_LastSentTime", BindingFlags.Instance | BindingFlags.NonPublic)
                .SetValue(Program.MelvolioComms, DateTime.MinValue);
        }

        /// <summary>
        /// Plays another phone: posts what its program would send and reads the answer the way
        /// its program would. That program has statics of its own, so the ones reading the
        /// answer touches here are put back.
        /// </summary>
        internal static MelvolioMessageList PostAs(string address, params MelvolioMessage[] messages)
        {
            MelvolioMessageList list = new MelvolioMessageList();
            list.Id = address;
            list.DateString = DateTime.UtcNow.ToString("yyyy-MM-ddTHH:mm:ss");
            list.AddRange(messages);
            StringWriter xml = new StringWriter();
            using (XmlWriter xw = XmlWriter.Create(xml, new XmlWriterSettings { OmitXmlDeclaration = true }))
            {
                new XmlSerializer(typeof(MelvolioMessageList)).Serialize(xw, list);
            }
            byte[] body = System.Text.Encoding.UTF8.GetBytes(xml.ToString());

            WebRequest req = WebRequest.Create("http://api.service.example/melvolio.svc/v1/process");
            req.Method = "POST";
            req.ContentType = "application/xml; charset=utf-8";
            req.ContentLength = body.Length;
            using (Stream s = req.GetRequestStream())
            {
                s.Write(body, 0, body.Length);
            }
            DateTime onServer = Settings.LatestMessageOnServer;
            TimeSpan offset = Program.ServerToClientOffset;
            try
            {
                using (WebResponse response = req.GetResponse())
                using (Stream s = response.GetResponseStream())
                {
                    return (MelvolioMessageList)new XmlSerializer(typeof(MelvolioMessageList)).Deserialize(s);
                }
            }
            finally
            {
                Settings.LatestMessageOnServer = onServer;
                Program.ServerToClientOffset = offset;
            }
        }

        internal static List<string> ChatsFor(string address)
        {
            return PostAs(address, new PollingMessage(DateTime.MinValue)).OfType<ChatMessage>().Select(m => m.Text).ToList();
        }

        static ChatMessage Chat(string text)
        {
            return new ChatMessage(Program.MelvolioTime, text, TestEnv.MyAddress, B, Guid.NewGuid().ToString(), "A");
        }

        /// <summary>
        /// The comms job: a queued message is sent, its file deleted and the server's clock
        /// adopted; with comms off, or the server down, the file waits and Status says why.
        /// </summary>
        [Fact]
        public void QueuedMessagesAreSentAndTheFileKeptWhileCommsAreOffOrTheServerIsDown()
        {
            using (Server server = new Server())
            {
                string data = Fresh();
                Program.MelvolioComms.Enqueue(Chat("first"));
                string file = Assert.Single(Directory.GetFiles(data, "comms_*.txt"));
                Assert.Contains("first", File.ReadAllText(file));

                Program.ServerToClientOffset = TimeSpan.FromHours(5);
                Program.MelvolioComms.Send();
                Assert.False(File.Exists(file));
                Assert.EndsWith(":Success", Program.MelvolioComms.Status);
                Assert.True(Math.Abs(Program.ServerToClientOffset.TotalSeconds) < 30, Program.ServerToClientOffset.ToString());
                Assert.Equal(new[] { "first" }, ChatsFor(B));

                // A poll after a sent file sends nothing of that file again.
                Program.MelvolioComms.Enqueue(new Sighting(B, Program.MelvolioTime, "Park", "", "", 0, "b"));
                Program.MelvolioComms.Send();
                FiveMinutesLater();
                Program.MelvolioComms.Send();
                Assert.Equal(1, TestEnv.Get<System.Collections.IList>(server.Instance, "sightings").Count);

                Settings.UseComms = false;
                Program.MelvolioComms.Enqueue(Chat("second"));
                DateTime lastSent = Program.MelvolioComms.LastSentTime;
                Program.MelvolioComms.Send();
                file = Assert.Single(Directory.GetFiles(data, "comms_*.txt"));
                Assert.Equal(lastSent, Program.MelvolioComms.LastSentTime);

                Settings.UseComms = true;
                server.Instance.Stop();
                Program.MelvolioComms.Send();
                Assert.True(File.Exists(file));
                string status = Program.MelvolioComms.Status;
                Assert.Matches(@"^\d{1,2}:\d\d", status);
                Assert.DoesNotContain("Success", status);
            }
        }

        /// <summary>
        /// A queue file takes messages until it passes 15000 bytes; the next ones start a new
        /// file, and Send delivers every file.
        /// </summary>
        [Fact]
        public void AQueueFileRollsOverOnceItPasses15000Bytes()
        {
            using (Server server = new Server())
            {
                string data = Fresh();
                Program.MelvolioComms.Enqueue(Chat("one"));
                Program.MelvolioComms.Enqueue(Chat("two"));
                string first = Assert.Single(Directory.GetFiles(data, "comms_*.txt"));

                Profile big = new Profile(TestEnv.MyAddress, "Ann", null);
                big.Photo = Noise(80);
                Program.MelvolioComms.Enqueue(big);
                long length = new FileInfo(first).Length;
                Assert.True(length > 15000, length.ToString());

                // Files are named to the second.
                string stamp = Path.GetFileNameWithoutExtension(first).Substring(6);
                Assert.True(TestEnv.Pump(() => DateTime.Now.ToString("yyyyMMddHHmmss") != stamp, 3000));
                Program.MelvolioComms.Enqueue(Chat("three"));
                Assert.Equal(2, Directory.GetFiles(data, "comms_*.txt").Length);
                Assert.Equal(length, new FileInfo(first).Length);

                Program.MelvolioComms.Send();
                Assert.Empty(Directory.GetFiles(data, "comms_*.txt"));
                Assert.Equal(new[] { "one", "three", "two" }, ChatsFor(B).OrderBy(t => t));
            }
        }

        /// <summary>
        /// A queue line whose signature does not match its content is dropped; the good lines
        /// in the same file are still sent.
        /// </summary>
        [Fact]
        public void ALineWithABadSignatureIsSkippedAndTheRestSent()
        {
            using (Server server = new Server())
            {
                string data = Fresh();
                Program.MelvolioComms.Enqueue(Chat("good one"));
                Program.MelvolioComms.Enqueue(Chat("tampered"));
                Program.MelvolioComms.Enqueue(Chat("good two"));
                string file = Assert.Single(Directory.GetFiles(data, "comms_*.txt"));
                File.WriteAllText(file, File.ReadAllText(file).Replace("tampered", "forged"));

                Program.MelvolioComms.Send();
                Assert.False(File.Exists(file));
                List<string> got = ChatsFor(B);
                Assert.Contains("good one", got);
                Assert.Contains("good two", got);
                Assert.Equal(2, got.Count);
            }
        }

        /// <summary>
        /// A bitmap of random pixels, which PNG can't shrink.
        /// </summary>
        internal static System.Drawing.Bitmap Noise(int size)
        {
            Random r = new Random(size);
            System.Drawing.Bitmap bmp = new System.Drawing.Bitmap(size, size);
            for (int x = 0; x < size; x++)
            {
                for (int y = 0; y < size; y++)
                {
                    bmp.SetPixel(x, y, System.Drawing.Color.FromArgb(255, r.Next(256), r.Next(256), r.Next(256)));
                }
            }
            return bmp;
        }
    }
}
