/*
 * Shows or removes a message notification, choosing by the device platform string. On "PocketPC"
 * it builds a soft-key bubble holding the sender and the HTML-encoded text; on any other platform
 * it puts the program icon in the system tray through Shell_NotifyIcon, and the text is not used.
 * Tray state lives in _hwnd and _icon, where a zero handle means no icon is present.
 * ShowOnSytemTray flips that state, and UpdateNotifyIcon and RemoveFromTray guard it so that an
 * add happens only when no icon is present and a delete only when one is.
 */
using System;
using System.Runtime.InteropServices;
using System.Drawing;
using System.Windows.Forms;
using Microsoft.WindowsMobile.Forms;
using AppInfo = LeagueTable;

namespace Pelvedor.Melvolio
{
    public class Notification
    {
        /// <summary>
        /// Window handle the tray icon was added for; IntPtr.Zero means no icon is in the tray, and
        /// the add/delete toggle reads this.
        /// </summary>
        IntPtr _hwnd = IntPtr.Zero;
        Icon _icon;
        [DllImport("coredll.dll", EntryPoint = "Shell_NotifyIcon")]
        internal static extern Int32 ShellNotifyIcon(Int32 dwMessage, ref NOTIFYICONDATA pnid);
        private const Int32 NIF_MESSAGE = 0x00000001;
        private const Int32 NIF_ICON = 0x00000002;

        /// <summary>
        /// Last bubble built by Notify; it stays null until the first PocketPC Notify, which is why
        /// Remove checks it.
        /// </summary>
        NotificationWithSoftKeys notification;
        public struct NOTIFYICONDATA
        {
           public UInt32 Size;
           public IntPtr HWnd;
           public UInt32 ID;
           public UInt32 Flags;
           public UInt32 CallbackMessage;
           public IntPtr HIcon;
        }

        private void ShowOnSytemTray(IntPtr hwnd, Icon icon)
        {
            // Fixed ID, so the delete call names the same icon the add created, since
            // Shell_NotifyIcon identifies an icon by window and ID.
            uint id = 5000;
            NOTIFYICONDATA notifyData = new NOTIFYICONDATA()
            {
                Size = 152,
                HIcon = icon.Handle,
                HWnd = hwnd,
                Flags = NIF_ICON | NIF_MESSAGE,
                ID = id
            };
            // Adds when no icon is recorded and deletes otherwise, updating the stored fields so
            // that the next call does the opposite.
            if (_hwnd == IntPtr.Zero)
            {
                ShellNotifyIcon(NimAdd, ref notifyData);
                _hwnd = hwnd;
                _icon = icon;
            }
            else
            {
                ShellNotifyIcon(NimDeleteIcon, ref notifyData);
                _hwnd = IntPtr.Zero;
                _icon = null;
            }
        }

        public void Notify(Form frm, string text, string from)
        {
            if (AppInfo.DeviceInfo.Platform == "PocketPC")
            {
                // The popup shown before is taken down, so Remove always reaches the one showing.
                Remove();
                // The format puts from in {1} before text in {0}: from "srv" and text "5 < 6" give
                // "<b>srv says,</b><br/>5 &lt; 6".
                notification = new NotificationWithSoftKeys
                {
                    Icon = Program.Icon,
                    Caption = "Melvolio Message",
                    DisplayOn = true,
                    Text = string.Format("<form><b>{1} says,</b><br/>{0}</form>", HtmlEncode(text), HtmlEncode(from)),
                    TitleTime = true,
                    LeftSoftKey = new NotificationSoftKey(SoftKeyType.Dismiss, "Dismiss")
                };
                notification.Visible = true;
            }
            else UpdateNotifyIcon(frm.Handle, Program.Icon);
        }

        public void Remove()
        {
            if (AppInfo.DeviceInfo.Platform == "PocketPC")
            {
                if (notification != null)
                {
                    notification.Visible = false;
                }
            }
            else
            {
                RemoveFromTray();
            }
        }

        /// <summary>
        /// Escapes the five markup characters so that sender and message text show literally inside
        /// the bubble's HTML form; null is returned unchanged.
        /// </summary>
        private static string HtmlEncode(string value)
        {
            if (value == null)
            {
                return null;
            }
            // "&" must be replaced first, or the entities added after it would be escaped again,
            // turning "<" into "&amp;lt;".
            return value.Replace("&", "&amp;")
                        .Replace("<", "&lt;")
                        .Replace(">", "&gt;")
                        .Replace("\"", "&quot;")
                        .Replace("'", "&#39;");
        }

        private void UpdateNotifyIcon(IntPtr hwnd, Icon icon)
        {
            // Adds only when nothing is shown, so repeated Notify calls leave one icon instead of
            // toggling it off.
            if (_hwnd == IntPtr.Zero)
            {
                ShowOnSytemTray(hwnd, icon);
            }
        }

        private void RemoveFromTray()
        {
            if (_hwnd != IntPtr.Zero)
            {
                // Passes the stored handle and icon so the delete names the same window and ID the
                // add used.
                ShowOnSytemTray(_hwnd, _icon);
            }
        }

        /// <summary>
        /// Shell_NotifyIcon message codes for adding and deleting an icon.
        /// </summary>
        internal const int NimAdd = 0;
        internal const int NimDeleteIcon = 2;
    }
}
