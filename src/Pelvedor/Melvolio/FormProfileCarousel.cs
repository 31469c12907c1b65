/*
 * Shows a set of list items in a carousel, with a header holding the selected item's first two
 * rows. The user pages through the items with the arrow keys, opens a device's profile with
 * Return, and adopts or messages the selected device from the menu. Each change of selection
 * refreshes the header and the enabled state of the menu items. Every child dialog is bracketed by
 * Settings.MarkUserInteraction calls before and after it is shown.
 */
using System.Collections.Generic;
using System.Windows.Forms;
using System.Drawing;

namespace Pelvedor.Melvolio
{
    public class FormProfileCarousel : System.Windows.Forms.Form
    {
        #region designer code

        private System.ComponentModel.IContainer components;
        private MainMenu mainMenu1;
        private Header header1;
        private MenuItem menuItem5;
        private MenuItem menuItem2;
        private MenuItem miAdopt;
        private MenuItem miSend;
        private CarouselPanel carousel;

        /// <summary>
        /// Required for Windows Form Designer support
        /// </summary>
        public FormProfileCarousel(CustomListItem currentItem, List<CustomListItem> items)
        {
            //
            // Required for Windows Form Designer support
            //
            InitializeComponent();

            // InitializeComponent has to run first, because it creates carousel and hooks up its
            // SelectedChanged handler.
            carousel.Items = items;
            carousel.SelectedItem = currentItem;
        }

        protected override void OnLoad(System.EventArgs e)
        {
            base.OnLoad(e);
            // KeyPreview lets the form see the arrow and Return keys before the focused control
            // does.
            this.KeyPreview = true;
            // Refreshes the header and menu state for the item selected in the constructor.
            carousel_SelectedChanged(null, System.EventArgs.Empty);
        }

        protected override void OnKeyDown(KeyEventArgs e)
        {
            if (e.KeyCode == Keys.Left)
            {
                carousel.MoveRight();
            }
            if (e.KeyCode == Keys.Right)
            {
                carousel.MoveLeft();
            }

            // Return opens a modal profile for the selected item's device, and that form is
            // disposed once the dialog closes.
            if (e.KeyCode == Keys.Return && carousel.SelectedItem != null)
            {
                FormProfile frm = new FormProfile(carousel.SelectedItem.Device);
                frm.Owner = this;
                Settings.MarkUserInteraction();
                frm.ShowDialog();
                Settings.MarkUserInteraction();
                frm.Dispose();
            }
        }

        private void carousel_SelectedChanged(object sender, System.EventArgs e)
        {
            // The header is blanked and the method returns before touching the menu items.
            if (carousel.SelectedItem == null)
            {
                header1.Text = "";
                header1.Text2 = "";
                return;
            }
            header1.Text = carousel.SelectedItem.Row1;
            header1.Text2 = carousel.SelectedItem.Row2;

            // Sending is disabled when the item has no device or is this phone's own address.
            miSend.Enabled = carousel.SelectedItem.Device != null
                && carousel.SelectedItem.Device.Address != Program.BluetoothAddress;
            miAdopt.Enabled = carousel.SelectedItem.Device == null
                || carousel.SelectedItem.Device.Address != Program.BluetoothAddress
                || Program.Adopted.Contains(carousel.SelectedItem.Device.Address);
        }

        protected override void OnPaintBackground(PaintEventArgs e)
        {
            // Draws the shared background picture in place of a plain fill.
            BackgroundBitmap.DrawHooBackground(e.Graphics, this);
        }

        private void menuItem2_Click(object sender, System.EventArgs e)
        {
            // Done closes the form with DialogResult.Cancel.
            this.DialogResult = DialogResult.Cancel;
            this.Close();
        }

        private void menuItem4_Click(object sender, System.EventArgs e)
        {
            // Adopted is checked by address but given the whole device, so a device already
            // adopted under the same address is not added again. A missing selection or device
            // does nothing.
            if (carousel.SelectedItem != null && carousel.SelectedItem.Device != null
                && !Program.Adopted.Contains(carousel.SelectedItem.Device.Address))
            {
                Trace.Write("adding adoption '{0}', '{1}'", carousel.SelectedItem.Device.Address, carousel.SelectedItem.Device.Name);
                Program.Adopted.Add(carousel.SelectedItem.Device);
            }
        }

