/*
 * Runs the app's main screen and ties scanning, messaging and saving together. OnLoad closes the
 * splash, subscribes to scan-finished and new-message events and starts a one-second timer that
 * keeps the header current. Closing undoes those subscriptions, stops scanning and saves the
 * locations, both device lists, the conversations and the settings. Events from other threads
 * reach the form only through BeginInvoke. The lists and listTitles arrays share indices, and
 * currentList picks the visible one; dialogs open through MyShowDialog.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Drawing;
using System.Windows.Forms;
using LeagueTable;

namespace Pelvedor.Melvolio
{
    /// <summary>
    /// The main window: a header over three lists, the hoos found at this location, the
    /// conversations and the league table. Left and Right switch lists; a click opens the hoo's
    /// profile or the conversation.
    /// </summary>
    public class FormMain : Form
    {
        private IContainer components;
        private MainMenu mainMenu1;
        private MenuItem menuItemScan;
        private MenuItem menuItemMenu;
        private MenuItem menuItemProfile;
        private MenuItem menuItemOptions;
        private MenuItem menuItemAbout;
        private MenuItem menuItemExit;
        private Header header;
        private CustomListBox lstHoos;
        private CustomListBox lstConversations;
        private LeagueTablePanel leagueTable;
        private Timer timerHeader;

        private readonly FormSplash splash;
        /// <summary>
        /// Index 0 is the hoo list, 1 the conversations and 2 the league table; UpdateHeader relies
        /// on index 1 being the conversations.
        /// </summary>
        private IAnimationControl[] lists;
        private string[] listTitles;
        private int currentList;
        /// <summary>
        /// Holds IsScanning from the previous UpdateHeader, so the header is repainted once more
        /// after a scan stops.
        /// </summary>
        private bool wasScanning;

        private delegate void ScanResultsCallback(List<Device> devices);
        private delegate void NewMessageCallback(ChatMessage msg);

        public FormMain(FormSplash splash)
        {
            this.InitializeComponent();
            this.splash = splash;
            this.lists = new IAnimationControl[] { this.lstHoos, this.lstConversations, this.leagueTable };
            this.listTitles = new string[] { "Hoos here", "Chats", "League" };
        }

        #region Event Handlers

        protected override void OnLoad(EventArgs e)
        {
            base.OnLoad(e);
            if (this.splash != null)
            {
                this.splash.Close();
            }

            // Both handlers are removed in FormMain_Closing, so no event reaches a closed form
            // through them.
            BluetoothScan.ScanFinishedScan += BluetoothScan_ScanFinishedScan;
            MelvolioMessageList.NewMessage += MelvolioMessageList_NewMessage;

            this.RefreshConversations();
            // Starts on the hoo list and fills the header before the first timer tick.
            this.ShowList(0);
            this.timerHeader.Enabled = true;
        }

        private void FormMain_Closing(object sender, CancelEventArgs e)
        {
            this.timerHeader.Enabled = false;
            this.header.AnimateIcon = false;
            // Unsubscribing and cancelling the scan before the saves below stops new scan results
            // from being posted while the data is written.
            BluetoothScan.ScanFinishedScan -= BluetoothScan_ScanFinishedScan;
            MelvolioMessageList.NewMessage -= MelvolioMessageList_NewMessage;
            BluetoothScan.CancelScanning();

            // Saves what Program.Init loaded.
            LocationList.Save();
            Program.Adopted.Save(false, "");
            // The empty name saves to the file each list was loaded from; only Program.Devices
            // keeps its previous file as .bak.
            Program.Devices.Save(true, "");
            ConversationList.SaveConversations();
            Settings.Save();
        }

        /// <summary>
        /// Left and Right switch lists. They are taken here because arrow keys are dialog keys,
        /// which move focus before any KeyDown is raised.
        /// </summary>
        protected override bool ProcessDialogKey(Keys keyData)
        {
            if (keyData == Keys.Left)
            {
                // Adding Length - 1 instead of subtracting 1 keeps the index non-negative for the
                // modulo in ShowList: with 3 lists, from list 0 this gives 2, the last list.
                this.ShowList(this.currentList + this.lists.Length - 1);
                return true;
            }
            if (keyData == Keys.Right)
            {
                // ShowList wraps the index, so Right on the last list (2 + 1 = 3) returns to list
                // 0.
                this.ShowList(this.currentList + 1);
                return true;
            }
            return base.ProcessDialogKey(keyData);
        }

        protected override void OnPaintBackground(PaintEventArgs e)
        {
            BackgroundBitmap.DrawHooBackground(e.Graphics, this);
        }

        /// <summary>
        /// Adds the hoos of a scan pass that are not listed yet, newest sighting first. Runs on
        /// the scan thread, so the work is marshalled to the UI thread.
        /// </summary>
        private void BluetoothScan_ScanFinishedScan(object sender, BluetoothScan.ScanResultsEventArgs e)
        {
            try
            {
                // BeginInvoke throws InvalidOperationException when the window handle no longer
                // exists; that pass's results are then dropped.
                this.BeginInvoke(new ScanResultsCallback(AddHoos), new object[] { e.DiscoveredDevices });
            }
            catch (InvalidOperationException)
            {
            }
        }

        private void AddHoos(List<Device> devices)
        {
            foreach (Device device in devices)
            {
                // Device.Equals compares addresses, so a hoo already in the list is not added
                // again even if it is a different Device object.
                if (!this.lstHoos.Items.Exists(delegate(CustomListItem item) { return device.Equals(item.Device); }))
                {
                    this.lstHoos.Add(new DeviceListItem(device), false);
                }
            }
            // Sorted once after all additions rather than once per item.
            this.lstHoos.Sort(CustomListBox.SortDirection.Descending);
            this.lstHoos.InvalidateList();
        }

        private void MelvolioMessageList_NewMessage(object sender, ChatMessageEventArgs e)
        {
            try
            {
                this.BeginInvoke(new NewMessageCallback(OnNewMessage), new object[] { e.Message });
            }
            catch (InvalidOperationException)
            {
            }
        }

        private void OnNewMessage(ChatMessage msg)
        {
            this.RefreshConversations();
            if (msg.Incoming)
            {
                // The name from the saved device list is preferred; the sender name carried in the
                // message is the fallback when the address is unknown.
                Device from = Program.Devices[msg.FromAddress];
                Program.messageNotification.Notify(this, msg.Text, from != null ? from.Name : msg.FromName);
            }
        }

        private void timerHeader_Tick(object sender, EventArgs e)
        {
            this.UpdateHeader();
        }

        private void lstHoos_ItemClick(object sender, ItemClickEventArgs e)
        {
            // The carousel receives the whole list, so the user can page from the clicked hoo to
            // the others.
            this.MyShowDialog(new FormProfileCarousel(e.Item, this.lstHoos.Items));
            // The conversation rows are rebuilt once the dialog closes, so changes made while it
            // was open appear.
            this.RefreshConversations();
        }

        private void leagueTable_ItemClick(object sender, ItemClickEventArgs e)
        {
            this.MyShowDialog(new FormProfileCarousel(e.Item, this.leagueTable.Items));
            this.RefreshConversations();
        }

        private void lstConversations_ItemClick(object sender, ItemClickEventArgs e)
        {
            ConversationListItem item = e.Item as ConversationListItem;
            if (item != null)
            {
                this.MyShowDialog(new FormConversation(item.Conversation));
                // After the conversation has been viewed, the pending message notification is
                // cleared.
                Program.messageNotification.Remove();
                this.RefreshConversations();
            }
        }

        private void menuItemScan_Click(object sender, EventArgs e)
        {
            // The location is captured before the dialog so a change can be detected after it
            // closes.
            string location = Settings.Location;
            if (this.MyShowDialog(new FormScan()) == DialogResult.OK && Settings.Location != location)
            {
                // A new place starts its own list and counts.
                Program.ResetLocation();
                // The list is emptied only when the scan dialog returns OK and the location
                // changed.
                this.lstHoos.Clear();
            }
            this.UpdateHeader();
        }

        private void menuItemProfile_Click(object sender, EventArgs e)
        {
            if (this.MyShowDialog(new FormEditProfile(Settings.Profile)) == DialogResult.OK)
            {
                Settings.Save();
                // The edited profile is queued and comms are triggered at once, after saving
                // settings locally.
                Program.MelvolioComms.Enqueue(Settings.Profile);
                Program.CommsNow();
            }
        }

        private void menuItemOptions_Click(object sender, EventArgs e)
        {
            if (this.MyShowDialog(new FormOptions()) == DialogResult.OK)
            {
                Settings.Save();
            }
        }

        private void menuItemAbout_Click(object sender, EventArgs e)
        {
            this.MyShowDialog(new FormAbout());
        }

        private void menuItemExit_Click(object sender, EventArgs e)
        {
            this.Close();
        }

        #endregion

        /// <summary>
        /// Shows one list, hides the others and names it in the header.
        /// </summary>
        private void ShowList(int index)
        {
            // The modulo wraps any non-negative index into range, so callers may pass currentList
            // + 1 freely.
            this.currentList = index % this.lists.Length;
            for (int i = 0; i < this.lists.Length; i++)
            {
                this.lists[i].Visible = i == this.currentList;
            }
            this.header.Text = this.listTitles[this.currentList];
            // Focus goes to the visible list so the keys act on it.
            this.lists[this.currentList].Focus();
            this.UpdateHeader();
        }

        /// <summary>
        /// Rebuilds the conversation rows, newest first.
        /// </summary>
        private void RefreshConversations()
        {
            List<Conversation> conversations;
            // The lock is held only while copying, so the rows below are built without blocking
            // other threads that use the dictionary.
            lock (ConversationList.Conversations)
            {
                conversations = new List<Conversation>(ConversationList.Conversations.Values);
            }
            this.lstConversations.Clear();
            foreach (Conversation c in conversations)
            {
                // Conversations with no items yet get no row.
                if (c.MostRecentItem != null)
                {
                    this.lstConversations.Add(new ConversationListItem(c), false);
                }
            }
            this.lstConversations.Sort(CustomListBox.SortDirection.Descending);
            this.lstConversations.InvalidateList();
            this.UpdateHeader();
        }

        /// <summary>
        /// Scan counts from Program, unread messages, and the location or comms status.
        /// </summary>
        private void UpdateHeader()
        {
            bool unread = false;
            foreach (CustomListItem item in this.lstConversations.Items)
            {
                // The cast holds because RefreshConversations adds only ConversationListItem rows
                // to this list.
                unread |= ((ConversationListItem)item).Conversation.NumberOfUnreadItems > 0;
            }
            this.header.HasMessages = unread;
            this.header.NumHoos = Program.HooCountAtCurrentLocation;
            this.header.NumNewHoos = Program.NewHooCountAtCurrentLocation;
            this.header.HoosPerHour = Program.HoosPerHour;
            // On the chats list the second header line shows the comms status; on the other lists
            // it shows the location.
            this.header.Text2 = this.currentList == 1 ? Program.MelvolioComms.Status : Settings.Location;
            if (BluetoothScan.IsScanning || this.wasScanning)
            {
                // The time left is drawn on every paint; once more after the scan has ended puts
                // the location back in its place.
                this.header.Invalidate();
            }
            this.wasScanning = BluetoothScan.IsScanning;
        }

        public DialogResult MyShowDialog(Form frm)
        {
            // User interaction is recorded before and after the modal dialog, which blocks here
            // until it closes.
            Settings.MarkUserInteraction();
            // Setting Owner ties the dialog to this form while it is shown.
            frm.Owner = this;
            DialogResult dr = frm.ShowDialog();
            Settings.MarkUserInteraction();
            return dr;
        }

        protected override void Dispose(bool disposing)
        {
            if (disposing && (this.components != null))
            {
                this.components.Dispose();
            }
            base.Dispose(disposing);
        }

        #region Windows Form Designer generated code

        private void InitializeComponent()
        {
            this.components = new System.ComponentModel.Container();
            this.mainMenu1 = new System.Windows.Forms.MainMenu();
            this.menuItemScan = new System.Windows.Forms.MenuItem();
            this.menuItemMenu = new System.Windows.Forms.MenuItem();
            this.menuItemProfile = new System.Windows.Forms.MenuItem();
            this.menuItemOptions = new System.Windows.Forms.MenuItem();
            this.menuItemAbout = new System.Windows.Forms.MenuItem();
            this.menuItemExit = new System.Windows.Forms.MenuItem();
            this.header = new Pelvedor.Melvolio.Header();
            this.lstHoos = new Pelvedor.Melvolio.CustomListBox();
            this.lstConversations = new Pelvedor.Melvolio.CustomListBox();
            this.leagueTable = new LeagueTable.LeagueTablePanel();
            this.timerHeader = new System.Windows.Forms.Timer(this.components);
            this.SuspendLayout();
            // 
            // mainMenu1
            // 
            this.mainMenu1.MenuItems.Add(this.menuItemScan);
            this.mainMenu1.MenuItems.Add(this.menuItemMenu);
            // 
            // menuItemScan
            // 
            this.menuItemScan.Text = "Scan";
            this.menuItemScan.Click += new System.EventHandler(this.menuItemScan_Click);
            // 
            // menuItemMenu
            // 
            this.menuItemMenu.MenuItems.Add(this.menuItemProfile);
            this.menuItemMenu.MenuItems.Add(this.menuItemOptions);
            this.menuItemMenu.MenuItems.Add(this.menuItemAbout);
            this.menuItemMenu.MenuItems.Add(this.menuItemExit);
            this.menuItemMenu.Text = "Menu";
            // 
            // menuItemProfile
            // 
            this.menuItemProfile.Text = "My Profile";
            this.menuItemProfile.Click += new System.EventHandler(this.menuItemProfile_Click);
            // 
            // menuItemOptions
            // 
            this.menuItemOptions.Text = "Options";
            this.menuItemOptions.Click += new System.EventHandler(this.menuItemOptions_Click);
            // 
            // menuItemAbout
            // 
            this.menuItemAbout.Text = "About";
            this.menuItemAbout.Click += new System.EventHandler(this.menuItemAbout_Click);
            // 
            // menuItemExit
            // 
            this.menuItemExit.Text = "Exit";
            this.menuItemExit.Click += new System.EventHandler(this.menuItemExit_Click);
            // 
            // header
            // 
            this.header.AnimateIcon = true;
            this.header.Dock = System.Windows.Forms.DockStyle.Top;
            this.header.ForeColor = System.Drawing.Color.Black;
            this.header.LargeFont = Program.NormalBoldFont;
            this.header.Location = new System.Drawing.Point(0, 0);
            this.header.Name = "header";
            this.header.ShowMessages = true;
            this.header.ShowScanInfo = true;
            this.header.Size = new System.Drawing.Size(240, 52);
            this.header.SmallFont = Program.SmallNormalFont;
            this.header.TabIndex = 0;
            this.header.TabStop = false;
            this.header.Text = "Hoos here";
            // 
            // lstHoos
            // 
            this.lstHoos.Anchor = ((System.Windows.Forms.AnchorStyles)((((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Bottom)
            | System.Windows.Forms.AnchorStyles.Left)
            | System.Windows.Forms.AnchorStyles.Right)));
            this.lstHoos.Column1 = 4;
            this.lstHoos.Column2 = 20;
            this.lstHoos.EmptyMessage = "No hoos found here yet. Choose Scan to look for them.";
            this.lstHoos.Location = new System.Drawing.Point(0, 52);
            this.lstHoos.Name = "lstHoos";
            this.lstHoos.ShowSeparators = true;
            this.lstHoos.Size = new System.Drawing.Size(240, 242);
            this.lstHoos.TabIndex = 1;
            this.lstHoos.ItemClick += new System.EventHandler<ItemClickEventArgs>(this.lstHoos_ItemClick);
            // 
            // lstConversations
            // 
            this.lstConversations.Anchor = ((System.Windows.Forms.AnchorStyles)((((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Bottom)
            | System.Windows.Forms.AnchorStyles.Left)
            | System.Windows.Forms.AnchorStyles.Right)));
            this.lstConversations.Column1 = 4;
            this.lstConversations.Column2 = 20;
            this.lstConversations.EmptyMessage = "No chats yet. Open a hoo's profile to send a message.";
            this.lstConversations.Location = new System.Drawing.Point(0, 52);
            this.lstConversations.Name = "lstConversations";
            this.lstConversations.ShowSeparators = true;
            this.lstConversations.Size = new System.Drawing.Size(240, 242);
            this.lstConversations.TabIndex = 2;
            this.lstConversations.Visible = false;
            this.lstConversations.ItemClick += new System.EventHandler<ItemClickEventArgs>(this.lstConversations_ItemClick);
            // 
            // leagueTable
            // 
            this.leagueTable.Anchor = ((System.Windows.Forms.AnchorStyles)((((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Bottom)
            | System.Windows.Forms.AnchorStyles.Left)
            | System.Windows.Forms.AnchorStyles.Right)));
            this.leagueTable.Location = new System.Drawing.Point(0, 52);
            this.leagueTable.Name = "leagueTable";
            this.leagueTable.Size = new System.Drawing.Size(240, 242);
            this.leagueTable.TabIndex = 3;
            this.leagueTable.UseOffScreen = false;
            this.leagueTable.Visible = false;
            this.leagueTable.ItemClick += new System.EventHandler<ItemClickEventArgs>(this.leagueTable_ItemClick);
            // 
            // timerHeader
            // 
            this.timerHeader.Interval = 1000;
            this.timerHeader.Tick += new System.EventHandler(this.timerHeader_Tick);
            // 
            // FormMain
            // 
            this.AutoScaleDimensions = new System.Drawing.SizeF(131F, 131F);
            this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Dpi;
            this.ClientSize = new System.Drawing.Size(240, 294);
            this.Controls.Add(this.lstHoos);
            this.Controls.Add(this.lstConversations);
            this.Controls.Add(this.leagueTable);
            this.Controls.Add(this.header);
            this.Icon = Program.Icon;
            this.Menu = this.mainMenu1;
            this.Name = "FormMain";
            this.Text = "Melvolio";
            this.Closing += new System.ComponentModel.CancelEventHandler(this.FormMain_Closing);
            this.ResumeLayout(false);
        }

        #endregion
    }
}
