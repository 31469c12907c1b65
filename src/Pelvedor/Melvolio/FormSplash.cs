using System;
using System.ComponentModel;
using System.Drawing;
using System.Windows.Forms;
using Microsoft.WindowsMobile.Status;
using Microsoft.WindowsMobile.Forms;
using Microsoft.WindowsCE.Forms;

namespace Pelvedor.Melvolio
{
    public class FormSplash : Form
    {
        private IContainer components;

        public FormSplash()
        {
            InitializeComponent();
        }

        protected override void OnLoad(EventArgs e)
        {
            // ControlBox is turned off before the base OnLoad raises the Load event.
            this.ControlBox = false;
            base.OnLoad(e);
        }

        /// <summary>
        /// Left empty so no separate background erase happens; OnPaint draws the whole background
        /// itself.
        /// </summary>
        protected override void OnPaintBackground(PaintEventArgs e)
        {
        }

        protected override void OnPaint(PaintEventArgs e)
        {
            Bitmap bmp = BackgroundBitmap.HooSplashBackground(this.ClientSize.Width, this.ClientSize.Height, this);
            if (bmp != null)
                e.Graphics.DrawImage(bmp, 0, 0);
            else
                e.Graphics.Clear(BackgroundBitmap.ColorBackground);

            FormAbout.DrawCopyrightText(e.Graphics, this.ClientSize);
        }

        /// <summary> 
        /// Clean up any resources being used.
        /// </summary>
        protected override void Dispose(bool disposing)
        {
            if (disposing && (components != null))
            {
                components.Dispose();
            }
            base.Dispose(disposing);
        }

        private void InitializeComponent()
        {
            this.SuspendLayout();
            // 
            // FormSplash
            // 
            this.AutoScaleDimensions = new System.Drawing.SizeF(131F, 131F);
            this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Dpi;
            this.AutoScroll = true;
            this.ClientSize = new System.Drawing.Size(240, 320);
            this.Name = "FormSplash";
            this.Text = "Melvolio";
            this.WindowState = FormWindowState.Maximized;
            this.ResumeLayout(false);
        }
    }
}
