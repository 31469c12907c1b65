/*
 * Lets the user edit their own profile: name, age, gender, tags and photo. OnLoad copies the
 * Profile given to the constructor into the controls. FormEditProfile_Closing writes them back
 * only when the dialog result is OK and some value differs. Save just sets that result, while Back
 * sets Cancel and closes. Key handlers limit age entry to digits, move focus around the photo and
 * switch the device input mode for each field, and a bottom panel grows to the soft keyboard's
 * height.
 */
using System;
using System.ComponentModel;
using System.Drawing;
using System.Windows.Forms;
using Microsoft.WindowsCE.Forms;
using LeagueTable;

namespace Pelvedor.Melvolio
{
	public class FormEditProfile : Form
	{
		private IContainer components;
		private MainMenu mainMenu1;

		private Label2 labelAge;
		private TextBox txtAge;
		private ComboBox cmbGender;
		private Label2 labelGender;
		private Label2 labelTags;
		private TextBox txtTags;
		private PhotoDisplay photoDisplay;
		private Label2 labelName;
		private TextBox txtName;
		private MenuItem menuItemBack;
		private MenuItem menuItemSave;
		/// <summary>
		/// Set by the photo control's PhotoChanged event, so a new photo counts as a change even
		/// when every text field is the same.
		/// </summary>
		private bool photoWasChanged = false;
        /// <summary>
        /// Held as Object and cast where used; it stays null when no input panel was created.
        /// </summary>
        private Object inputPanel = null;
        private Panel panelSip;
        private Panel2 panelMain;

		private readonly Profile profile;

		/// <summary> 
		/// Clean up any resources being used.
		/// </summary>
		protected override void Dispose( bool disposing )
		{
			if( disposing && components != null )
			{
				components.Dispose();
			}
			base.Dispose( disposing );
		}

