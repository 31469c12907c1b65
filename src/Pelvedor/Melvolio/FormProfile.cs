/*
 * Shows a device's profile (name, last-seen text, photo, age, gender and tags) in a scrollable
 * panel under a header. The constructor requests a fresh profile unless one was requested
 * recently, subscribes to the profile's Changed event, and starts a photo load when only a path is
 * known. DrawData fills the controls on load and again on each profile change; notifications from
 * other threads are first marshalled to the UI thread. The subscription is removed by Done or in
 * Dispose. OnResize lays the controls out for landscape or portrait, and the arrow keys scroll the
 * panel by 16 pixels.
 */
using System;
using System.Windows.Forms;
using System.Drawing;

namespace Pelvedor.Melvolio
{
    public class FormProfile : Form
    {
        private System.ComponentModel.IContainer components;

        private MainMenu mainMenu1;
        private Header header1;
        private PhotoDisplay photoDisplay1;
        private Panel2 panel1;
        private Melvolio.Label2 labelAge;
        private Melvolio.Label2 displayAge;
        private Melvolio.Label2 labelGender;
        private Melvolio.Label2 displayGender;
        private Melvolio.Label2 labelTags;
        private Melvolio.Label2 displayTags;
        private MenuItem menuItem1;
        private MenuItem menuItem3;

        /// <summary>
        /// May be null: the header then shows "Unknown", the fields keep their designer text and
        /// Send Message is disabled.
        /// </summary>
        private readonly Device _device;

        /// <summary>
        /// Matches the signature of _device_ProfileChanged, so the handler can hand itself to
        /// Invoke.
        /// </summary>
        private delegate void RefreshCallback();

        #region Dispose

        // Clean up any resources being used.
        protected override void Dispose(bool disposing)
        {
            if (disposing && (components != null))
            {
                components.Dispose();
            }
            // Closed by any other way than Done, the form still listens to the profile.
            if (disposing && this._device != null && this._device.Profile != null)
            {
                // If Done already removed the handler, removing it again changes nothing.
                this._device.Profile.Changed -= _device_ProfileChanged;
            }

            base.Dispose(disposing);
        }

        #endregion

        #region Windows Form Designer generated code

