/*
 * Lets the user say where they are and how long to scan, then starts the Bluetooth scan. On load
 * it fills the duration combo and preselects the saved duration. It then shows either the
 * auto-complete box or the plain text box with its location list, and subscribes to
 * BluetoothScan.ScanFinished. Start copies the location and duration into Settings, stamps or adds
 * the location in LocationList, and calls BluetoothScan.Scan. Closing unsubscribes and disposes
 * the input panel. An OK close also saves LocationList. The menus change depending on whether a
 * scan is already running.
 */
using System;
using System.Collections.Generic;
using System.Windows.Forms;
using System.Drawing;
using Microsoft.WindowsCE.Forms;
using Microsoft.WindowsMobile.Status;
using System.ComponentModel;

namespace Pelvedor.Melvolio
{
    public class FormScan : Form
    {
        // Fields
        private IContainer components;
        private MainMenu mainMenu1;
        private MenuItem menuItemStart;
        private MenuItem menuItemDone;
        private MenuItem menuItemBack;
        private MenuItem menuItemStop;
        private Label2 labelLocation;
        private string lookup;
        private Panel2 panel21;
        private CustomListBox lstLocations;
        private LeagueTable.PlainTextBox txtLocation;
        private ComboBox cmbScan;
        private Panel panelSip;
        private bool useAutoComplete;
        private bool startCalled;
        private object inputPanel;
        private Header header;
        private AutoCompleteTextBox autoCompleteTextBox1;
        // Methods
        public FormScan()
        {
            this.InitializeComponent();
        }

        // Event delegates
        private void FormScan_Load(object sender, EventArgs e)
        {
            if (LeagueTable.DeviceInfo.Platform == "PocketPC")
            {
                this.inputPanel = new InputPanel();
                (this.inputPanel as InputPanel).EnabledChanged += new EventHandler(this.inputPanel_EnabledChanged);
            }

            this.cmbScan.Items.Add(new ScanComboItem("Scan Once", new TimeSpan(0, 0, 1)));
            this.cmbScan.Items.Add(new ScanComboItem("Scan for 5 mins", new TimeSpan(0, 5, 0)));
            this.cmbScan.Items.Add(new ScanComboItem("Scan for 10 mins", new TimeSpan(0, 10, 0)));
            this.cmbScan.Items.Add(new ScanComboItem("Scan for 20 mins", new TimeSpan(0, 20, 0)));
            this.cmbScan.Items.Add(new ScanComboItem("Scan for 30 mins", new TimeSpan(0, 30, 0)));
            this.cmbScan.Items.Add(new ScanComboItem("Scan for an hour", new TimeSpan(1, 0, 0)));
            this.cmbScan.Items.Add(new ScanComboItem("Scan for 2 hours", new TimeSpan(2, 0, 0)));
            this.cmbScan.Items.Add(new ScanComboItem("Scan for 4 hours", new TimeSpan(4, 0, 0)));
            this.cmbScan.Items.Add(new ScanComboItem("Scan for 8 hours", new TimeSpan(8, 0, 0)));
            // The arguments are days, hours, minutes, seconds and milliseconds, so this is 1000
            // days and 8 hours.
            this.cmbScan.Items.Add(new ScanComboItem("Scan forever", new TimeSpan(1000, 8, 0, 0, 0)));
            
            // Selects the item whose duration equals the saved Settings.ScanDuration in total
            // minutes, so a saved 5 minutes selects Scan for 5 mins. Any exception is swallowed.
            // With no match nothing is selected, and Start then keeps the old ScanDuration.
            try
            {
                foreach (ScanComboItem comboItem in this.cmbScan.Items)
                {
                    if (comboItem.Duration.TotalMinutes == Settings.ScanDuration.TotalMinutes)
                    {
                        this.cmbScan.SelectedItem = comboItem;
                        break;
                    }
                }
            }
            catch
            {
            }
            this.SuspendLayout();

            // SmartPhone uses the plain text box with the list under it; every other platform uses
            // the auto-complete box and hides both of those.
            this.useAutoComplete = LeagueTable.DeviceInfo.Platform != "SmartPhone";
            if(!this.useAutoComplete)
            {
                this.autoCompleteTextBox1.Visible = false;

                this.txtLocation.Text = Settings.Location;
                this.txtLocation.SelectionStart = this.txtLocation.Text.Length;
                this.txtLocation.Focus();
            }
            else
            {
                this.txtLocation.Visible = false;
                this.lstLocations.Visible = false;

                // With the list hidden, the combo box is re-anchored from the bottom to the top
                // and placed 4 pixels below the auto-complete box, whose height is set to match
                // the combo's.
                this.cmbScan.Anchor = System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Left | System.Windows.Forms.AnchorStyles.Right;
                this.cmbScan.Top = this.autoCompleteTextBox1.Top + this.autoCompleteTextBox1.Height + 4;
                this.autoCompleteTextBox1.Height = this.cmbScan.Height;

                this.autoCompleteTextBox1.CurrentText = Settings.Location;
                this.autoCompleteTextBox1.SelectAll();
                this.autoCompleteTextBox1.Focus();
            }

            // Subscribed on every load and removed in FormScan_Closing on every close.
            BluetoothScan.ScanFinished += new System.EventHandler(BluetoothScan_ScanFinished);

            this.SetMenuStates();
            this.RegenerateLocationList();
            
            this.ResumeLayout();
        }