		private void InitializeComponent()
		{
            this.mainMenu1 = new System.Windows.Forms.MainMenu();
            this.menuItemBack = new System.Windows.Forms.MenuItem();
            this.menuItemSave = new System.Windows.Forms.MenuItem();
            this.txtName = new System.Windows.Forms.TextBox();
            this.txtTags = new System.Windows.Forms.TextBox();
            this.txtAge = new System.Windows.Forms.TextBox();
            this.cmbGender = new System.Windows.Forms.ComboBox();
            this.panelSip = new System.Windows.Forms.Panel();
            this.labelGender = new Pelvedor.Melvolio.Label2();
            this.labelTags = new Pelvedor.Melvolio.Label2();
            this.labelName = new Pelvedor.Melvolio.Label2();
            this.labelAge = new Pelvedor.Melvolio.Label2();
            this.photoDisplay = new Pelvedor.Melvolio.PhotoDisplay();
            this.panelMain = new Pelvedor.Melvolio.Panel2();
            this.panelMain.SuspendLayout();
            this.SuspendLayout();
            // 
            // mainMenu1
            // 
            this.mainMenu1.MenuItems.Add(this.menuItemBack);
            this.mainMenu1.MenuItems.Add(this.menuItemSave);
            // 
            // menuItemBack
            // 
            this.menuItemBack.Text = "Back";
            this.menuItemBack.Click += new System.EventHandler(this.OnBack);
            // 
            // menuItemSave
            // 
            this.menuItemSave.Text = "Save";
            this.menuItemSave.Click += new System.EventHandler(this.OnSave);
            // 
            // txtName
            // 
            this.txtName.Anchor = ((System.Windows.Forms.AnchorStyles)(((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Left) 
            | System.Windows.Forms.AnchorStyles.Right)));
            this.txtName.Location = new System.Drawing.Point(75, 29);
            this.txtName.Name = "txtName";
            this.txtName.Size = new System.Drawing.Size(162, 30);
            this.txtName.TabIndex = 2;
            this.txtName.GotFocus += new System.EventHandler(this.txtName_GotFocus);
            // 
            // txtTags
            // 
            this.txtTags.Anchor = ((System.Windows.Forms.AnchorStyles)(((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Left) 
            | System.Windows.Forms.AnchorStyles.Right)));
            this.txtTags.Location = new System.Drawing.Point(75, 215);
            this.txtTags.Multiline = true;
            this.txtTags.Name = "txtTags";
            this.txtTags.Size = new System.Drawing.Size(162, 30);
            this.txtTags.TabIndex = 8;
            this.txtTags.GotFocus += new System.EventHandler(this.txtTags_GotFocus);
            // 
            // txtAge
            // 
            this.txtAge.Anchor = ((System.Windows.Forms.AnchorStyles)(((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Left) 
            | System.Windows.Forms.AnchorStyles.Right)));
            this.txtAge.Location = new System.Drawing.Point(75, 91);
            this.txtAge.Name = "txtAge";
            this.txtAge.Size = new System.Drawing.Size(162, 30);
            this.txtAge.TabIndex = 4;
            this.txtAge.GotFocus += new System.EventHandler(this.txtAge_GotFocus);
            this.txtAge.KeyDown += new System.Windows.Forms.KeyEventHandler(this.txtAge_KeyDown);
            // 
            // cmbGender
            // 
            this.cmbGender.Items.Add("Not Specified");
            this.cmbGender.Items.Add("Male");
            this.cmbGender.Items.Add("Female");
            this.cmbGender.Location = new System.Drawing.Point(75, 153);
            this.cmbGender.Name = "cmbGender";
            this.cmbGender.Size = new System.Drawing.Size(159, 30);
            this.cmbGender.TabIndex = 6;
            // 
            // panelSip
            // 
            this.panelSip.Dock = System.Windows.Forms.DockStyle.Bottom;
            this.panelSip.Location = new System.Drawing.Point(0, 265);
            this.panelSip.Name = "panelSip";
            this.panelSip.Size = new System.Drawing.Size(240, 1);
            this.panelSip.Visible = false;
            // 
            // labelGender
            // 
            this.labelGender.Alignment = Pelvedor.Melvolio.Label2.LabelAlignment.Left;
            this.labelGender.Enabled = false;
            this.labelGender.ForeColor = System.Drawing.Color.DarkGray;
            this.labelGender.Location = new System.Drawing.Point(75, 127);
            this.labelGender.Name = "labelGender";
            this.labelGender.Size = new System.Drawing.Size(65, 22);
            this.labelGender.TabIndex = 5;
            this.labelGender.Text = "Gender";
            // 
            // labelTags
            // 
            this.labelTags.Alignment = Pelvedor.Melvolio.Label2.LabelAlignment.Left;
            this.labelTags.Enabled = false;
            this.labelTags.ForeColor = System.Drawing.Color.DarkGray;
            this.labelTags.Location = new System.Drawing.Point(75, 189);
            this.labelTags.Name = "labelTags";
            this.labelTags.Size = new System.Drawing.Size(65, 22);
            this.labelTags.TabIndex = 7;
            this.labelTags.Text = "Tags:";
            // 
            // labelName
            // 
            this.labelName.Alignment = Pelvedor.Melvolio.Label2.LabelAlignment.Left;
            this.labelName.Enabled = false;
            this.labelName.ForeColor = System.Drawing.Color.DarkGray;
            this.labelName.Location = new System.Drawing.Point(75, 3);
            this.labelName.Name = "labelName";
            this.labelName.Size = new System.Drawing.Size(83, 22);
            this.labelName.TabIndex = 1;
            this.labelName.Text = "Hoo Name";
            // 
            // labelAge
            // 
            this.labelAge.Alignment = Pelvedor.Melvolio.Label2.LabelAlignment.Left;
            this.labelAge.Enabled = false;
            this.labelAge.ForeColor = System.Drawing.Color.DarkGray;
            this.labelAge.Location = new System.Drawing.Point(75, 65);
            this.labelAge.Name = "labelAge";
            this.labelAge.Size = new System.Drawing.Size(65, 22);
            this.labelAge.TabIndex = 3;
            this.labelAge.Text = "Age";
            // 
            // photoDisplay
            // 
            this.photoDisplay.HighlightImage = null;
            this.photoDisplay.Location = new System.Drawing.Point(3, 3);
            this.photoDisplay.Name = "photoDisplay1";
            this.photoDisplay.Photo = null;
            this.photoDisplay.PictureName = null;
            this.photoDisplay.ReadOnly = false;
            this.photoDisplay.ShowHighlight = true;
            this.photoDisplay.Size = new System.Drawing.Size(66, 88);
            this.photoDisplay.Stretch = true;
            this.photoDisplay.TabIndex = 0;
            this.photoDisplay.Text = "photoDisplay1";
            this.photoDisplay.PhotoChanged += new System.EventHandler(this.photoDisplay_PhotoChanged);
            // 
            // panelMain
            // 
            this.panelMain.AutoScroll = true;
            this.panelMain.Controls.Add(this.cmbGender);
            this.panelMain.Controls.Add(this.labelGender);
            this.panelMain.Controls.Add(this.labelTags);
            this.panelMain.Controls.Add(this.txtTags);
            this.panelMain.Controls.Add(this.labelName);
            this.panelMain.Controls.Add(this.labelAge);
            this.panelMain.Controls.Add(this.photoDisplay);
            this.panelMain.Controls.Add(this.txtAge);
            this.panelMain.Controls.Add(this.txtName);
            this.panelMain.Dock = System.Windows.Forms.DockStyle.Fill;
            this.panelMain.Location = new System.Drawing.Point(0, 0);
            this.panelMain.Name = "panelMain";
            this.panelMain.Size = new System.Drawing.Size(240, 265);
            this.panelMain.UseOffScreen = false;
            // 
            // FormEditProfile
            // 
            this.AutoScaleDimensions = new System.Drawing.SizeF(131F, 131F);
            this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Dpi;
            this.AutoScroll = true;
            this.ClientSize = new System.Drawing.Size(240, 266);
            this.Controls.Add(this.panelMain);
            this.Controls.Add(this.panelSip);
            this.KeyPreview = true;
            this.Menu = this.mainMenu1;
            this.Name = "FormEditProfile";
            this.Text = "My Profile";
            this.Load += new System.EventHandler(this.FormDeviceDetails_Load);
            this.Closing += new System.ComponentModel.CancelEventHandler(this.FormEditProfile_Closing);
            this.KeyDown += new System.Windows.Forms.KeyEventHandler(this.FormEditProfile_KeyDown);
            this.panelMain.ResumeLayout(false);
            this.ResumeLayout(false);
        }


