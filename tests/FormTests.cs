using System;
using System.Collections.Generic;
using System.Drawing;
using System.Threading;
using System.Windows.Forms;
using InTheHand.Net.Bluetooth;
using Microsoft.WindowsMobile.Status;
using Pelvedor.Melvolio;
using Xunit;
using Timer = System.Windows.Forms.Timer;

namespace Melvolio.Tests
{
    public class FormTests
    {
        private static T Open<T>(T form) where T : Form
        {
            form.Show();
            Assert.True(TestEnv.Pump(() => form.Created));
            return form;
        }

        private static void CloseWith(Form form, DialogResult result)
        {
            form.DialogResult = result;
            form.Close();
        }

        /// <summary>
        /// Runs open, which shows a modal dialog, and hands the dialog to drive once it is up. A
        /// dialog that drive leaves open is closed two seconds later, so a broken handler fails the
        /// test instead of hanging it.
        /// </summary>
        private static void WhileModal(Action<Form> drive, Action open)
        {
            Form dialog = null;
            int ticks = 0;
            using (Timer timer = new Timer())
            {
                timer.Interval = 50;
                timer.Tick += delegate
                {
                    if (dialog == null)
                    {
                        foreach (Form f in Application.OpenForms)
                        {
                            if (f.Modal)
                            {
                                dialog = f;
                            }
                        }
                        if (dialog != null)
                        {
                            drive(dialog);
                        }
                    }
                    else if (++ticks == 40)
                    {
                        dialog.Close();
                    }
                };
                timer.Start();
                open();
            }
        }

        /// <summary>
        /// Runs body on a main window as Main opens it after Init, with no chats and the location
        /// "Cafe", and closes the window even when body fails, so its event handlers go.
        /// </summary>
        private static void WithMain(Action<FormMain> body)
        {
            TestEnv.NewHome();
            if (Program.Adopted == null)
            {
                TestEnv.SetStatic(typeof(Program), "adopted", DeviceList.Load("adopted.xml"));
            }
            if (Program.messageNotification == null)
            {
                Program.messageNotification = new Notification();
            }
            lock (ConversationList.Conversations)
            {
                ConversationList.Conversations.Clear();
            }
            Settings.Location = "Cafe";
            using (FormMain main = Open(new FormMain(null)))
            {
                try
                {
                    body(main);
                }
                finally
                {
                    main.Close();
                }
            }
        }

        private static string NewAddress()
        {
            return Guid.NewGuid().ToString("N").Substring(0, 12).ToUpperInvariant();
        }

        private static Device SeenHere(string name, int minutesAgo)
        {
            string address = NewAddress();
            return new Device(address, 0, new Sighting(address, Program.MelvolioTime.AddMinutes(-minutesAgo), "Cafe", "op", "", 0, name), name);
        }

        /// <summary>
        /// Each scan pass the scan thread reports adds the hoos not yet listed, newest first.
        /// </summary>
        [Fact]
        public void ScanResultsListNewHoosNewestFirstAndOnlyOnce()
        {
            WithMain(main =>
            {
                CustomListBox hoos = TestEnv.Get<CustomListBox>(main, "lstHoos");
                Device older = SeenHere("Older", 10), newer = SeenHere("Newer", 1), third = SeenHere("Third", 30);

                BluetoothScan.OnScanFinishedScan(new List<Device> { older, newer });
                Assert.True(TestEnv.Pump(() => hoos.Items.Count == 2));
                Assert.IsType<DeviceListItem>(hoos.Items[0]);
                Assert.Equal(new[] { newer, older }, hoos.Items.ConvertAll(i => i.Device));

                BluetoothScan.OnScanFinishedScan(new List<Device> { newer, older, third });
                Assert.True(TestEnv.Pump(() => hoos.Items.Count >= 3));
                Assert.Equal(new[] { newer, older, third }, hoos.Items.ConvertAll(i => i.Device));
            });
        }

