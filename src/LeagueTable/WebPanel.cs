/*
 * Wraps a web browser in a panel so it can take part in the view switching described by
 * IAnimationControl. The panel keeps the browser inset by fixed margins as it resizes, passes
 * focus to it and remembers the last HTML it was given. The interface's list and freeze members
 * are stubs, and the rest forward to the panel's own Control members.
 */
using System;
using System.Collections.Generic;
using Microsoft.WindowsCE.Forms;
using System.Drawing;
using InTheHand.Net.Bluetooth;
using InTheHand.Net;
using Pelvedor.Melvolio;

namespace LeagueTable
{
    internal class WebPanel : Panel2, IAnimationControl
    {
        /// <summary>
        /// Despite its name this is the browser control that shows DocumentText.
        /// </summary>
        System.Windows.Forms.WebBrowser label1;
        string text;

        public WebPanel()
        {
            // This call is required by the Windows.Forms Designer.
            InitializeComponent();
        }

        private void InitializeComponent()
        {
            this.label1 = new System.Windows.Forms.WebBrowser();
            this.SuspendLayout();

            // label1
            this.Controls.Add(label1);

            this.label1.Location = new System.Drawing.Point(4, 8);
            this.label1.Name = "label1";
            this.label1.Size = new System.Drawing.Size(192, 40);
            this.label1.TabIndex = 0;
            this.label1.ForeColor = Color.Black;
            this.ResumeLayout(false);
        }

        /// <summary>
        /// Brings the browser above sibling controls before focusing it, so key input goes to the
        /// page.
        /// </summary>
        protected override void OnGotFocus(EventArgs e)
        {
            base.OnGotFocus(e);
            label1.BringToFront();
            label1.Focus();
        }

        /// <summary>
        /// Keeps the margins set at creation: 4 pixels left and right, 8 top and bottom, matching
        /// the (4, 8) location. A 200 by 60 client area gives a 192 by 44 browser.
        /// </summary>
        protected override void OnResize(EventArgs e)
        {
            base.OnResize(e);
            label1.Width = this.ClientSize.Width - 8;
            label1.Height = this.ClientSize.Height - 16;
        }

      
        
        /// <summary>
        /// The getter returns the string last assigned here, not whatever the browser currently
        /// shows.
        /// </summary>
        public string DocumentText
        {
            get { return text; }
            set { label1.DocumentText = value; text = value; }
        }

        #region IAnimationControl Members


        /// <summary>
        /// Always reports false and ignores assignments.
        /// </summary>
        public bool FreezeDisplay
        {
            get
            {
                return false;
            }
            set
            {

            }
        }

        public void SelectTop()
        {

        }

        /// <summary>
        /// Returns null because the panel holds no list items, so callers must check before
        /// iterating.
        /// </summary>
        public List<CustomListItem> Items
        {
            get { return null; }
        }


        /// <summary>
        /// The explicit implementations forward to the inherited Control members of the same name.
        /// </summary>
        int IAnimationControl.Left
        {
            get { return this.Left; }
            set { this.Left = value; }
        }

        int IAnimationControl.Right
        {
            get { return this.Right; }
        }

        bool IAnimationControl.Visible
        {
            get { return this.Visible; }
            set { this.Visible = value; }
        }

        int IAnimationControl.Width
        {
            get { return this.Width; }
        }
        #endregion

        #region IAnimationControl Members


        bool IAnimationControl.Focus()
        {
            return this.Focus();
        }

        #endregion
    }
}