		public FormEditProfile(Profile profile)
		{
			this.InitializeComponent();
			this.profile = profile;
		}

		protected override void OnLoad(EventArgs e)
		{
			base.OnLoad(e);
		    // The soft input panel is only created on PocketPC. Elsewhere inputPanel stays null
		    // and inputPanel_EnabledChanged changes nothing.
		    if (DeviceInfo.Platform == "PocketPC")
		    {
                inputPanel = new InputPanel();
                ((InputPanel) inputPanel).EnabledChanged +=
                    new EventHandler(inputPanel_EnabledChanged);
            }
			this.txtName.Text = this.profile.Name;
			// An age of 0 shows as an empty box, and an empty box is read back as 0.
			this.txtAge.Text = (this.profile.Age == 0) ? "" : this.profile.Age.ToString();
			
			this.cmbGender.SelectedIndex = 0;
			if (!String.IsNullOrEmpty(this.profile.Gender))
			{
                // Gender is matched by first letter, ignoring case, so "male" selects Male.
                // Anything else, including "Not Specified", keeps index 0.
                if (this.profile.Gender.ToUpper().StartsWith("M"))
                    this.cmbGender.SelectedIndex = 1;
                else if (this.profile.Gender.ToUpper().StartsWith("F"))
                    this.cmbGender.SelectedIndex = 2;
			}

			this.txtTags.Text = String.IsNullOrEmpty(this.profile.Tags) ? "" : this.profile.Tags;
            this.photoDisplay.Photo = this.profile.PhotoWithDefault;
		}

		protected override void OnPaintBackground(PaintEventArgs e)
		{
			BackgroundBitmap.DrawHooBackground(e.Graphics, this);
		}

        void inputPanel_EnabledChanged(object sender, EventArgs e)
        {
            this.SuspendLayout();
            InputPanel ip = inputPanel as InputPanel;
            if (ip != null)
            {
                // panelSip is docked at the bottom, so sizing it to the keyboard's height shrinks
                // the filled main panel above it.
                this.panelSip.Visible = ip.Enabled;
                this.panelSip.Height = ip.Bounds.Height;
            }
            this.ResumeLayout();
        }