        /// <summary>
        /// These positions and sizes apply until OnResize recomputes them when the form's size
        /// changes.
        /// </summary>
        private void InitializeComponent()
        {
            this.mainMenu1 = new System.Windows.Forms.MainMenu();
            this.menuItem1 = new System.Windows.Forms.MenuItem();
            this.panel1 = new Pelvedor.Melvolio.Panel2();
            this.photoDisplay1 = new Pelvedor.Melvolio.PhotoDisplay();
            this.labelAge = new Pelvedor.Melvolio.Label2();
            this.displayAge = new Pelvedor.Melvolio.Label2();
            this.labelTags = new Pelvedor.Melvolio.Label2();
            this.displayTags = new Pelvedor.Melvolio.Label2();
            this.labelGender = new Pelvedor.Melvolio.Label2();
            this.displayGender = new Pelvedor.Melvolio.Label2();
            this.header1 = new Pelvedor.Melvolio.Header();
            this.menuItem3 = new System.Windows.Forms.MenuItem();
            this.panel1.SuspendLayout();
            this.SuspendLayout();
            // 
            // mainMenu1
            // 
            this.mainMenu1.MenuItems.Add(this.menuItem1);
            this.mainMenu1.MenuItems.Add(this.menuItem3);
            // 
            // menuItem1
            // 
            this.menuItem1.Text = "Done";
            this.menuItem1.Click += new System.EventHandler(this.menuItem1_Click);
            // 
            // panel1
            // 
            this.panel1.AutoScroll = true;
            this.panel1.Controls.Add(this.photoDisplay1);
            this.panel1.Controls.Add(this.labelAge);
            this.panel1.Controls.Add(this.displayAge);
            this.panel1.Controls.Add(this.labelTags);
            this.panel1.Controls.Add(this.displayTags);
            this.panel1.Controls.Add(this.labelGender);
            this.panel1.Controls.Add(this.displayGender);
            this.panel1.Dock = System.Windows.Forms.DockStyle.Fill;
            this.panel1.Location = new System.Drawing.Point(0, 52);
            this.panel1.Name = "panel1";
            this.panel1.Size = new System.Drawing.Size(240, 214);
            this.panel1.UseOffScreen = false;
            // 
            // photoDisplay1
            // 
            this.photoDisplay1.HighlightImage = null;
            this.photoDisplay1.Location = new System.Drawing.Point(3, 6);
            this.photoDisplay1.Name = "photoDisplay1";
            this.photoDisplay1.Photo = null;
            this.photoDisplay1.PictureName = null;
            this.photoDisplay1.ReadOnly = true;
            this.photoDisplay1.ShowHighlight = false;
            this.photoDisplay1.Size = new System.Drawing.Size(48, 48);
            this.photoDisplay1.Stretch = true;
            this.photoDisplay1.TabIndex = 10;
            this.photoDisplay1.Text = "photoDisplay1";
            this.photoDisplay1.PhotoMaskColor = System.Drawing.Color.Empty;
            // 
            // labelAge
            // 
            this.labelAge.Alignment = Pelvedor.Melvolio.Label2.LabelAlignment.Left;
            this.labelAge.Enabled = false;
            this.labelAge.ForeColor = System.Drawing.Color.DarkGray;
            this.labelAge.Location = new System.Drawing.Point(75, 4);
            this.labelAge.Name = "labelAge";
            this.labelAge.Size = new System.Drawing.Size(65, 22);
            this.labelAge.TabIndex = 17;
            this.labelAge.Text = "Age";
            // 
            // displayAge
            // 
            this.displayAge.Alignment = Pelvedor.Melvolio.Label2.LabelAlignment.Left;
            this.displayAge.Anchor = ((System.Windows.Forms.AnchorStyles)(((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Left) 
            | System.Windows.Forms.AnchorStyles.Right)));
            this.displayAge.Enabled = false;
            this.displayAge.ForeColor = System.Drawing.Color.FromArgb(((int)(((byte)(64)))), ((int)(((byte)(64)))), ((int)(((byte)(64)))));
            this.displayAge.Location = new System.Drawing.Point(140, 4);
            this.displayAge.Name = "displayAge";
            this.displayAge.Size = new System.Drawing.Size(72, 22);
            this.displayAge.TabIndex = 16;
            this.displayAge.Text = "Not Specified";
            // 
            // labelTags
            // 
            this.labelTags.Alignment = Pelvedor.Melvolio.Label2.LabelAlignment.Left;
            this.labelTags.Enabled = false;
            this.labelTags.ForeColor = System.Drawing.Color.DarkGray;
            this.labelTags.Location = new System.Drawing.Point(4, 92);
            this.labelTags.Name = "labelTags";
            this.labelTags.Size = new System.Drawing.Size(136, 22);
            this.labelTags.TabIndex = 15;
            this.labelTags.Text = "Tags";
            // 
            // displayTags
            // 
            this.displayTags.Alignment = Pelvedor.Melvolio.Label2.LabelAlignment.Left;
            this.displayTags.Anchor = ((System.Windows.Forms.AnchorStyles)(((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Left) 
            | System.Windows.Forms.AnchorStyles.Right)));
            this.displayTags.Enabled = false;
            this.displayTags.ForeColor = System.Drawing.Color.FromArgb(((int)(((byte)(64)))), ((int)(((byte)(64)))), ((int)(((byte)(64)))));
            this.displayTags.Location = new System.Drawing.Point(4, 114);
            this.displayTags.Name = "displayTags";
            this.displayTags.Size = new System.Drawing.Size(230, 65);
            this.displayTags.TabIndex = 14;
            this.displayTags.Text = "";
            // 
            // labelGender
            // 
            this.labelGender.Alignment = Pelvedor.Melvolio.Label2.LabelAlignment.Left;
            this.labelGender.Enabled = false;
            this.labelGender.ForeColor = System.Drawing.Color.DarkGray;
            this.labelGender.Location = new System.Drawing.Point(75, 26);
            this.labelGender.Name = "labelGender";
            this.labelGender.Size = new System.Drawing.Size(65, 22);
            this.labelGender.TabIndex = 13;
            this.labelGender.Text = "Gender";
            // 
            // displayGender
            // 
            this.displayGender.Alignment = Pelvedor.Melvolio.Label2.LabelAlignment.Left;
            this.displayGender.Anchor = ((System.Windows.Forms.AnchorStyles)(((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Left) 
            | System.Windows.Forms.AnchorStyles.Right)));
            this.displayGender.Enabled = false;
            this.displayGender.ForeColor = System.Drawing.Color.FromArgb(((int)(((byte)(64)))), ((int)(((byte)(64)))), ((int)(((byte)(64)))));
            this.displayGender.Location = new System.Drawing.Point(140, 26);
            this.displayGender.Name = "displayGender";
            this.displayGender.Size = new System.Drawing.Size(159, 22);
            this.displayGender.TabIndex = 12;
            this.displayGender.Text = "Unknown";
            // 
            // header1
            // 
            this.header1.AnimateIcon = false;
            this.header1.Dock = System.Windows.Forms.DockStyle.Top;
            this.header1.ForeColor = System.Drawing.Color.Black;
            this.header1.HoosPerHour = 0;
            this.header1.LargeFont = Melvolio.Program.NormalBoldFont;
            this.header1.Location = new System.Drawing.Point(0, 0);
            this.header1.Name = "header1";
            this.header1.NumHoos = 0;
            this.header1.NumNewHoos = 0;
            this.header1.ShowScanInfo = false;
            this.header1.Size = new System.Drawing.Size(240, 52);
            this.header1.SmallFont = Melvolio.Program.SmallNormalFont;
            this.header1.TabIndex = 10;
            this.header1.TabStop = false;
            this.header1.Text = "Profile";
            this.header1.Text2 = null;
            // 
            // menuItem3
            // 
            this.menuItem3.Text = "Send Message";
            this.menuItem3.Click += new System.EventHandler(this.menuItem3_Click);
            // 
            // FormProfile
            // 
            this.AutoScaleDimensions = new System.Drawing.SizeF(131F, 131F);
            this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Dpi;
            this.AutoScroll = true;
            this.ClientSize = new System.Drawing.Size(240, 266);
            this.Controls.Add(this.panel1);
            this.Controls.Add(this.header1);
            this.Menu = this.mainMenu1;
            this.Name = "FormProfile";
            this.Text = "Info";
            this.panel1.ResumeLayout(false);
            this.ResumeLayout(false);

        }

