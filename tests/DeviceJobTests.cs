/*
 * Drives Program's private crash and hibernate handlers and the Notification class, using TestEnv
 * reflection to call private members and read private fields. Each file-writing test starts from a
 * fresh data directory from TestEnv.NewHome. It first seeds Program.Devices with a conversation or
 * profile, because the handlers save what those hold, and then checks the files that appear there.
 * The notification test swaps DeviceInfo's static platform field to pick each path and restores it
 * in finally, so later tests see the original value.
 */
using System;
using System.IO;
using System.Windows.Forms;
using Pelvedor.Melvolio;
using Xunit;

namespace Melvolio.Tests
{
    public class DeviceJobTests
    {
        /// <summary>
        /// An unhandled exception is written to crash.txt and the conversations are still saved.
        /// </summary>
        [Fact]
        public void UnhandledExceptionLogsTheCrashAndSavesConversations()
        {
            // The directory returned here is where crash.txt and the conversations folder are
            // looked for below.
            string data = TestEnv.NewHome();
            const string other = "00AB00000301";
            // The instance AddOrMerge returns is the one kept, so the conversation is attached to
            // the device that is actually in the list.
            Device device = Program.Devices.AddOrMerge(new Device(other));
            ConversationList.GetConversation(device).AddItem(new ChatMessage(DateTime.UtcNow, "don't lose me", other, TestEnv.MyAddress, "c-301"));

            // The handler is called with a null sender and IsTerminating set to true, as the
            // runtime would raise it for a fatal exception.
            TestEnv.Call(typeof(Program), "AppDomainOnUnhandledException", null,
                new UnhandledExceptionEventArgs(new InvalidOperationException("radio on fire"), true));

            Assert.Contains("radio on fire", File.ReadAllText(Path.Combine(data, "crash.txt")));
            // The conversation is saved under the other party's address, so this reads
            // conversations/00AB00000301.xml.
            Assert.Contains("don't lose me", File.ReadAllText(Path.Combine(data, "conversations", other + ".xml")));
        }

        /// <summary>
        /// When the phone hibernates the devices are saved to devices.xml, and that file loads
        /// back with their profiles.
        /// </summary>
        [Fact]
        public void HibernateSavesTheDevicesWithTheirProfiles()
        {
            string data = TestEnv.NewHome();
            const string address = "00AB00000311";
            Device device = Program.Devices.AddOrMerge(new Device(address, "N95"));
            Profile profile = new Profile(address, "Pat", "http://example.invalid/photos/pat.png");
            profile.Age = 31;
            profile.Gender = "Female";
            profile.Tags = "jazz, films";
            device.Profile = profile;

            // What MobileDevice.Hibernate runs once Program.Init has subscribed it.
            TestEnv.Call(typeof(Program), "MobileDevice_Hibernate", null, EventArgs.Empty);

            Assert.True(File.Exists(Path.Combine(data, "devices.xml")));
            // Load is given only the file name and is expected to read the same devices.xml found
            // in data above.
            Profile loaded = DeviceList.Load("devices.xml")[address].Profile;
            Assert.Equal("Pat", loaded.Name);
            Assert.Equal(31, loaded.Age);
            Assert.Equal("Female", loaded.Gender);
            Assert.Equal("jazz, films", loaded.Tags);
            Assert.Equal("http://example.invalid/photos/pat.png", loaded.PhotoPath);
        }

        /// <summary>
        /// A new message shows a shell bubble on a Pocket PC, and a tray icon, added once, on
        /// other platforms; Remove takes either away.
        /// </summary>
        [Fact]
        public void NotifyShowsABubbleOnPocketPcAndATrayIconElsewhere()
        {
            // The original platform is captured so the finally block can put it back.
            string platform = TestEnv.Get<string>(typeof(LeagueTable.DeviceInfo), "platform");
            try
            {
                using (Form form = new Form())
                {
                    // With the platform set to PocketPC, Notify takes the shell-bubble path.
                    TestEnv.SetStatic(typeof(LeagueTable.DeviceInfo), "platform", "PocketPC");
                    Notification notification = new Notification();
                    // The text holds &, < and >, so the bubble text must show them as &amp;, &lt;
                    // and &gt;.
                    notification.Notify(form, "Fish & chips at <8>?", "Pat");
                    NotificationWithSoftKeys bubble = TestEnv.Get<NotificationWithSoftKeys>(notification, "notification");
                    Assert.True(TestEnv.Get<bool>(bubble, "visible"));
                    Assert.Contains("Pat says,", TestEnv.Get<string>(bubble, "text"));
                    Assert.Contains("Fish &amp; chips at &lt;8&gt;?", TestEnv.Get<string>(bubble, "text"));
                    notification.Remove();
                    Assert.False(TestEnv.Get<bool>(bubble, "visible"));
                    Assert.Equal(IntPtr.Zero, TestEnv.Get<IntPtr>(notification, "_hwnd"));

                    // Any other platform, SmartPhone here, takes the tray-icon path instead of the
                    // bubble.
                    TestEnv.SetStatic(typeof(LeagueTable.DeviceInfo), "platform", "SmartPhone");
                    Notification tray = new Notification();
                    tray.Notify(form, "hi", "Pat");
                    // A second Notify exercises the already-shown case: _hwnd stays the form's
                    // handle and no bubble is ever created.
                    tray.Notify(form, "hi again", "Pat");
                    Assert.Equal(form.Handle, TestEnv.Get<IntPtr>(tray, "_hwnd"));
                    Assert.Null(TestEnv.Get<NotificationWithSoftKeys>(tray, "notification"));
                    tray.Remove();
                    Assert.Equal(IntPtr.Zero, TestEnv.Get<IntPtr>(tray, "_hwnd"));
                }
            }
            finally
            {
                TestEnv.SetStatic(typeof(LeagueTable.DeviceInfo), "platform", platform);
            }
        }
    }
}