		private void OnBack(object sender, EventArgs e)
		{
			this.DialogResult = DialogResult.Cancel;
			this.Close();
		}

		private void OnSave(object sender, EventArgs e)
		{
			// Closing sees this OK result and commits the edits.
			this.DialogResult = DialogResult.OK;
		}

		private void photoDisplay_PhotoChanged(object sender, EventArgs e)
		{
			photoWasChanged = true;
		}

		private void FormEditProfile_Closing(object sender, CancelEventArgs e)
		{
			// The handler is detached before the input panel is disposed, so it no longer calls
			// into this form.
			if (inputPanel != null)
			{
				((InputPanel) inputPanel).EnabledChanged -= new EventHandler(inputPanel_EnabledChanged);
				((InputPanel) inputPanel).Dispose();
			}
			if (DialogResult == DialogResult.OK)
			{
				this.txtName.Text = this.txtName.Text.Trim();
				this.txtAge.Text = this.txtAge.Text.Trim();

				this.txtTags.Text = this.txtTags.Text.Trim();
                // Tags equal to "not specified" in any case are stored as empty.
                if (this.txtTags.Text.ToLower() == "not specified")
                    this.txtTags.Text = "";

				int age;
				try
				{
					// Blank or non-numeric text, or a number too large for int, makes int.Parse
					// throw, and the age becomes 0.
					age = int.Parse(this.txtAge.Text);
				}
				catch (Exception)
				{
					age = 0;
				}

				// The profile is changed only when something differs. Gender is compared as the
				// combo box text, such as "Male", which OnLoad maps back by its first letter.
				if (photoWasChanged ||
                    profile.Name != this.txtName.Text ||
                    profile.Age != age ||
                    profile.Gender != this.cmbGender.Text ||
                    profile.Tags != this.txtTags.Text)
				{
					profile.Name = this.txtName.Text;
					profile.Age = age;
                    profile.Gender = this.cmbGender.Text;
					profile.Tags = this.txtTags.Text;
					profile.Photo = photoDisplay.Photo;

                    // Every saved profile is stamped with the local Bluetooth address.
                    profile.DeviceAddress = Program.BluetoothAddress;
				}
			}
		}
		
		private void FormDeviceDetails_Load(object sender, EventArgs e)
		{
		}

		private void txtName_GotFocus(object sender, EventArgs e)
		{
			DeviceInfo.SetInputMode(DeviceInfo.InputMode.T9);
		}

		private void txtAge_KeyDown(object sender, KeyEventArgs e)
		{
			// Only Left, Right, the digits and Delete pass through; every other key is marked
			// handled.
			switch (e.KeyCode)
			{
				case Keys.Left:
				case Keys.Right:
                case Keys.D0:
                case Keys.D1:
                case Keys.D2:
                case Keys.D3:
                case Keys.D4:
                case Keys.D5:
                case Keys.D6:
                case Keys.D7:
                case Keys.D8:
                case Keys.D9:
                case Keys.Delete:
                    e.Handled = false;
					break;
				default:
					e.Handled = true;
					break;
			}
		}

		private void FormEditProfile_KeyDown(object sender, KeyEventArgs e)
		{
			// KeyPreview lets the form see these keys first. With the photo focused, Up wraps to
			// the tags box and the other arrows go to the name box.
			if (e.KeyCode == Keys.Up && this.photoDisplay.Focused)
				this.txtTags.Focus();

			if (e.KeyCode == Keys.Down && this.photoDisplay.Focused)
				this.txtName.Focus();

			if (e.KeyCode == Keys.Left && this.photoDisplay.Focused)
				this.txtName.Focus();

			if (e.KeyCode == Keys.Right && this.photoDisplay.Focused)
				this.txtName.Focus();
		}

		private void txtAge_GotFocus(object sender, EventArgs e)
		{
			try
			{
				// Text that does not parse as an int is cleared before numeric input mode is set.
				int.Parse(this.txtAge.Text);
			}
			catch
			{
				this.txtAge.Text = "";
			}

			DeviceInfo.SetInputMode(DeviceInfo.InputMode.Numbers);
		}

		private void txtTags_GotFocus(object sender, EventArgs e)
		{
			DeviceInfo.SetInputMode(DeviceInfo.InputMode.T9);
		}
	}
}