        #endregion

        #region Constructors

        public FormProfile(Device device)
        {
            this.InitializeComponent();
            this._device = device;

            // Skips the request when one was made recently, so reopening the form does not send a
            // request each time.
            if (device != null && !device.RequestedProfileRecently)
            {
                device.RequestProfile();
            }

            if (device != null)
            {
                Profile p = this._device.Profile;

                if (p != null)
                {
                    p.Changed += new Profile.ChangedHandler(_device_ProfileChanged);
                    // A photo is loaded only when a path exists and no photo is held yet; a load
                    // that finishes later is expected to raise Changed and redraw.
                    if (p.Photo == null && !string.IsNullOrEmpty(p.PhotoPath))
                    {
                        p.LoadPhoto();
                    }
                }

                // Only the window title uses the device name; DrawData puts the profile name in
                // the header when a profile exists.
                this.Text = this._device.Name;
            }
        }

        #endregion

        #region Event Handlers

        protected override void OnLoad(EventArgs e)
        {
            base.OnLoad(e);

            // A conversation needs a device, so Send Message is disabled without one.
            this.menuItem3.Enabled = !(this._device == null);

            this.DrawData();

            // Lets the form's OnKeyDown see the arrow keys before the focused child control does.
            this.KeyPreview = true;
        }

