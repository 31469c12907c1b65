/*
 * Wraps the shell's notification calls so one object can show, refresh and remove its own bubble.
 * The setters only store values; nothing reaches the shell until Visible is set. Each time Visible
 * is set, Data() builds a fresh SHNOTIFICATIONDATA from the stored fields. Every instance shares
 * one clsid and is told apart by its own id, so remove and update hit only that instance's bubble.
 */
using System;
using System.Drawing;
using System.Runtime.InteropServices;

namespace Pelvedor.Melvolio
{
    /// <summary>
    /// A shell notification bubble with an HTML body and soft keys. Setting Visible shows it, or
    /// updates it while shown; clearing it removes it.
    /// </summary>
    public class NotificationWithSoftKeys
    {
        [DllImport("aygshell.dll")]
        private static extern int SHNotificationAdd(ref SHNOTIFICATIONDATA shinfo);

        [DllImport("aygshell.dll")]
        private static extern int SHNotificationUpdate(SHNUM grnumUpdateMask, ref SHNOTIFICATIONDATA shinfo);

        [DllImport("aygshell.dll")]
        private static extern int SHNotificationRemove(ref Guid clsid, int dwID);

        private const int DurationSeconds = 10;
        private static readonly Guid clsid = new Guid("5A9D2E1C-7B3F-4E8A-9C61-2F0D4B8E7A13");
        /// <summary>
        /// Each constructor takes the next value, giving every instance its own id under the shared
        /// clsid.
        /// </summary>
        private static int nextId = 1;

        private readonly int id;
        private Icon icon;
        private string caption;
        private string text;
        private bool displayOn;
        private bool titleTime;
        private NotificationSoftKey leftSoftKey;
        /// <summary>
        /// Records whether the shell currently holds this bubble; the Visible setter uses it to
        /// choose between add, update and remove.
        /// </summary>
        private bool visible;

        public NotificationWithSoftKeys()
        {
            this.id = nextId++;
        }

        public Icon Icon
        {
            set { icon = value; }
        }

        public string Caption
        {
            set { caption = value; }
        }

        /// <summary>
        /// The body, in the shell's HTML subset.
        /// </summary>
        public string Text
        {
            set { text = value; }
        }

        /// <summary>
        /// Turns the display on when the notification arrives.
        /// </summary>
        public bool DisplayOn
        {
            set { displayOn = value; }
        }

        /// <summary>
        /// Shows the time in the title bar.
        /// </summary>
        public bool TitleTime
        {
            set { titleTime = value; }
        }

        public NotificationSoftKey LeftSoftKey
        {
            set { leftSoftKey = value; }
        }

        public bool Visible
        {
            set
            {
                SHNOTIFICATIONDATA data = Data();
                if (value)
                {
                    if (visible)
                    {
                        // The mask names title, HTML, icon, soft keys and flags, so all stored
                        // properties are sent again while the bubble is shown.
                        SHNotificationUpdate(SHNUM.TITLE | SHNUM.HTML | SHNUM.ICON | SHNUM.SOFTKEYS | SHNUM.FLAGS, ref data);
                    }
                    else
                    {
                        SHNotificationAdd(ref data);
                    }
                }
                else if (visible)
                {
                    // A local copy is needed because a static readonly field cannot be passed by
                    // ref outside a static constructor.
                    Guid g = clsid;
                    SHNotificationRemove(ref g, id);
                }
                // Setting false while not shown makes no shell call and just stores false.
                visible = value;
            }
        }

        private SHNOTIFICATIONDATA Data()
        {
            SHNOTIFICATIONDATA data = new SHNOTIFICATIONDATA();
            data.cbStruct = Marshal.SizeOf(typeof(SHNOTIFICATIONDATA));
            data.dwID = id;
            data.npPriority = SHNP.INFORM;
            data.csDuration = DurationSeconds;
            // With no icon assigned, a zero handle is passed.
            data.hicon = icon == null ? IntPtr.Zero : icon.Handle;
            // With both options off, the flags are 0.
            data.grfFlags = (displayOn ? SHNF.DISPLAYON : 0) | (titleTime ? SHNF.TITLETIME : 0);
            data.clsid = clsid;
            data.pszHTML = text;
            data.pszTitle = caption;
            // Without a left soft key, its fields keep their default values.
            if (leftSoftKey != null)
            {
                data.leftSoftKey.pszTitle = leftSoftKey.Title;
                data.leftSoftKey.skc.grfFlags = (uint)leftSoftKey.Type;
            }
            return data;
        }
    }
}