        /// <summary>
        /// panelSip is docked at the bottom and takes the soft input panel's height while it is
        /// shown, so the Fill-docked panel21 shrinks above it.
        /// </summary>
        void inputPanel_EnabledChanged(object sender, EventArgs e)
        {
            this.SuspendLayout();
            InputPanel panel = this.inputPanel as InputPanel;
            if (panel != null)
            {
                this.panelSip.Visible = panel.Enabled;
                this.panelSip.Height = panel.Bounds.Height;
            }
            this.ResumeLayout();
        }

        /// <summary>
        /// While scanning, the left item reads Update and the right becomes a Menu submenu holding
        /// Back and Stop. Otherwise the right item is a plain Back. menuItemDone_Click depends on
        /// this and acts only when the submenu is empty.
        /// </summary>
        private void SetMenuStates()
        {
            if (BluetoothScan.IsScanning)
            {
                this.menuItemStart.Text = "Update";
                this.menuItemDone.Text = "Menu";
                this.menuItemDone.MenuItems.Add(this.menuItemBack);
                this.menuItemDone.MenuItems.Add(this.menuItemStop);
            }
            else
            {
                this.menuItemDone.MenuItems.Clear();
                this.menuItemDone.Text = "Back";
            }

            
        }
        
        /// <summary>
        /// Feeds the saved locations to whichever input is in use: as strings for the auto-complete
        /// box, or as items for the list, sorted descending with the typed text selected.
        /// </summary>
        private void RegenerateLocationList()
        {
            if (this.useAutoComplete)
            {
                List<string> items = new List<string>();
                foreach (LocationListItem item in LocationList.Locations)
                {
                    items.Add(item.Location);
                }
                this.autoCompleteTextBox1.SetItems(items.ToArray());
                return;
            }
            else
            {
                this.lstLocations.Clear();
                foreach (LocationListItem item in LocationList.Locations)
                {
                    this.lstLocations.Add(item, false);
                }

                this.lstLocations.Sort(CustomListBox.SortDirection.Descending);
                this.lstLocations.Select(this.txtLocation.Text);
                this.lstLocations.InvalidateList();
            }
        }

        protected override void OnPaintBackground(PaintEventArgs e)
        {
            BackgroundBitmap.DrawHooBackground(e.Graphics, this);
        }
        
        // Event Handlers

        private void menuItemStart_Click(object sender, EventArgs e)
        {
            // A fresh scan is started here and flagged in startCalled. While a scan runs, this
            // item reads Update and only closes with OK, so FormScan_Closing calls Start with the
            // new choices.
            if (!BluetoothScan.IsScanning)
            {
                if (!this.useAutoComplete)
                {
                    this.txtLocation.Focus();
                    this.txtLocation.Text = this.txtLocation.Text.Trim();
                }
                this.Start();
                this.startCalled = true;
            }
            this.DialogResult = DialogResult.OK;
        }

        private void menuItemDone_Click(object sender, EventArgs e)
        {
            // When the item has a submenu, a click only opens it; only the plain Back closes the
            // form.
            if (this.menuItemDone.MenuItems.Count == 0)
            {
                this.DialogResult = DialogResult.Cancel;
            }
        }

        private void menuItemBack_Click(object sender, EventArgs e)
        {
            this.DialogResult = DialogResult.Cancel;
        }
        private void menuItemStop_Click(object sender, EventArgs e)
        {
            // Closes with Cancel, so FormScan_Closing neither starts a scan nor saves the list.
            BluetoothScan.CancelScanning();
            this.DialogResult = DialogResult.Cancel;
        }