        /// <summary>
        /// NewMessage, raised once Process has added a chat message to its conversation, lists the
        /// conversation and lights the header's message icon.
        /// </summary>
        [Fact]
        public void NewChatMessageListsTheConversationAndFlagsTheHeader()
        {
            WithMain(main =>
            {
                CustomListBox chats = TestEnv.Get<CustomListBox>(main, "lstConversations");
                Header header = TestEnv.Get<Header>(main, "header");
                Device from = Program.Devices.AddOrMerge(new Device(NewAddress()));
                ChatMessage msg = new ChatMessage(Program.MelvolioTime, "Hi there", from.Address, Program.BluetoothAddress, NewAddress(), "Ann");
                Assert.True(ConversationList.GetConversation(from).AddItem(msg));
                Assert.False(header.HasMessages);

                MelvolioMessageList.OnNewMessage(msg);
                Assert.True(TestEnv.Pump(() => chats.Items.Count == 1));
                Assert.Same(from, ((ConversationListItem)chats.Items[0]).Conversation.OtherParty);
                Assert.True(header.HasMessages);
            });
        }

        /// <summary>
        /// Scan closed with OK at a new location starts a new list and new counts; the same place
        /// keeps them.
        /// </summary>
        [Fact]
        public void ScanAtANewLocationResetsTheHoosAndCounts()
        {
            WithMain(main =>
            {
                CustomListBox hoos = TestEnv.Get<CustomListBox>(main, "lstHoos");
                Device hoo = SeenHere("Here", 1);
                Program.AddHoo(hoo.Address);
                BluetoothScan.OnScanFinishedScan(new List<Device> { hoo });
                Assert.True(TestEnv.Pump(() => hoos.Items.Count == 1));

                WhileModal(d => d.DialogResult = DialogResult.OK, () => TestEnv.Call(main, "menuItemScan_Click", null, EventArgs.Empty));
                Assert.Single(hoos.Items);
                Assert.True(Program.NewHooCountAtCurrentLocation > 0);

                WhileModal(d => { Settings.Location = "Library"; d.DialogResult = DialogResult.OK; },
                    () => TestEnv.Call(main, "menuItemScan_Click", null, EventArgs.Empty));
                Assert.Empty(hoos.Items);
                Assert.Equal(0, Program.HooCountAtCurrentLocation);
                Assert.Equal(0, Program.NewHooCountAtCurrentLocation);
            });
        }

        /// <summary>
        /// Options shows and applies Use Network and the cloak; Cancel applies nothing.
        /// </summary>
        [Fact]
        public void OptionsApplyNetworkAndCloakOnOkOnly()
        {
            BluetoothRadio radio = BluetoothRadio.PrimaryRadio;
            Settings.UseComms = true;
            radio.Mode = RadioMode.Discoverable;
            try
            {
                using (FormOptions options = Open(new FormOptions()))
                {
                    Assert.True(TestEnv.Get<CheckBox2>(options, "m_chkUseComms").Checked);
                    Assert.False(TestEnv.Get<CheckBox2>(options, "m_chkInvis").Checked);
                    TestEnv.Get<CheckBox2>(options, "m_chkUseComms").Checked = false;
                    TestEnv.Get<CheckBox2>(options, "m_chkInvis").Checked = true;
                    CloseWith(options, DialogResult.OK);

                    // The soft keyboard shown after the form has closed leaves the form alone.
                    TestEnv.Get<Microsoft.WindowsCE.Forms.InputPanel>(options, "m_inputPanel").Enabled = true;
                    Assert.Equal(1, TestEnv.Get<Panel>(options, "m_panelSip").Height);
                }
                Assert.False(Settings.UseComms);
                Assert.Equal(RadioMode.Connectable, radio.Mode);
                Assert.False(SystemState.BluetoothStateDiscoverable);

                using (FormOptions options = Open(new FormOptions()))
                {
                    Assert.False(TestEnv.Get<CheckBox2>(options, "m_chkUseComms").Checked);
                    Assert.True(TestEnv.Get<CheckBox2>(options, "m_chkInvis").Checked);
                    TestEnv.Get<CheckBox2>(options, "m_chkUseComms").Checked = true;
                    TestEnv.Get<CheckBox2>(options, "m_chkInvis").Checked = false;
                    TestEnv.Call(options, "OnMenu_Cancel", null, EventArgs.Empty);
                }
                Assert.False(Settings.UseComms);
                Assert.Equal(RadioMode.Connectable, radio.Mode);
            }
            finally
            {
                Settings.UseComms = true;
                radio.Mode = RadioMode.Discoverable;
            }
        }