        protected override void OnKeyDown(KeyEventArgs e)
        {
            if (e.KeyCode == Keys.Up)
            {
                // The getter returns the scroll offset as negative numbers, while the setter takes
                // positive ones, hence the negation. For example, scrolled 32 down, Y reads -32
                // and setting 32 - 16 = 16 moves up one step.
                this.panel1.AutoScrollPosition = new Point(this.panel1.AutoScrollPosition.X, -this.panel1.AutoScrollPosition.Y - 16);
            }
            if (e.KeyCode == Keys.Down)
            {
                this.panel1.AutoScrollPosition = new Point(this.panel1.AutoScrollPosition.X, -this.panel1.AutoScrollPosition.Y + 16);
            }
            if (e.KeyCode == Keys.Left)
            {
                this.panel1.AutoScrollPosition = new Point(-this.panel1.AutoScrollPosition.X - 16, this.panel1.AutoScrollPosition.Y);
            }
            if (e.KeyCode == Keys.Right)
            {
                this.panel1.AutoScrollPosition = new Point(-this.panel1.AutoScrollPosition.X + 16, this.panel1.AutoScrollPosition.Y);
            }
        }

        protected override void OnResize(EventArgs e)
        {
            // In landscape the photo is a square as tall as the area below the header, less 2, and
            // every label sits to its right.
            if (this.ClientSize.Width > this.ClientSize.Height)	// landscape
            {
                this.photoDisplay1.Location = new Point(2, 2);
                this.photoDisplay1.Size = new Size(this.ClientSize.Height - this.header1.Bottom - 2,
                    this.ClientSize.Height - this.header1.Bottom - 2);
                this.labelAge.Location = new Point(this.photoDisplay1.Right + 2, this.photoDisplay1.Top);
                this.displayAge.Location = new Point(this.labelAge.Right + 2, this.labelAge.Top);
                this.displayAge.Width = this.ClientSize.Width - this.displayAge.Left - 8;
                this.labelGender.Location = new Point(this.photoDisplay1.Right + 2, this.labelAge.Bottom + 2);
                this.displayGender.Location = new Point(this.displayAge.Left, this.labelGender.Top);
                this.displayGender.Width = this.ClientSize.Width - this.displayGender.Left - 8;
                this.labelTags.Location = new Point(this.photoDisplay1.Right + 2, this.labelGender.Bottom + 2);
                this.labelTags.Width = this.ClientSize.Width - this.labelTags.Left - 8;
                this.displayTags.Location = new Point(this.photoDisplay1.Right + 2, this.labelTags.Bottom + 2);
                this.displayTags.Size = new Size(this.ClientSize.Width - this.displayTags.Left - 8, this.ClientSize.Height - this.displayTags.Top - 2);
            }
            else		// portrait
            {
                // In portrait the photo side is the smaller of the height left after the header,
                // four label rows of label height plus 2, and 4 more, and the width less 10. At
                // 240x266 with a 52 header and 22-high labels: 266-52-96-4 = 114 against 230, so
                // 114, centred at x = 63.
                int photosize = Math.Min(this.ClientSize.Height - (this.header1.Height) - (this.labelAge.Height + 2) * 4 - 4, this.ClientSize.Width - 2 - 8);
                this.photoDisplay1.Location = new Point((this.ClientSize.Width - photosize) / 2, 2);
                this.photoDisplay1.Size = new Size(photosize, photosize);
                this.labelAge.Location = new Point(2, this.photoDisplay1.Bottom + 2);
                this.displayAge.Location = new Point(this.labelAge.Right + 2, this.labelAge.Top);
                this.displayAge.Width = this.ClientSize.Width - this.displayAge.Left - 8;
                this.labelGender.Location = new Point(2, this.labelAge.Bottom + 2);
                this.displayGender.Location = new Point(this.displayAge.Left, this.labelGender.Top);
                this.displayGender.Width = this.ClientSize.Width - this.displayGender.Left - 8;
                this.labelTags.Location = new Point(2, this.labelGender.Bottom + 2);
                this.labelTags.Width = this.labelGender.Width;
                this.displayTags.Location = new Point(displayGender.Left, this.labelGender.Bottom + 2);
                this.displayTags.Size = new Size(this.ClientSize.Width - this.displayTags.Left - 8, this.ClientSize.Height - this.displayTags.Top - 2);
            }
        }