        /// <summary>
        /// Copies the chosen location into the text box, puts the caret at its end and stamps the
        /// item with the current time; LocationList is saved on an OK close.
        /// </summary>
        private void lstLocations_ItemClick(object sender, ItemClickEventArgs e)
        {
            Settings.MarkUserInteraction();

            LocationListItem item = e.Item as LocationListItem;
            if (item != null)
            {
                this.txtLocation.Text = item.Location;
                this.txtLocation.SelectionStart = this.txtLocation.Text.Length;
                this.txtLocation.Focus();
                item.When = DateTime.Now;
            }
        }

        /// <summary>
        /// Moving past the top of the list sends focus back to the text box, and moving past the
        /// bottom sends it to the combo box.
        /// </summary>
        private void lstLocations_CursorFellOffTop(object sender, EventArgs e)
        {
            Settings.MarkUserInteraction();
            this.txtLocation.Focus();
        }

        private void lstLocations_CursorFellOffBottom(object sender, EventArgs e)
        {
            Settings.MarkUserInteraction();
            this.cmbScan.Focus();
        }

        private void BluetoothScan_ScanFinished(object sender, EventArgs e)
        {
            try
            {
                // If the event is raised off the UI thread, the handler calls itself again on the
                // UI thread before it touches the menu items. ObjectDisposedException is ignored
                // when the form is already gone.
                if (this.InvokeRequired)
                {
                    this.Invoke(new EventHandler(this.BluetoothScan_ScanFinished));
                }
                else
                {
                    this.menuItemStart.Text = "Start";
                    this.menuItemStart.Enabled = true;                    
                }
            }
            catch (ObjectDisposedException)
            {
            }
        }

        private void FormScan_Closing(object sender, CancelEventArgs e)
        {
            BluetoothScan.ScanFinished -= new System.EventHandler(BluetoothScan_ScanFinished);
            if (this.inputPanel != null)
            {
                (this.inputPanel as InputPanel).EnabledChanged -= new EventHandler(this.inputPanel_EnabledChanged);
                (this.inputPanel as InputPanel).Dispose();
            }

            // Only an OK close records the choice and saves LocationList; Back and Stop close with
            // Cancel and skip this.
            if (this.DialogResult == DialogResult.OK)
            {
                Settings.MarkUserInteraction();

                // Unless menuItemStart_Click has already called Start, Start runs here, so it
                // runs once either way.
                if (BluetoothScan.IsScanning && !this.startCalled) this.Start();

                LocationList.Save();
            }
        }
        
        /// <summary>
        /// Case-insensitive prefix search: the first matching item is selected and scrolled into
        /// view, and with no match the selection stays. Empty text matches the first item.
        /// </summary>
        void txtLocation_TextChanged(object sender, EventArgs e)
        {
            lookup = this.txtLocation.Text;
            for (int i = 0; i < this.lstLocations.Items.Count; i++)
            {
                LocationListItem item = (LocationListItem)this.lstLocations.Items[i];

                if (item.Location.ToUpper().StartsWith(lookup.ToUpper()))
                {
                    this.lstLocations.SelectedIndex = i;
                    this.lstLocations.EnsureSelectionVisible();
                    return;
                }
            }
        }

        /// <summary>
        /// Each time the text box gains focus, the list is placed directly under it and shown.
        /// </summary>
        private void txtLocation_GotFocus(object sender, EventArgs e)
        {
            this.lstLocations.Top = this.txtLocation.Bottom;
            this.lstLocations.Visible = true;
        }

        // Functions
        private void Start()
        {
            if (this.useAutoComplete)
            {
                Settings.Location = this.autoCompleteTextBox1.Item().Trim();
            }
            else
            {
                Settings.Location = this.txtLocation.Text.Trim();
            }

            // With nothing selected in the combo, the previous ScanDuration is kept.
            ScanComboItem item = this.cmbScan.SelectedItem as ScanComboItem;
            if (item != null)
            {
                Settings.ScanDuration = item.Duration;
            }

            // The match is exact and case-sensitive. Every matching item gets the current time,
            // and an unmatched location is added as a new item.
            bool matched = false;
            foreach (LocationListItem locationItem in LocationList.Locations)
            {
                if (locationItem.Location == Settings.Location)
                {
                    locationItem.When = DateTime.Now;
                    matched = true;
                }
            }

            if (!matched)
            {
                LocationList.Locations.Add(new LocationListItem(Settings.Location, DateTime.Now, false));
            }

            // start the process running
            BluetoothScan.Scan();
        }

        #region Dispose

        protected override void Dispose(bool disposing)
        {
            if (disposing && (this.components != null))
            {
                this.components.Dispose();
            }
            base.Dispose(disposing);
        }
        #endregion

#region IDE Generated Code