        /// <summary>
        /// About's Done closes the dialog with OK.
        /// </summary>
        [Fact]
        public void AboutDoneClosesWithOk()
        {
            using (FormAbout about = new FormAbout())
            {
                DialogResult result = DialogResult.None;
                WhileModal(d => TestEnv.Call(d, "OnClick", null, EventArgs.Empty), () => result = about.ShowDialog());
                Assert.Equal(DialogResult.OK, result);
            }
        }

        private static Profile Edit(Profile profile, DialogResult result, Action<FormEditProfile> change)
        {
            using (FormEditProfile form = Open(new FormEditProfile(profile)))
            {
                change(form);
                CloseWith(form, result);
            }
            return profile;
        }

        private static void Type(Form form, string field, string text)
        {
            TestEnv.Get<TextBox>(form, field).Text = text;
        }

        private static Profile Stored(string gender)
        {
            Profile p = new Profile("00AA00000099", "Bo", null);
            p.Age = 30;
            p.Gender = gender;
            p.Tags = "golf";
            return p;
        }

        /// <summary>
        /// Saving My Profile writes the fields into the profile and stamps it with this phone.
        /// </summary>
        [Fact]
        public void EditProfileOkWritesTheFieldsAndThisPhonesAddress()
        {
            Profile p = Edit(Stored(null), DialogResult.OK, f =>
            {
                Type(f, "txtName", " Ann ");
                Type(f, "txtAge", "41");
                TestEnv.Get<ComboBox>(f, "cmbGender").SelectedIndex = 2;
                Type(f, "txtTags", "music, tea ");
            });
            Assert.Equal("Ann", p.Name);
            Assert.Equal(41, p.Age);
            Assert.Equal("Female", p.Gender);
            Assert.Equal("music, tea", p.Tags);
            Assert.Equal(Program.BluetoothAddress, p.DeviceAddress);
        }

        /// <summary>
        /// Save rules: bad ages are 0, gender is the combo text, the tag placeholder is cleared,
        /// and only a change (a photo counts) rewrites the profile; Cancel touches nothing.
        /// </summary>
        [Fact]
        public void EditProfileSaveRules()
        {
            Profile p = Edit(Stored("f"), DialogResult.OK, f => Type(f, "txtAge", "abc"));
            Assert.Equal(0, p.Age);
            Assert.Equal("Female", p.Gender);

            p = Edit(Stored("male"), DialogResult.OK, f => { Type(f, "txtAge", " "); Type(f, "txtTags", " NOT Specified"); });
            Assert.Equal(0, p.Age);
            Assert.Equal("Male", p.Gender);
            Assert.Equal("", p.Tags);

            p = Edit(Stored(null), DialogResult.OK, f => { });
            Assert.Equal("Not Specified", p.Gender);

            p = Edit(Stored("Female"), DialogResult.OK, f => { });
            Assert.Equal("00AA00000099", p.DeviceAddress);

            Bitmap photo = new Bitmap(8, 8);
            p = Edit(Stored("Female"), DialogResult.OK, f =>
            {
                PhotoDisplay display = TestEnv.Get<PhotoDisplay>(f, "photoDisplay");
                display.Photo = photo;
                TestEnv.Call(f, "photoDisplay_PhotoChanged", display, EventArgs.Empty);
            });
            Assert.Equal(Program.BluetoothAddress, p.DeviceAddress);
            Assert.Same(photo, p.Photo);

            p = Edit(Stored("Female"), DialogResult.Cancel, f => { Type(f, "txtName", "Cy"); Type(f, "txtAge", "5"); });
            Assert.Equal("Bo", p.Name);
            Assert.Equal(30, p.Age);
            Assert.Equal("00AA00000099", p.DeviceAddress);
        }

        /// <summary>
        /// Cancels the scan until its thread is gone; the cancel is repeated because a scan thread
        /// that is just starting clears it.
        /// </summary>
        private static bool StopScan()
        {
            return TestEnv.Pump(() =>
            {
                BluetoothScan.CancelScanning();
                return TestEnv.Get<Thread>(typeof(BluetoothScan), "s_thread") == null;
            });
        }