        /// <summary>
        /// Changed may be raised off the UI thread; Invoke reruns this method on it. A form
        /// disposed before or during the call throws ObjectDisposedException, which is ignored.
        /// </summary>
        private void _device_ProfileChanged()
        {
            try
            {
                if (this.InvokeRequired)
                {
                    this.Invoke(new RefreshCallback(_device_ProfileChanged));
                }
                else
                {
                    if (this._device.Profile.Photo == null &&
                        !string.IsNullOrEmpty(this._device.Profile.PhotoPath))
                    {
                        this._device.Profile.LoadPhoto();
                    }
                    this.DrawData();
                }
            }
            catch (ObjectDisposedException) { }
        }

        private void DrawData()
        {
            // Falls back from "Unknown" to the device name to the profile name, the last that
            // applies winning.
            string n = this._device == null ? "Unknown" : this._device.Name;

            if (this._device != null &&
                this._device.Profile != null)
            {
                n = this._device.Profile.Name;
            }

            this.header1.Text = n;
            if (this._device != null &&
                this._device.LastSeenByMe != null)
            {
                // Prefers time since this device last saw it; otherwise the interesting sighting
                // is shown as "location, when". With neither, Text2 keeps its earlier value.
                this.header1.Text2 = this._device == null ? "" : Program.TimeSpanString(Program.MelvolioTime - this._device.LastSeenByMe.When);
            }
            else if (this._device != null &&
                this._device.InterestingSighting != null)
            {
                Sighting s = this._device.InterestingSighting;
                this.header1.Text2 = string.Format("{1}, {0}", s.When, s.Location);
            }

            if (this._device != null)
            {
                if (this._device.Profile != null)
                {
                    // An age of 0 or less shows blank. A gender beginning with M or F shows as Male
                    // or Female, as FormEditProfile reads it; anything else shows blank.
                    this.displayAge.Text = this._device.Profile.Age > 0 ? this._device.Profile.Age.ToString() : "";
                    this.displayGender.Text = string.IsNullOrEmpty(this._device.Profile.Gender) ? "" : (this._device.Profile.Gender.ToUpper().StartsWith("M") ? "Male" : this._device.Profile.Gender.ToUpper().StartsWith("F") ? "Female" : "");
                    this.displayTags.Text = string.IsNullOrEmpty(this._device.Profile.Tags) ? "" : this._device.Profile.Tags;
                }
                // The photo is requested at the display's current size, so a later resize keeps
                // the image fetched at the old size until the next redraw.
                this.photoDisplay1.Photo = this._device.GetPhoto(this.photoDisplay1.Size);
                this.photoDisplay1.PhotoMaskColor = Color.Empty;
                this.photoDisplay1.Refresh();
            }
        }

        protected override void OnPaintBackground(PaintEventArgs e)
        {
            // Replaces the default background fill with the shared painted background.
            BackgroundBitmap.DrawHooBackground(e.Graphics, this);
        }

        #endregion

        /// <summary>
        /// Done unsubscribes first so later profile changes do not redraw a closed form, and
        /// returns Cancel.
        /// </summary>
        private void menuItem1_Click(object sender, EventArgs e)
        {
            if (this._device != null &&
                this._device.Profile != null)
            {
                this._device.Profile.Changed -= _device_ProfileChanged;
            }

            this.DialogResult = DialogResult.Cancel;
            this.Close();
        }

        private void menuItem3_Click(object sender, EventArgs e)
        {
            // Reached only with a device, since the menu item is disabled otherwise.
            Conversation c = ConversationList.GetConversation(this._device);
            
            FormConversation f = new FormConversation(c);
            this.MyShowDialog(f);
            // ShowDialog does not dispose the form when it closes, so it is disposed here once the
            // dialog returns.
            f.Dispose();
        }

        /// <summary>
        /// Records user interaction both before and after the modal dialog, since it may stay open
        /// a long time; setting Owner keeps the dialog tied to this form.
        /// </summary>
        public DialogResult MyShowDialog(Form frm)
        {
            Settings.MarkUserInteraction();
            frm.Owner = this;
            DialogResult dr = frm.ShowDialog();
            Settings.MarkUserInteraction();
            return dr;
        }
    }
}
