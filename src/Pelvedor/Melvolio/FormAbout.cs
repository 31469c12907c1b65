using System;
using System.Windows.Forms;
using System.Drawing;
using System.Reflection;

namespace Pelvedor.Melvolio
{
    public class FormAbout : Form
    {
        // Fields
        private System.ComponentModel.IContainer components;
        private System.Windows.Forms.MainMenu mainMenu1;
        private System.Windows.Forms.MenuItem menuItemDone;
        // Methods
        public FormAbout()
        {
            this.InitializeComponent();
        }

        // Event delegates
        private void OnClick(object sender, EventArgs e)
        {
            this.DialogResult = DialogResult.OK;
        }

        /// <summary>
        /// Left empty so the base class paints no background; OnPaint fills the client area itself,
        /// with the bitmap or with Clear.
        /// </summary>
        protected override void OnPaintBackground(PaintEventArgs e)
        {
        }

        protected override void OnPaint(PaintEventArgs e)
        {
            Bitmap bmp = BackgroundBitmap.HooSplashBackground(
                this.ClientSize.Width, 
                this.ClientSize.Height, 
                this);

            if (bmp != null)
            {
                e.Graphics.DrawImage(bmp, 0, 0);
            }
            else
            {
                e.Graphics.Clear(BackgroundBitmap.ColorBackground);
            }

            DrawCopyrightText(e.Graphics, this.ClientSize);
        }

        public static void DrawCopyrightText(Graphics gr, Size clientSize)
        {
            string version = String.Format("Version {0} Beta", Assembly.GetExecutingAssembly().GetName().Version);

            float size = 10;

            bool done = false;

            while (!done)
            {
                Font normal = new Font("Microsoft Sans Serif", size, FontStyle.Regular);
                Font bold = new Font("Microsoft Sans Serif", size, FontStyle.Bold);
                SolidBrush black = new SolidBrush(Color.Black);
                SolidBrush gray = new SolidBrush(Color.DarkGray);

                SizeF metricsb = gr.MeasureString(version, bold);
                SizeF metricsn = gr.MeasureString("© 2008 Contoso. All rights reserved", normal);

                if(clientSize.Height > clientSize.Width)
                {
                    // portrait
                    if ((metricsb.Width + 8 < clientSize.Width &&
                        metricsn.Width + 8 < clientSize.Width)
                        || size < 6)
                    {
                        gr.DrawString(version, bold, black, (clientSize.Width - metricsb.Width) / 2, clientSize.Height - metricsb.Height - metricsn.Height - 24);
                        gr.DrawString("© 2008 Contoso. All rights reserved", normal, gray, (clientSize.Width - metricsn.Width) / 2, clientSize.Height - metricsn.Height - 12);
                        done = true;
                    }
                }
                else
                {
                    // landscape
                    if ((metricsb.Width + metricsn.Width + 14 < clientSize.Width)
                        || size < 6)
                    {
                        gr.DrawString(version, bold, black, 4, clientSize.Height - metricsb.Height - 12);
                        gr.DrawString("© 2008 Contoso. All rights reserved", normal, gray, clientSize.Width - metricsn.Width - 4, clientSize.Height - metricsb.Height - 12);
                        done = true;
                    }
                }

                // Also runs on the pass that drew, which does no harm because the loop then ends.
                size = size - 0.5f;

                // Fonts and brushes are created fresh on each pass and released here, including on
                // the last pass.
                normal.Dispose();
                bold.Dispose();
                black.Dispose();
                gray.Dispose();
            }
        }

        protected override void Dispose(bool disposing)
        {
            if (disposing && (components != null))
            {
                components.Dispose();
            }

            base.Dispose(disposing);
        }

        #region Windows Form Designer generated code
        private void InitializeComponent()
        {
            this.mainMenu1 = new System.Windows.Forms.MainMenu();
            this.menuItemDone = new System.Windows.Forms.MenuItem();
            this.SuspendLayout();
            // 
            // mainMenu1
            // 
            this.mainMenu1.MenuItems.Add(this.menuItemDone);
            // 
            // menuItemDone
            // 
            this.menuItemDone.Text = "Done";
            this.menuItemDone.Click += new System.EventHandler(this.OnClick);
            // 
            // FormAbout
            // 
            this.AutoScaleDimensions = new System.Drawing.SizeF(131F, 131F);
            this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Dpi;
            this.AutoScroll = true;
            this.ClientSize = new System.Drawing.Size(240, 266);
            this.KeyPreview = true;
            this.Menu = this.mainMenu1;
            this.Name = "FormAbout";
            this.Text = "Melvolio";
            this.ResumeLayout(false);
          }
        #endregion
    }
}
