/*
 * Runs end-to-end scenarios against a Server: this phone's profile, chats, sightings, adoptions
 * and version notice go out and come back through Program.MelvolioComms. CommsTests.PostAs acts as
 * another phone, posting messages under its address and returning the messages the server answers
 * with. Forms are shown and driven by calling their handlers by name through TestEnv.Call, and
 * TestEnv.Pump waits until background work reaches them. Each test opens the Server in a using
 * block and starts from CommsTests.Fresh.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Net;
using System.Threading;
using System.Windows.Forms;
using Pelvedor.Melvolio;
using Xunit;

namespace Melvolio.Tests
{
    public class ServerJobTests
    {
        /// <summary>
        /// A single flat colour means any pixel can be checked, even after the image has been
        /// scaled.
        /// </summary>
        static Bitmap Plain(Color c)
        {
            Bitmap bmp = new Bitmap(6, 4);
            using (Graphics g = Graphics.FromImage(bmp))
            {
                g.Clear(c);
            }
            return bmp;
        }

        static Profile ProfileOf(string address, string name, int age, string gender, string tags, Bitmap photo)
        {
            Profile p = new Profile(address, name, null);
            p.Age = age;
            p.Gender = gender;
            p.Tags = tags;
            p.Photo = photo;
            return p;
        }

        /// <summary>
        /// The response is copied into a MemoryStream first because a GDI+ Bitmap needs its source
        /// stream to stay open, and the response stream is disposed when the using block ends.
        /// </summary>
        static Bitmap Get(string url)
        {
            using (WebResponse response = WebRequest.Create(url).GetResponse())
            using (Stream s = response.GetResponseStream())
            {
                MemoryStream ms = new MemoryStream();
                s.CopyTo(ms);
                return new Bitmap(ms);
            }
        }

        /// <summary>
        /// The user's profile, saved as FormEditProfile's OK leaves it and queued as FormMain
        /// does, reaches another phone that sights this one, photo included.
        /// </summary>
        [Fact]
        public void MyProfileReachesAnotherPhoneWithItsPhoto()
        {
            using (Server server = new Server())
            {
                CommsTests.Fresh();
                // Opaque, with three distinct channels, so a ToArgb comparison checks every
                // channel.
                Color colour = Color.FromArgb(255, 10, 120, 200);
                Profile mine = Settings.Profile;
                mine.Name = "Ann";
                mine.Age = 27;
                mine.Gender = "Female";
                mine.Tags = "birds, tea";
                mine.Photo = Plain(colour);
                // Gives the profile this phone's Bluetooth address, so the other phone's sighting
                // below finds it.
                mine.DeviceAddress = Program.BluetoothAddress;
                Program.MelvolioComms.Enqueue(Settings.Profile);
                Program.MelvolioComms.Send();

                // Another phone's sighting of this one. RequestProfile asks for the sighted
                // phone's profile in the answer.
                Sighting seen = new Sighting(TestEnv.MyAddress, DateTime.UtcNow, "Park", "Op", "", 0, "Ann's phone");
                seen.RequestProfile = true;
                Profile got = CommsTests.PostAs("0022FD0000D1", seen).OfType<Profile>().Single();
                Assert.Equal(TestEnv.MyAddress, got.DeviceAddress);
                Assert.Equal("Ann", got.Name);
                Assert.Equal(27, got.Age);
                Assert.Equal("Female", got.Gender);
                Assert.Equal("birds, tea", got.Tags);
                // The answer carries no photo inline; the image is fetched from PhotoPath over
                // HTTP.
                Assert.Null(got.Photo);
                Bitmap photo = Get(got.PhotoPath);
                Assert.Equal(new Size(6, 4), photo.Size);
                Assert.Equal(colour.ToArgb(), photo.GetPixel(3, 2).ToArgb());
            }
        }

        /// <summary>
        /// Opening another phone's profile asks for it; once comms fetch it, the open form shows
        /// the new details and the photo loads from its address.
        /// </summary>
        [Fact]
        public void TheProfileFormFetchesAndShowsAnotherPhonesProfile()
        {
            const string b = "0022FD0000D2";
            using (Server server = new Server())
            {
                CommsTests.Fresh();
                Color colour = Color.FromArgb(255, 200, 40, 30);
                // Puts B's full profile on the server first, so the form has something newer to
                // fetch.
                CommsTests.PostAs(b, ProfileOf(b, "Bea", 31, "Female", "owls", Plain(colour)));

                // B's device as the league table left it: a name, nothing more.
                Device device = Program.Devices.AddOrMerge(new Device(b));
                device.Profile = new Profile(b, "bea-phone", null);
                using (FormProfile form = new FormProfile(device))
                {
                    form.Show();
                    Assert.True(TestEnv.Pump(() => form.Visible));
                    // Before comms run, the header shows the name the device already had.
                    Assert.Equal("bea-phone", TestEnv.Get<Header>(form, "header1").Text);

                    Program.MelvolioComms.Send();
                    // The photo arrives through comms, so the test pumps until it is set.
                    Assert.True(TestEnv.Pump(() => device.Profile.Photo != null));
                    Assert.Equal(colour.ToArgb(), device.Profile.Photo.GetPixel(1, 1).ToArgb());
                    Assert.Equal("Bea", TestEnv.Get<Header>(form, "header1").Text);
                    Assert.Equal("31", TestEnv.Get<Label2>(form, "displayAge").Text);
                    Assert.Equal("Female", TestEnv.Get<Label2>(form, "displayGender").Text);
                    Assert.Equal("owls", TestEnv.Get<Label2>(form, "displayTags").Text);
                    PhotoDisplay display = TestEnv.Get<PhotoDisplay>(form, "photoDisplay1");
                    // The photo display updates after the profile does, so the test pumps until
                    // its centre pixel, which avoids scaled edges, has the colour.
                    Assert.True(TestEnv.Pump(() => display.Photo.GetPixel(display.Photo.Width / 2, display.Photo.Height / 2).ToArgb() == colour.ToArgb()));
                    TestEnv.Call(form, "menuItem1_Click", null, EventArgs.Empty);
                }
            }
        }

        /// <summary>
        /// A chat typed here reaches the other phone; its reply comes back with the next poll,
        /// unread and announced once, is read in the open conversation and keeps that through
        /// a save and reload.
        /// </summary>
        [Fact]
        public void AChatAndItsReplyGoBothWaysAndSurviveAReload()
        {
            const string b = "0022FD0000D3";
            using (Server server = new Server())
            {
                CommsTests.Fresh();
                // B is added to the devices so that GetConversation can give a conversation with
                // it.
                Conversation conversation = ConversationList.GetConversation(Program.Devices.AddOrMerge(new Device(b)));
                int announced = 0;
                EventHandler<ChatMessageEventArgs> count = (s, e) => announced++;
                FormConversation form = new FormConversation(conversation);
                form.Show();
                Assert.True(TestEnv.Pump(() => form.Visible));
                TestEnv.Get<TextBox>(form, "txtMessage").Text = "hello B";
                // Sends through the form's own handler, as a tap on Send would, and the Send that
                // follows delivers it.
                TestEnv.Call(form, "menuItemSend_Click", null, EventArgs.Empty);
                Program.MelvolioComms.Send();

                // Polling as B from DateTime.MinValue returns everything waiting for B, and Single
                // checks that this phone's chat arrived exactly once.
                ChatMessage heard = CommsTests.PostAs(b, new PollingMessage(DateTime.MinValue)).OfType<ChatMessage>().Single();
                Assert.Equal("hello B", heard.Text);
                Assert.Equal(TestEnv.MyAddress, heard.FromAddress);
                // The reply is timed one second after the chat, so it orders after it in the
                // conversation.
                CommsTests.PostAs(b, new ChatMessage(heard.When.AddSeconds(1), "hi A", b, TestEnv.MyAddress, Guid.NewGuid().ToString(), "Bea"));

                MelvolioMessageList.NewMessage += count;
                try
                {
                    CommsTests.FiveMinutesLater();
                    Program.MelvolioComms.Send();
                }
                finally
                {
                    MelvolioMessageList.NewMessage -= count;
                }
                Assert.Equal(1, announced);
                // Right after Send the reply is unread; the open form then marks it read, which
                // the next line waits for.
                Assert.Equal(1, conversation.NumberOfUnreadItems);
                Assert.Equal("hi A", conversation.MostRecentItem.Text);
                Assert.True(TestEnv.Pump(() => conversation.NumberOfUnreadItems == 0));
                TestEnv.Call(form, "menuItemBack_Click", null, EventArgs.Empty);

                // A save, clear and reload from disk, after which the order and read state must be
                // unchanged.
                ConversationList.SaveConversations();
                ConversationList.Conversations.Clear();
                ConversationList.Load();
                Conversation loaded = ConversationList.Conversations[b];
                Assert.Equal(new[] { "hello B", "hi A" }, loaded.Items.Select(m => m.Text));
                Assert.Equal(0, loaded.NumberOfUnreadItems);
            }
        }

        /// <summary>
        /// The league table ranks the phones by sightings reported and names them from their
        /// profiles, adding them to the known devices.
        /// </summary>
        [Fact]
        public void TheLeagueTableRanksPhonesBySightingsReported()
        {
            const string b = "0022FD0000D4";
            using (Server server = new Server())
            {
                CommsTests.Fresh();
                // B reports two sightings, one of this phone and one of another address, giving it
                // 2 against this phone's 1.
                CommsTests.PostAs(b, new Profile(b, "Bea", null),
                    new Sighting(TestEnv.MyAddress, DateTime.UtcNow, "Park", "Op", "", 0, ""),
                    new Sighting("00AA00000009", DateTime.UtcNow, "Park", "Op", "", 0, ""));
                Settings.Profile.Name = "Ann";
                Program.MelvolioComms.Enqueue(Settings.Profile);
                Program.MelvolioComms.Enqueue(new Sighting(b, DateTime.UtcNow, "Cafe", "Op", "", 0, ""));
                Program.MelvolioComms.Send();

                // The panel type is found by name and driven through reflection.
                Type type = typeof(Program).Assembly.GetType("LeagueTable.LeagueTablePanel");
                Control panel = (Control)Activator.CreateInstance(type);
                using (Form host = new Form())
                {
                    host.Controls.Add(panel);
                    // The panel is shown inside a form, so it has a parent window while it
                    // fetches.
                    host.Show();
                    List<CustomListItem> items = (List<CustomListItem>)type.GetProperty("Items").GetValue(panel, null);
                    TestEnv.Call(panel, "FetchLeagueTable");
                    // The test waits until Fetching turns false, which marks the fetch as
                    // complete.
                    Assert.True(TestEnv.Pump(() => !(bool)type.GetProperty("Fetching").GetValue(panel, null)));

                    LeagueTableListItem[] rows = items.Cast<LeagueTableListItem>().ToArray();
                    // Rows are ranked by value, highest first, and each Row1 starts with its rank.
                    Assert.Equal(new[] { "1. Bea", "2. Ann" }, rows.Select(r => r.Row1));
                    Assert.Equal(new long[] { 2, 1 }, rows.Select(r => r.Value));
                    Assert.Equal(1L, type.GetProperty("MyTotal").GetValue(panel, null));
                    // The rows point at the same Device objects held in Program.Devices.
                    Assert.Same(rows[0].Device, Program.Devices[b]);
                    Assert.Same(rows[1].Device, Program.Devices[TestEnv.MyAddress]);
                }
            }
        }

        /// <summary>
        /// Adopting from the carousel adds the phone once and is saved; the app server poll asks
        /// for the adopted phones' profiles, which the next comms run fills in.
        /// </summary>
        [Fact]
        public void AnAdoptedPhoneIsKeptAndItsProfileFetched()
        {
            const string b = "0022FD0000D5";
            using (Server server = new Server())
            {
                CommsTests.Fresh();
                CommsTests.PostAs(b, new Profile(b, "Bea", null));
                // Loads Program's adopted list from adopted.xml, and puts a timer that never fires
                // in place of its mobile-messages timer.
                TestEnv.SetStatic(typeof(Program), "adopted", DeviceList.Load("adopted.xml"));
                TestEnv.SetStatic(typeof(Program), "timerMobileMessages", new System.Threading.Timer(delegate { }, null, Timeout.Infinite, Timeout.Infinite));

                Device device = Program.Devices.AddOrMerge(new Device(b, "bphone"));
                DeviceListItem item = new DeviceListItem(device);
                using (FormProfileCarousel form = new FormProfileCarousel(item, new List<CustomListItem> { item }))
                {
                    form.Show();
                    Assert.True(TestEnv.Pump(() => TestEnv.Get<Header>(form, "header1").Text == "bphone"));
                    TestEnv.Call(form, "menuItem4_Click", null, EventArgs.Empty);
                    // Adopting a second time must not add the phone again, as the Single check
                    // below shows.
                    TestEnv.Call(form, "menuItem4_Click", null, EventArgs.Empty);
                    form.Close();
                }
                Assert.Single(Program.Adopted, d => d.Address == b);

                // With nothing to show, Return and Send open nothing; a row with no phone can't
                // be sent a message.
                using (FormProfileCarousel empty = new FormProfileCarousel(null, new List<CustomListItem>()))
                {
                    // With no item and an empty list, these calls must return without throwing.
                    TestEnv.Call(empty, "OnKeyDown", new KeyEventArgs(Keys.Return));
                    TestEnv.Call(empty, "miSend_Click", null, EventArgs.Empty);
                }
                CustomListItem row = new CustomListItem();
                using (FormProfileCarousel form = new FormProfileCarousel(row, new List<CustomListItem> { row }))
                {
                    form.Show();
                    Assert.True(TestEnv.Pump(() => form.Created));
                    // A row without a device leaves Send disabled.
                    Assert.False(TestEnv.Get<MenuItem>(form, "miSend").Enabled);
                }
                Program.Adopted.Save(false, "");
                Assert.True(DeviceList.Load("adopted.xml").Contains(b));

                // The poll only asks for the profile; the device stays without one until the
                // following Send runs.
                TestEnv.Call(typeof(Program), "pollAppServer", (object)null);
                Assert.Null(device.Profile);
                Program.MelvolioComms.Send();
                Assert.Equal("Bea", device.Profile.Name);
                // The adopted entry also takes its name from the fetched profile.
                Assert.Equal("Bea", Program.Adopted[b].Name);

                // A step that fails, here the photo cache, ends neither the poll nor the app.
                Directory.Delete(Path.Combine(Settings.AppDataFolder, "cache"), true);
                // A file with the cache folder's name makes photo caching fail, and the poll must
                // still return normally.
                File.WriteAllText(Path.Combine(Settings.AppDataFolder, "cache"), "");
                TestEnv.Call(typeof(Program), "pollAppServer", (object)null);
            }
        }

        /// <summary>
        /// A server advertising a newer client adds one notice from Hoobert naming the version,
        /// and later runs don't repeat it.
        /// </summary>
        [Fact]
        public void ANewerClientVersionIsAnnouncedOnce()
        {
            using (Server server = new Server())
            {
                CommsTests.Fresh();
                // Removes any notice from earlier runs, so Single counts only this test's notice.
                ConversationList.Conversations.Remove("CLIENTUPDATE");
                server.Instance.ClientVersion = "1.0.2.0";
                Program.MelvolioComms.Send();
                // A second comms run, to show the notice is not added again.
                CommsTests.FiveMinutesLater();
                Program.MelvolioComms.Send();

                ChatMessage notice = Assert.Single(ConversationList.Conversations["CLIENTUPDATE"].Items);
                Assert.Equal("Hoobert", notice.FromName);
                Assert.Contains("(1.0.2.0)", notice.Text);
                Assert.Equal("1.0.2.0", Settings.ClientVersionAvailableForDownload);
            }
        }
    }
}
