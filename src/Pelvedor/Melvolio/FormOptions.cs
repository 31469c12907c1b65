/*
 * A settings dialog with two check boxes, one for network use and one for Bluetooth invisibility.
 * On load it follows input panel changes (Pocket PC only) and changes to Bluetooth
 * discoverability. Closing removes those handlers. Only when OK set the result does closing write
 * the settings and switch the radio mode.
 */
using System;
using System.Drawing;
using System.Windows.Forms;
using InTheHand.Net.Bluetooth;
using Microsoft.WindowsCE.Forms;
using Microsoft.WindowsMobile.Status;
using LeagueTable;

namespace Pelvedor.Melvolio
{
    public class FormOptions : Form
    {
        /// <summary>
        /// Typed as object and created only on Pocket PC. Elsewhere it stays null, and the as-casts
        /// skip the input panel code.
        /// </summary>
        private object m_inputPanel;
        /// <summary>
        /// Kept in a field so its Changed handler stays attached while the form is open and can be
        /// removed in OnClosing.
        /// </summary>
        private SystemState m_bluetoothDiscoverableSetting;
        private System.ComponentModel.IContainer m_components;
        private MainMenu m_mainMenu;
        private Header m_header;
        private MenuItem m_menuCancel;
        private MenuItem m_menuOK;
        private Panel m_panelSip;
        private Panel2 m_panelMain;
        private CheckBox2 m_chkUseComms;
        private CheckBox2 m_chkInvis;

        public FormOptions()
        {
            InitializeComponent();
        }

        protected override void  OnLoad(EventArgs e)
        {
            base.OnLoad(e);

            if (DeviceInfo.Platform == "PocketPC")
            {
                m_inputPanel = new InputPanel();
                (m_inputPanel as InputPanel).EnabledChanged += OnSipChanged;
            }

            m_bluetoothDiscoverableSetting = new SystemState(SystemProperty.BluetoothStateDiscoverable);
            m_bluetoothDiscoverableSetting.Changed += new ChangeEventHandler(OnDiscoverableChanged);

            UpdateBluetoothStatus();
            m_chkUseComms.Checked = Settings.UseComms;
        }

        private delegate void RefreshCallback();

        /// <summary>
        /// Can be called from any thread and re-invokes itself on the UI thread. The box is checked
        /// when Bluetooth is not discoverable.
        /// </summary>
        private void UpdateBluetoothStatus()
        {
            if (this.InvokeRequired)
            {
                this.Invoke(new RefreshCallback(UpdateBluetoothStatus));
            }
            else
            {
                m_chkInvis.Checked = !SystemState.BluetoothStateDiscoverable;
            }
        }

        /// <summary>
        /// Swallows ObjectDisposedException for a change notice that arrives after the form is
        /// gone.
        /// </summary>
        private void OnDiscoverableChanged(object sender, ChangeEventArgs e)
        {
            try
            {
                UpdateBluetoothStatus();
            }
            catch (ObjectDisposedException)
            {
            }
        }
        
        protected override void OnPaintBackground(PaintEventArgs e)
        {
            BackgroundBitmap.DrawHooBackground(e.Graphics, this);
        }

        /// <summary>
        /// Sizes the spacer panel docked at the bottom to the input panel's height, so the
        /// fill-docked main panel shrinks above it.
        /// </summary>
        private void OnSipChanged(object sender, EventArgs e)
        {
            this.SuspendLayout();
            InputPanel inputPanel = m_inputPanel as InputPanel;
            if (inputPanel != null)
            {
                m_panelSip.Visible = inputPanel.Enabled;
                m_panelSip.Height = inputPanel.Bounds.Height;
            }
            this.ResumeLayout();
        }

        private void OnMenu_Cancel(object sender, EventArgs e)
        {
            this.DialogResult = DialogResult.Cancel;
            this.Close();
        }

        private void OnMenu_DONE(object sender, EventArgs e)
        {
            // On a modal form, setting DialogResult closes the form. OnClosing then applies the
            // settings.
            this.DialogResult = DialogResult.OK;
        }

        private void OnClosing(object sender, System.ComponentModel.CancelEventArgs e)
        {
            InputPanel inputPanel = m_inputPanel as InputPanel;
            if (inputPanel != null)
            {
                inputPanel.EnabledChanged -= OnSipChanged;
                inputPanel.Dispose();
            }
            m_bluetoothDiscoverableSetting.Changed -= new ChangeEventHandler(OnDiscoverableChanged);

            // Cancel or any other close leaves Settings and the radio untouched.
            if (this.DialogResult == DialogResult.OK)
            {
                Settings.UseComms = m_chkUseComms.Checked;
                // True exactly when the user left network use unchecked.
                Settings.ManuallyTurnedCommsOff = !Settings.UseComms;

                if (BluetoothRadio.PrimaryRadio != null)
                {
                    // A checked invisibility box selects Connectable, which is not discoverable.
                    // Unchecked selects Discoverable. The step is skipped when there is no primary
                    // radio.
                    BluetoothRadio.PrimaryRadio.Mode = m_chkInvis.Checked ? RadioMode.Connectable : RadioMode.Discoverable;
                }
            }
        }