        /// <summary>
        /// Runs body on a Scan window on the platform, closes it with OK as Start does, and then
        /// stops the scan.
        /// </summary>
        private static void WithScan(string platform, Action<FormScan> body)
        {
            TestEnv.SetStatic(typeof(LeagueTable.DeviceInfo), "platform", platform);
            using (FormScan scan = Open(new FormScan()))
            {
                try
                {
                    body(scan);
                }
                finally
                {
                    CloseWith(scan, DialogResult.OK);
                    StopScan();
                }
            }
        }

        /// <summary>
        /// Scan's Start stores the trimmed location and chosen length, dates a known location or
        /// adds a new one, and starts scanning, from either location box.
        /// </summary>
        [Fact]
        public void ScanStartStoresLocationAndLengthAndStartsScanning()
        {
            string platform = LeagueTable.DeviceInfo.Platform;
            TestEnv.NewHome();
            Assert.True(StopScan());
            DateTime before = DateTime.Now.AddDays(-3);
            LocationList.Locations.Add(new LocationListItem("Cafe", before, false));
            Settings.ScanDuration = TimeSpan.FromMinutes(5);
            // Recent interaction keeps the scan thread from pausing between passes.
            Settings.MarkUserInteraction();
            try
            {
                WithScan("PocketPC", scan =>
                {
                    TestEnv.Get<AutoCompleteTextBox>(scan, "autoCompleteTextBox1").Text = "  Cafe ";
                    TestEnv.Get<ComboBox>(scan, "cmbScan").SelectedIndex = 3;
                    TestEnv.Call(scan, "menuItemStart_Click", null, EventArgs.Empty);
                    Assert.Equal("Cafe", Settings.Location);
                    Assert.Equal(TimeSpan.FromMinutes(20), Settings.ScanDuration);
                    Assert.Single(LocationList.Locations);
                    Assert.True(LocationList.Locations[0].When > before);
                    Assert.True(TestEnv.Pump(() => BluetoothScan.IsScanning));
                });

                WithScan("SmartPhone", scan =>
                {
                    Assert.Equal(3, TestEnv.Get<ComboBox>(scan, "cmbScan").SelectedIndex);
                    TestEnv.Get<LeagueTable.PlainTextBox>(scan, "txtLocation").Text = " Library ";
                    TestEnv.Call(scan, "menuItemStart_Click", null, EventArgs.Empty);
                    Assert.Equal("Library", Settings.Location);
                    Assert.Equal(new[] { "Cafe", "Library" }, LocationList.Locations.ConvertAll(l => l.Location));
                    Assert.True(TestEnv.Pump(() => BluetoothScan.IsScanning));
                });
            }
            finally
            {
                TestEnv.SetStatic(typeof(LeagueTable.DeviceInfo), "platform", platform);
            }
        }

        /// <summary>
        /// Stop, on a Scan window opened during a scan, cancels the scan and closes the window,
        /// and the scan's finish, raised later on the scanning thread, no longer reaches it.
        /// </summary>
        [Fact]
        public void ScanStopClosesTheWindowAndTheScanFinishesWithoutIt()
        {
            TestEnv.NewHome();
            Assert.True(StopScan());
            Settings.ScanDuration = TimeSpan.FromMinutes(5);
            Settings.MarkUserInteraction();
            BluetoothScan.Scan();
            try
            {
                Assert.True(TestEnv.Pump(() => BluetoothScan.IsScanning));
                DialogResult result = DialogResult.None;
                WhileModal(d => TestEnv.Get<MenuItem>(d, "menuItemStop").PerformClick(), () => result = new FormScan().ShowDialog());
                Assert.Equal(DialogResult.Cancel, result);
                Assert.True(BluetoothScan.IsCancelling);

                Exception error = null;
                Thread finish = new Thread(() =>
                {
                    try
                    {
                        BluetoothScan.OnScanFinished();
                    }
                    catch (Exception ex)
                    {
                        error = ex;
                    }
                });
                finish.Start();
                finish.Join();
                Assert.Null(error);
            }
            finally
            {
                StopScan();
            }
        }
    }
}
