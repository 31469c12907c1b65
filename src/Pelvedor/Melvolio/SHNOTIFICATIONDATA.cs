/*
 * Notification record for native calls. Its string fields are marshalled as LPTStr pointers, and
 * its soft key structs are embedded inline in the layout.
 */
namespace Pelvedor.Melvolio
{
    using System;
    using System.Runtime.InteropServices;

    internal struct SHNOTIFICATIONDATA
    {
        public int cbStruct;
        public int dwID;
        public SHNP npPriority;
        public int csDuration;
        public IntPtr hicon;
        /// <summary>
        /// Every SHNF value is a single bit, so several options can be OR-ed into this field.
        /// </summary>
        public SHNF grfFlags;
        public Guid clsid;
        public IntPtr hwndSink;
        [MarshalAs(UnmanagedType.LPTStr)]
        public string pszHTML;
        [MarshalAs(UnmanagedType.LPTStr)]
        public string pszTitle;
        public int lParam;
        /// <summary>
        /// Each SOFTKEYNOTIFY adds a title pointer and two uint command fields inline at this
        /// position.
        /// </summary>
        public SOFTKEYNOTIFY leftSoftKey;
        public SOFTKEYNOTIFY rightSoftKey;
        [MarshalAs(UnmanagedType.LPTStr)]
        public string pszTodaySK;
        [MarshalAs(UnmanagedType.LPTStr)]
        public string pszTodayExec;
    }
}