        private void OnChangeInvis(object sender, EventArgs e)
        {
        }

        protected override void Dispose(bool disposing)
        {
            if (disposing && m_components != null)
            {
                m_components.Dispose();
            }
            base.Dispose(disposing);
        }

        /// <summary>
        /// The input panel spacer starts hidden, 1 pixel high and docked at the bottom, below the
        /// fill-docked main panel.
        /// </summary>
        private void InitializeComponent()
        {
            this.m_mainMenu = new MainMenu();
            this.m_menuCancel = new MenuItem();
            this.m_menuOK = new MenuItem();
            this.m_panelSip = new Panel();
            this.m_header = new Header();
            this.m_panelMain = new Panel2();
            this.m_chkUseComms = new CheckBox2();
            this.m_chkInvis = new CheckBox2();
            this.m_panelMain.SuspendLayout();
            this.SuspendLayout();
            // 
            // m_mainMenu
            // 
            this.m_mainMenu.MenuItems.Add(this.m_menuCancel);
            this.m_mainMenu.MenuItems.Add(this.m_menuOK);
            // 
            // m_menuCancel
            // 
            this.m_menuCancel.Text = "Cancel";
            this.m_menuCancel.Click += new EventHandler(this.OnMenu_Cancel);
            // 
            // m_menuOK
            // 
            this.m_menuOK.Text = "OK";
            this.m_menuOK.Click += new EventHandler(this.OnMenu_DONE);
            // 
            // m_panelSip
            // 
            this.m_panelSip.Dock = DockStyle.Bottom;
            this.m_panelSip.Location = new Point(0, 265);
            this.m_panelSip.Name = "panelSip";
            this.m_panelSip.Size = new Size(240, 1);
            this.m_panelSip.Visible = false;
            // 
            // m_header
            // 
            this.m_header.AnimateIcon = false;
            this.m_header.Dock = DockStyle.Top;
            this.m_header.ForeColor = Color.Black;
            this.m_header.HoosPerHour = 0;
            this.m_header.LargeFont = Program.NormalBoldFont;
            this.m_header.Location = new Point(0, 0);
            this.m_header.Name = "header1";
            this.m_header.NumHoos = 0;
            this.m_header.NumNewHoos = 0;
            this.m_header.ShowScanInfo = false;
            this.m_header.Size = new Size(240, 52);
            this.m_header.SmallFont = Program.SmallNormalFont;
            this.m_header.TabIndex = 10;
            this.m_header.TabStop = false;
            this.m_header.Text = "Settings";
            this.m_header.Text2 = null;
            // 
            // m_panelMain
            // 
            this.m_panelMain.AutoScroll = true;
            this.m_panelMain.Controls.Add(this.m_chkUseComms);
            this.m_panelMain.Controls.Add(this.m_chkInvis);
            this.m_panelMain.Dock = DockStyle.Fill;
            this.m_panelMain.Location = new Point(0, 0);
            this.m_panelMain.Name = "panelMain";
            this.m_panelMain.Size = new Size(240, 265);
            this.m_panelMain.UseOffScreen = false;
            // 
            // m_chkUseComms
            // 
            this.m_chkUseComms.Anchor = AnchorStyles.Top | AnchorStyles.Left | AnchorStyles.Right;
            this.m_chkUseComms.Checked = false;
            this.m_chkUseComms.Location = new Point(4, 66);
            this.m_chkUseComms.Name = "chkUseComms";
            this.m_chkUseComms.Size = new Size(233, 23);
            this.m_chkUseComms.TabIndex = 0;
            this.m_chkUseComms.Text = "Use Network";
            // 
            // m_chkInvis
            // 
            this.m_chkInvis.Anchor = AnchorStyles.Top | AnchorStyles.Left | AnchorStyles.Right;
            this.m_chkInvis.Checked = false;
            this.m_chkInvis.Location = new Point(4, 95);
            this.m_chkInvis.Name = "chkInvis";
            this.m_chkInvis.Size = new Size(233, 23);
            this.m_chkInvis.TabIndex = 1;
            this.m_chkInvis.Text = "Invisibility Cloak";
            this.m_chkInvis.Click += new EventHandler(this.OnChangeInvis);
            // 
            // FormOptions
            // 
            this.AutoScaleDimensions = new SizeF(131F, 131F);
            this.AutoScaleMode = AutoScaleMode.Dpi;
            this.AutoScroll = true;
            this.ClientSize = new Size(240, 266);
            this.Controls.Add(this.m_header);
            this.Controls.Add(this.m_panelMain);
            this.Controls.Add(this.m_panelSip);
            this.KeyPreview = true;
            this.Menu = this.m_mainMenu;
            this.Name = "FormOptions";
            this.Text = "Melvolio";
            this.Closing += new System.ComponentModel.CancelEventHandler(this.OnClosing);
            this.m_panelMain.ResumeLayout(false);
            this.ResumeLayout(false);
        }
    }
}