        private void miSend_Click(object sender, System.EventArgs e)
        {
            // With no selection the menu keeps its last state, so the click can come with none.
            if (carousel.SelectedItem != null && carousel.SelectedItem.Device != null)
            {
                MyShowDialog(new FormConversation(ConversationList.GetConversation(carousel.SelectedItem.Device)));
            }
        }

        /// <summary>
        /// Returns the dialog's result after marking user interaction on both sides of the modal
        /// call.
        /// </summary>
        public DialogResult MyShowDialog(Form frm)
        {
            Settings.MarkUserInteraction();
            frm.Owner = this;
            DialogResult dr = frm.ShowDialog();
            Settings.MarkUserInteraction();
            return dr;
        }

        protected override void Dispose(bool disposing)
        {
            // components is disposed only on an explicit Dispose, not from a finalizer.
            if (disposing)
            {
                if (components != null)
                {
                    components.Dispose();
                }
            }
            base.Dispose(disposing);
        }

        #region Windows Form Designer generated code
        /// <summary>
        /// Required method for Designer support - do not modify
        /// the contents of this method with the code editor.
        /// </summary>
        private void InitializeComponent()
        {
            this.mainMenu1 = new System.Windows.Forms.MainMenu();
            this.menuItem2 = new System.Windows.Forms.MenuItem();
            this.carousel = new Pelvedor.Melvolio.CarouselPanel();
            this.header1 = new Pelvedor.Melvolio.Header();
            this.menuItem5 = new System.Windows.Forms.MenuItem();
            this.miAdopt = new System.Windows.Forms.MenuItem();
            this.miSend = new System.Windows.Forms.MenuItem();
            this.SuspendLayout();
            // 
            // mainMenu1
            // 
            this.mainMenu1.MenuItems.Add(this.menuItem2);
            this.mainMenu1.MenuItems.Add(this.menuItem5);
            // 
            // menuItem2
            // 
            this.menuItem2.Text = "Done";
            this.menuItem2.Click += new System.EventHandler(this.menuItem2_Click);
            // 
            // carousel
            // 
            this.carousel.Anchor = ((System.Windows.Forms.AnchorStyles)((((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Bottom)
            | System.Windows.Forms.AnchorStyles.Left)
            | System.Windows.Forms.AnchorStyles.Right)));
            this.carousel.Location = new System.Drawing.Point(0, 52);
            this.carousel.Name = "carousel";
            this.carousel.Size = new System.Drawing.Size(240, 214);
            this.carousel.SelectedChanged += new System.EventHandler(this.carousel_SelectedChanged);
            // 
            // header1
            // 
            this.header1.AnimateIcon = false;
            this.header1.Dock = System.Windows.Forms.DockStyle.Top;
            this.header1.ForeColor = System.Drawing.Color.Black;
            this.header1.Location = new System.Drawing.Point(0, 0);
            this.header1.Name = "header1";
            this.header1.ShowScanInfo = false;
            this.header1.Size = new System.Drawing.Size(240, 52);
            this.header1.SmallFont = Pelvedor.Melvolio.Program.SmallNormalFont;
            this.header1.LargeFont = Pelvedor.Melvolio.Program.NormalBoldFont;
            this.header1.TabIndex = 10;
            this.header1.TabStop = false;
            this.header1.Text = "Profile";
            this.header1.Text2 = null;
            this.header1.HoosPerHour = 0;
            this.header1.NumHoos = 0;
            this.header1.NumNewHoos = 0;
            // 
            // menuItem5
            // 
            this.menuItem5.MenuItems.Add(this.miSend);
            this.menuItem5.MenuItems.Add(this.miAdopt);
            this.menuItem5.Text = "Menu";
            // 
            // miAdopt
            // 
            this.miAdopt.Text = "Adopt";
            this.miAdopt.Click += new System.EventHandler(this.menuItem4_Click);
            // 
            // miSend
            // 
            this.miSend.Text = "Send Message";
            this.miSend.Click += new System.EventHandler(this.miSend_Click);
            // 
            // FormProfile
            // 
            this.AutoScaleDimensions = new System.Drawing.SizeF(131F, 131F);
            this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Dpi;
            this.AutoScroll = true;
            this.ClientSize = new System.Drawing.Size(240, 266);
            this.Controls.Add(this.carousel);
            this.Controls.Add(this.header1);
            this.Menu = this.mainMenu1;
            this.Name = "FormProfile";
            this.Text = "Hoos";
            this.ResumeLayout(false);
        }
        #endregion
        #endregion
    }
}
