// Stand-in for the .NET Compact Framework host assembly Microsoft.WindowsCE.Forms.dll (only the
// members the app calls). A desktop has no soft keyboard and no OS hibernation signal, so the
// input panel starts disabled and MobileDevice.OnHibernate raises Hibernate in place of the OS.
using System;
using System.Drawing;
using System.Windows.Forms;

namespace Microsoft.WindowsCE.Forms
{
    /// <summary>
    /// The soft input panel (on-screen keyboard). It starts disabled; setting Enabled to a new
    /// value raises EnabledChanged. Like the real one it is a component, released by Dispose.
    /// </summary>
    public class InputPanel : System.ComponentModel.Component
    {
        /// <summary>
        /// Height of the keyboard area at the bottom of the primary screen.
        /// </summary>
        private const int KeyboardHeight = 80;

        private bool enabled;

        public event EventHandler EnabledChanged;

        /// <summary>
        /// Whether the keyboard is shown. Only a real change raises EnabledChanged.
        /// </summary>
        public bool Enabled
        {
            get { return this.enabled; }
            set
            {
                if (value != this.enabled)
                {
                    this.enabled = value;
                    if (this.EnabledChanged != null)
                    {
                        this.EnabledChanged(this, EventArgs.Empty);
                    }
                }
            }
        }

        /// <summary>
        /// The keyboard area: the full width of the primary screen and KeyboardHeight pixels high,
        /// at its bottom edge. It is the same whether or not the keyboard is shown.
        /// </summary>
        public Rectangle Bounds
        {
            get
            {
                Rectangle screen = Screen.PrimaryScreen.Bounds;
                return new Rectangle(screen.Left, screen.Bottom - KeyboardHeight, screen.Width, KeyboardHeight);
            }
        }
    }

    /// <summary>
    /// Device-wide notifications.
    /// </summary>
    public static class MobileDevice
    {
        /// <summary>
        /// Raised when the device is low on memory and asks applications to free what they can.
        /// </summary>
        public static event EventHandler Hibernate;

        /// <summary>
        /// Raises Hibernate. Tests and hosts call this in place of the OS.
        /// </summary>
        public static void OnHibernate()
        {
            if (Hibernate != null)
            {
                Hibernate(null, EventArgs.Empty);
            }
        }
    }
}