        /// <summary>
        /// txtLocation and autoCompleteTextBox1 share one position, and FormScan_Load hides
        /// whichever is unused. panelSip starts 1 pixel high.
        /// </summary>
        private void InitializeComponent()
        {
            this.mainMenu1 = new System.Windows.Forms.MainMenu();
            this.menuItemStart = new System.Windows.Forms.MenuItem();
            this.menuItemDone = new System.Windows.Forms.MenuItem();
            this.menuItemBack = new System.Windows.Forms.MenuItem();
            this.menuItemStop = new System.Windows.Forms.MenuItem();
            this.panel21 = new Pelvedor.Melvolio.Panel2();
            this.cmbScan = new System.Windows.Forms.ComboBox();
            this.labelLocation = new Pelvedor.Melvolio.Label2();
            this.autoCompleteTextBox1 = new Pelvedor.Melvolio.AutoCompleteTextBox();
            this.lstLocations = new Pelvedor.Melvolio.CustomListBox();
            this.txtLocation = new LeagueTable.PlainTextBox();
            this.header = new Pelvedor.Melvolio.Header();
            this.panelSip = new System.Windows.Forms.Panel();
            this.panel21.SuspendLayout();
            this.SuspendLayout();
            // 
            // mainMenu1
            // 
            this.mainMenu1.MenuItems.Add(this.menuItemStart);
            this.mainMenu1.MenuItems.Add(this.menuItemDone);
            // 
            // menuItemStart
            // 
            this.menuItemStart.Text = "Start";
            this.menuItemStart.Click += new System.EventHandler(this.menuItemStart_Click);
            // 
            // menuItemDone
            // 
            this.menuItemDone.Text = "Done";
            this.menuItemDone.Click += new System.EventHandler(this.menuItemDone_Click);
            // 
            // menuItemBack
            // 
            this.menuItemBack.Text = "Back";
            this.menuItemBack.Click += new System.EventHandler(this.menuItemBack_Click);
            // 
            // menuItemStop
            // 
            this.menuItemStop.Text = "Stop";
            this.menuItemStop.Click += new System.EventHandler(this.menuItemStop_Click);
            // 
            // panel21
            // 
            this.panel21.AutoScroll = true;
            this.panel21.Controls.Add(this.cmbScan);
            this.panel21.Controls.Add(this.labelLocation);
            this.panel21.Controls.Add(this.autoCompleteTextBox1);
            this.panel21.Controls.Add(this.lstLocations);
            this.panel21.Controls.Add(this.txtLocation);
            this.panel21.Dock = System.Windows.Forms.DockStyle.Fill;
            this.panel21.Location = new System.Drawing.Point(0, 50);
            this.panel21.Name = "panel21";
            this.panel21.Size = new System.Drawing.Size(240, 215);
            this.panel21.UseOffScreen = false;
            //
            // cmbScan
            // 
            this.cmbScan.Anchor = ((System.Windows.Forms.AnchorStyles)((System.Windows.Forms.AnchorStyles.Bottom | System.Windows.Forms.AnchorStyles.Left | System.Windows.Forms.AnchorStyles.Right)));
            this.cmbScan.Location = new System.Drawing.Point(3, 182);
            this.cmbScan.Name = "cmbScan";
            this.cmbScan.Size = new System.Drawing.Size(232, 30);
            this.cmbScan.TabIndex = 6;
            // 
            // labelLocation
            // 
            this.labelLocation.Alignment = Label2.LabelAlignment.Left;
            this.labelLocation.Anchor = ((System.Windows.Forms.AnchorStyles)(((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Left)
                        | System.Windows.Forms.AnchorStyles.Right)));
            this.labelLocation.Enabled = false;
            this.labelLocation.Font = Program.SmallBoldFont;
            this.labelLocation.ForeColor = Color.DarkSlateGray;
            this.labelLocation.Location = new System.Drawing.Point(7, 3);
            this.labelLocation.Name = "labelLocation";
            this.labelLocation.Size = new System.Drawing.Size(232, 20);
            this.labelLocation.TabIndex = 1;
            this.labelLocation.Text = "Where are you?";
            // 
            // autoCompleteTextBox1
            // 
            this.autoCompleteTextBox1.Anchor = ((System.Windows.Forms.AnchorStyles)(((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Left)
                        | System.Windows.Forms.AnchorStyles.Right)));
            this.autoCompleteTextBox1.Location = new System.Drawing.Point(4, 25);
            this.autoCompleteTextBox1.Name = "autoCompleteTextBox1";
            this.autoCompleteTextBox1.Size = new System.Drawing.Size(232, 30);
            this.autoCompleteTextBox1.TabIndex = 2;
            // 
            // lstLocations
            // 
            this.lstLocations.Anchor = ((System.Windows.Forms.AnchorStyles)((((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Bottom)
                        | System.Windows.Forms.AnchorStyles.Left)
                        | System.Windows.Forms.AnchorStyles.Right)));
            this.lstLocations.BackColor = Color.White;
            this.lstLocations.BorderColor = Color.DarkBlue;
            this.lstLocations.Column1 = 4;
            this.lstLocations.Column2 = 4;
            this.lstLocations.Column3 = 0;
            this.lstLocations.ForeColor = Color.DarkBlue;
            this.lstLocations.FreezeDisplay = false;
            this.lstLocations.ListTop = 0;
            this.lstLocations.Location = new System.Drawing.Point(4, 55);
            this.lstLocations.Name = "lstLocations";
            this.lstLocations.PassFocusOn = true;
            this.lstLocations.Row1 = 2;
            this.lstLocations.Row2 = 14;
            this.lstLocations.Row3 = 26;
            this.lstLocations.Row4 = 38;
            this.lstLocations.SelectedFontColor = Color.White;
            this.lstLocations.SelectedIndex = 0;
            this.lstLocations.ShowBackgroundBitmap = true;
            this.lstLocations.ShowNumbers = false;
            this.lstLocations.ShowSeparators = false;
            this.lstLocations.Size = new System.Drawing.Size(232, 121);
            this.lstLocations.TabIndex = 4;
            this.lstLocations.Text = "customListBox1";
            this.lstLocations.UnSelectedFontColor = Color.Black;
            this.lstLocations.LoseFocusDown += new System.EventHandler(this.lstLocations_CursorFellOffBottom);
            this.lstLocations.LoseFocusUp += new System.EventHandler(this.lstLocations_CursorFellOffTop);
            this.lstLocations.ItemClick += new System.EventHandler<ItemClickEventArgs>(this.lstLocations_ItemClick);
            // 
            // txtLocation
            // 
            this.txtLocation.Anchor = ((System.Windows.Forms.AnchorStyles)(((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Left)
                        | System.Windows.Forms.AnchorStyles.Right)));
            this.txtLocation.Location = new System.Drawing.Point(4, 25);
            this.txtLocation.Name = "txtLocation";
            this.txtLocation.Size = new System.Drawing.Size(232, 30);
            this.txtLocation.TabIndex = 3;
            this.txtLocation.GotFocus += new System.EventHandler(this.txtLocation_GotFocus);
            this.txtLocation.TextChanged += new System.EventHandler(this.txtLocation_TextChanged);
            // 
            // header
            // 
            this.header.AnimateIcon = false;
            this.header.Dock = System.Windows.Forms.DockStyle.Top;
            this.header.ForeColor = Color.Black;
            this.header.HoosPerHour = 0;
            this.header.LargeFont = Program.NormalBoldFont;
            this.header.Location = new System.Drawing.Point(0, 0);
            this.header.Name = "header";
            this.header.NumHoos = 0;
            this.header.NumNewHoos = 0;
            this.header.ShowScanInfo = false;
            this.header.Size = new System.Drawing.Size(240, 50);
            this.header.SmallFont = Program.SmallNormalFont;
            this.header.TabIndex = 0;
            this.header.TabStop = false;
            this.header.Text = "Scan";
            this.header.Text2 = "See hoo's around";
            // 
            // panelSip
            // 
            this.panelSip.Dock = System.Windows.Forms.DockStyle.Bottom;
            this.panelSip.Location = new System.Drawing.Point(0, 265);
            this.panelSip.Name = "panelSip";
            this.panelSip.Size = new System.Drawing.Size(240, 1);
            // 
            // FormScan
            // 
            this.AutoScaleDimensions = new System.Drawing.SizeF(131F, 131F);
            this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Dpi;
            this.AutoScroll = true;
            this.BackColor = System.Drawing.Color.AliceBlue;
            this.ClientSize = new System.Drawing.Size(240, 266);
            this.Controls.Add(this.panel21);
            this.Controls.Add(this.header);
            this.Controls.Add(this.panelSip);
            this.Menu = this.mainMenu1;
            this.Name = "FormScan";
            this.Text = "Where are you?";
            this.Closing += new System.ComponentModel.CancelEventHandler(this.FormScan_Closing);
            this.Load += new System.EventHandler(this.FormScan_Load);
            this.panel21.ResumeLayout(false);
            this.ResumeLayout(false);
        }

#endregion
    }
}
