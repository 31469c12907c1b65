/*
 * Holds the app's shared static state and background schedule: sighting counters, the local
 * Bluetooth address, lazily created device, advert and comms objects, shared fonts and
 * time-formatting helpers. Main registers a crash handler, shows the splash form, calls Init and
 * runs FormMain. Init loads settings, adopted devices and conversations, then starts three
 * one-shot timers. Each callback re-arms its own timer in a finally block, so the next run is
 * timed from the end of the previous one. Timer callbacks run on thread-pool threads and share
 * these static fields with the UI thread.
 */
using System;
using System.Collections.Generic;
using System.Windows.Forms;
using System.IO;
using System.Drawing;
using System.Xml.Schema;
using System.Diagnostics;
using System.Net;
using System.Xml.Serialization;
using System.Reflection;
using System.Threading;
using InTheHand.Net.Bluetooth;
using Microsoft.WindowsCE.Forms;
using Microsoft.WindowsMobile.Status;

namespace Pelvedor.Melvolio
{
    public static class Program
    {
        public static DateTime MelvolioTime //this will be mobile device time if not synced with app server
        {
            // Equals device UTC until ServerToClientOffset is assigned, since the offset starts at
            // zero.
            get { return DateTime.UtcNow + ServerToClientOffset; }
        }

        #region Device resource
        public static Icon Icon
        {
            get
            {
                // A failed load leaves programIcon null, so the next get tries the resource again.
                if (programIcon == null)
                {
                    Assembly assembly = Assembly.GetExecutingAssembly();
                    using (Stream s = assembly.GetManifestResourceStream(String.Format("Pelvedor.Melvolio.{0}", "Hoobert.ico")))
                    {
                        try { programIcon = new Icon(s); }
                        catch (Exception) { programIcon = null; }
                    }
                }
                return programIcon;
            }
        }
        #endregion

        static string cellId = "";        
        #region == DATA ========================================================

        // This will be the number of hoos at the current location
        public static int HooCountAtCurrentLocation { get { return Hoos.Count; } }
        // This will be the total number of unique hoos that have been seen in this app session
        public static int HooCount { get { return allHoos.Count; } }
        /// <summary>
        /// Replaced, not cleared, by ResetLocation; allHoos is never reset and counts the whole
        /// session.
        /// </summary>
        static List<string> Hoos = new List<string>();
        public static int HoosPerHour
        {
            get { return hoosPerHour; }
            set { hoosPerHour = value; }
        }

        static readonly List<string> allHoos = new List<string>();
        static int hoosPerHour;
        static int newHoosAtThisLocation;

        public static int NewHooCountAtCurrentLocation
        {
            get { return newHoosAtThisLocation; }
            private set { newHoosAtThisLocation = value; }
        }

        // Triggered when location is first determined.
        public static void ResetLocation()
        {
            NewHooCountAtCurrentLocation = 0;
            Hoos = new List<string>();
        }

        // Add hoo to list but only return true if it is a new hoo at this location
        public static bool AddHoo(string hoo)
        {
            if (!allHoos.Contains(hoo))
            {
                NewHooCountAtCurrentLocation++;
                allHoos.Add(hoo);
            }

            if (Hoos.Contains(hoo))
            {
                return false;
            }
            else
            {
                Hoos.Add(hoo);
                return true;
            }
        }

        #endregion

        #region DEVICES
        public static string BluetoothAddress
        {
            get
            {
                // Only a real address is cached. While no radio is present, the default is
                // returned uncached, so the radio is queried again on every get until an address
                // is found.
                if (String.IsNullOrEmpty(bluetoothAddress) || bluetoothAddress == DEFAULT_BLUETOOTH_ADDRESS)
                {
                    if (BluetoothRadio.IsSupported && BluetoothRadio.PrimaryRadio != null)
                    {
                        bluetoothAddress = BluetoothRadio.PrimaryRadio.LocalAddress.ToString();
                        return bluetoothAddress;
                    }
                    else
                    {
                        return DEFAULT_BLUETOOTH_ADDRESS;
                    }
                }
                return bluetoothAddress;
            }
        }

        static string bluetoothAddress;
        static DeviceList devices;
        /// <summary>
        /// Returned in place of a real address whenever no primary radio is available.
        /// </summary>
        public const string DEFAULT_BLUETOOTH_ADDRESS = "0123456789AB";

        private static DeviceList adopted;
        /// <summary>
        /// Set only by Init from adopted.xml; pollAppServer iterates it, so Init must run before
        /// that timer first fires.
        /// </summary>
        public static DeviceList Adopted
        {
            get { return adopted; }
            private set { adopted = value; }
        }
        #endregion

        #region old DEVICES
        /// <summary>
        /// Created on first access; Init adds every adopted device to it.
        /// </summary>
        public static DeviceList Devices
        {
            get
            {
                if (devices == null)
                {
                    devices = new DeviceList();
                }
                return devices;
            }
        }
        #endregion

        #region Adverts
        static List<Advert> adverts;

        public static List<Advert> Adverts
        {
            get
            {
                if (adverts == null)
                {
                    adverts = new List<Advert>();
                }
                return adverts;
            }
        }
        #endregion

        #region MELVOLIO COMMS
        static MelvolioComms melvolioComms;
        public static MelvolioComms MelvolioComms
        {
            get
            {
                if (melvolioComms == null)
                {
                    melvolioComms = new MelvolioComms();
                }
                return melvolioComms;
            }
        }
        #endregion     
   
        #region private variables
        static System.Threading.Timer timerMobileMessages;
        static System.Threading.Timer timerCellInfo;
        static System.Threading.Timer timerComms;
        #endregion

        #region public variables
        /// <summary>
        /// Added to device UTC to give MelvolioTime.
        /// </summary>
        public static TimeSpan ServerToClientOffset = TimeSpan.Zero;

        public static Notification messageNotification;

        public static Icon programIcon;

        /// <summary>
        /// Shared font instances used across forms rather than created per control.
        /// </summary>
        public static Font SmallNormalFont = new Font("Microsoft Sans Serif", 8.5F, FontStyle.Regular);
        public static Font SmallItalicFont = new Font("Microsoft Sans Serif", 8.5F, FontStyle.Italic);
        public static Font SmallBoldFont = new Font("Microsoft Sans Serif", 8.5F, FontStyle.Bold);

        public static Font NormalFont = new Font("Microsoft Sans Serif", 10F, FontStyle.Regular);
        public static Font NormalBoldFont = new Font("Microsoft Sans Serif", 10F, FontStyle.Bold);
        public static Font NormalItalicFont = new Font("Microsoft Sans Serif", 10F, FontStyle.Italic);
        #endregion

        public static string CellId
        {
            get { return cellId; }
        }

        /// <summary>
        /// Asks each adopted device for its profile and queues a sighting only while scanning and
        /// discoverable, then re-arms for 15 minutes (900000 ms) after the run ends.
        /// </summary>
        static void pollAppServer(object param)
        {
            // A step that throws is caught and logged, since an exception leaving a timer
            // callback ends the app; the finally re-arms the timer either way.
            try
            {
                // request profiles for the adopted devices
                foreach (Device device in Adopted)
                {
                    device.RequestProfile();
                }

                // submit a sighting if we're scanning and discoverable
                if (BluetoothScan.IsScanning && SystemState.BluetoothStateDiscoverable)
                {
                    // The sighting carries the local address, app time, configured location,
                    // operator name, last cell id, a zero and the profile name.
                    MelvolioComms.Enqueue(new Sighting(BluetoothAddress, MelvolioTime, Settings.Location, SystemState.PhoneOperatorName, CellId, 0, Settings.Profile.Name));
                }

                // clean any old images off the disk
                BitmapCache.Clearout(false);
            }
            catch (Exception ex)
            {
                Trace.Write("poll Ex:{0}", ex);
            }
            finally
            {
                // don't use a repeating timer, as the poll time may exceed the interval
                timerMobileMessages.Change(900000, Timeout.Infinite);
            }
        }

        /// <summary>
        /// Refreshes cellId every 2 minutes as "MCC:MNC:LAC:CellID". Fields reported as "ERROR"
        /// become empty, so a tower with every field in error gives ":::", which is then reduced to
        /// an empty string.
        /// </summary>
        static void getCellInfo(object param)
        {
            try
            {
                try 
                 { 
                    if (!RIL.isInitialized) { RIL.Initialize(); }
                    RIL.CELLINFO myCell = RIL.GetCellTowerInfo();                    
                    // A network code of "0" is replaced with the operator's numeric name when one
                    // can be read.
                    if (myCell != null && myCell.MobileNetworkCode == "0")
                    {
                        RIL.OPERATORNAMES opName = RIL.GetCurrentOperator(RIL.RIL_OPFORMAT.NUM);
                        if (opName != null) { myCell.MobileNetworkCode = opName.NumName; }
                    }
                    cellId = (myCell == null) ? "" : String.Format("{0}:{1}:{2}:{3}", myCell.MobileCountryCode == "ERROR" ? "" : myCell.MobileCountryCode, myCell.MobileNetworkCode == "ERROR" ? "" : myCell.MobileNetworkCode, myCell.LocationAreaCode == "ERROR" ? "" : myCell.LocationAreaCode, myCell.CellID == "ERROR" ? "" : myCell.CellID);
                    if (cellId == ":::") { cellId = ""; }
                }
                catch (Exception e)
                {
                    // On failure the exception message is stored as the cell id, and the next
                    // sighting sends it in that form.
                    cellId = e.Message;
                }
            }
            finally
            {
                // don't use a repeating timer, as the poll time may exceed the interval
                timerCellInfo.Change(120000, Timeout.Infinite);
            }
        }

        /// <summary>
        /// Pulls the next comms run forward to 100 ms; after it, doComms resumes its usual cadence.
        /// </summary>
        public static void CommsNow()
        {
            timerComms.Change(100, Timeout.Infinite);
        }

        static void doComms(object param)
        {
            try
            {
                MelvolioComms.Send();
            }
            catch (Exception ex)
            {
                Trace.Write("comms Ex:{0}", ex);
            }
            finally
            {
                // Polls every 15 seconds while a chat message came within the last 20 minutes,
                // otherwise every 60 seconds.
                if ((Program.MelvolioTime - Settings.LastChatMessage).TotalMinutes < 20)
                {
                    timerComms.Change(15000, Timeout.Infinite);
                }
                else
                {
                    // don't use a repeating timer, as the poll time will exceed the interval on a slow device
                    timerComms.Change(60000, Timeout.Infinite);
                }
            }
        }

        #region Time formatting
        /// <summary>
        /// Checks run largest first, so the first match wins. Day counts use calendar dates, so 8
        /// hours back across midnight reads "yesterday" and 3 calendar days back gives a weekday
        /// name. Values are rounded, so 90 seconds gives minutes = 2 and "2 mins ago". A negative
        /// span falls through every branch to an empty string.
        /// </summary>
        public static string TimeSpanString(TimeSpan ts)
        {
            int days = (int)Math.Round(ts.TotalDays);
            int hours = (int)Math.Round(ts.TotalHours);
            int minutes = (int)Math.Round(ts.TotalMinutes);
            int seconds = (int)Math.Round(ts.TotalSeconds);
            DateTime thenDate = (DateTime.Now - ts).Date;
            int daysAgo = (int)(DateTime.Now.Date - thenDate).TotalDays;

            if (days > 100)
            {
                return "long time";
            }
            if (hours > 6 && daysAgo == 1)
            {
                return "yesterday";
            }
            if (daysAgo > 1 && daysAgo < 7)
            {
                return thenDate.ToString("dddd");
            }
            if (hours >= 24)
            {
                return String.Format("{0} day{1} ago", days, days == 1 ? "" : "s");
            }
            if (minutes >= 60)
            {
                return String.Format("{0} hour{1} ago", hours, hours == 1 ? "" : "s");
            }
            if (seconds >= 60)
            {
                return String.Format("{0} min{1} ago", minutes, minutes == 1 ? "" : "s");
            }
            if (seconds >= 0)
            {
                return String.Format("{0} sec{1} ago", seconds, seconds == 1 ? "" : "s");
            }
            return "";
        }

        /// <summary>
        /// Spans that round to at least one day give "Yesterday", a weekday name for 2 to 6 days, a
        /// short date up to 500 days and "long time" beyond that. Math.Round rounds halves to even,
        /// so 36 hours rounds to 2 days and shows dt's weekday. Shorter spans read like "40 mins
        /// ago".
        /// </summary>
        public static string TimeSpanString(DateTime now, DateTime dt)
        {
            TimeSpan span = now - dt;
            int days = (int)Math.Round(span.TotalDays);
            int hours = (int)Math.Round(span.TotalHours);
            int minutes = (int)Math.Round(span.TotalMinutes);
            int seconds = (int)Math.Round(span.TotalSeconds);

            if (days >= 1)
            {
                if (days > 500)
                {
                    return "long time";
                }
                if (days == 1)
                {
                    return "Yesterday";
                }
                if (days > 1 && days < 7)
                {
                    return dt.ToString("dddd");
                }
                return dt.ToShortDateString();
            }
            if (hours >= 24)
            {
                return String.Format("{0} day{1} ago", days, days == 1 ? "" : "s");
            }
            if (minutes >= 60)
            {
                return String.Format("{0} hour{1} ago", hours, hours == 1 ? "" : "s");
            }
            if (seconds >= 60)
            {
                return String.Format("{0} min{1} ago", minutes, minutes == 1 ? "" : "s");
            }
            if (seconds >= 0)
            {
                return String.Format("{0} sec{1} ago", seconds, seconds == 1 ? "" : "s");
            }
            return "";
        }

        /// <summary>
        /// Compact form of the same thresholds: 5400 seconds gives minutes = 90, so the hour branch
        /// applies and hours = round(1.5) = 2, giving "2hr".
        /// </summary>
        public static string ShortTimeSpanString(TimeSpan ts)
        {
            int days = (int)Math.Round(ts.TotalDays);
            int hours = (int)Math.Round(ts.TotalHours);
            int minutes = (int)Math.Round(ts.TotalMinutes);
            int seconds = (int)Math.Round(ts.TotalSeconds);

            if (days > 100)
            {
                return "long time";
            }
            if (hours >= 24)
            {
                return String.Format("{0}d", days);
            }
            if (minutes >= 60)
            {
                return String.Format("{0}hr", hours);
            }
            if (seconds >= 60)
            {
                return String.Format("{0}m", minutes);
            }
            if (seconds >= 0)
            {
                return String.Format("{0}s", seconds);
            }
            return "";
        }
        #endregion

        /// <summary>
        /// Reads the whole body as text. Web, IO and timeout failures return null, and any other
        /// exception propagates; the reader is closed in every case.
        /// </summary>
        public static string GetWebResponseContent(HttpWebResponse response)
        {
            StreamReader reader = null;
            try
            {
                reader = new StreamReader(response.GetResponseStream());
                return reader.ReadToEnd();
            }
            catch (WebException)
            {
                return null;
            }
            catch (IOException)
            {
                return null;
            }
            catch (TimeoutException)
            {
                return null;
            }
            finally
            {
                if (reader != null)
                {
                    reader.Close();
                }
            }
        }

        /// <summary>
        /// Saves the device list and clears transient bitmaps so memory can be reclaimed while the
        /// device hibernates.
        /// </summary>
        static void MobileDevice_Hibernate(object sender, EventArgs e)
        {
            Trace.Write("*** MobileDevice_Hibernate ****");
            Devices.Save(true, "");

            // clean out unused transient bitmaps
            BitmapCache.Clearout(true);
        }

        /// <summary>
        /// Logs to both the crash log and the trace, then tries to save conversations; a failure
        /// while saving is logged instead of raised from inside the handler.
        /// </summary>
        static void AppDomainOnUnhandledException(object sender, UnhandledExceptionEventArgs args)
        {
            Trace.WriteCrash("Unhandled exception:{0}", args.ExceptionObject);
            Trace.Write("Unhandled exception:{0}", args.ExceptionObject);
            try
            {
                ConversationList.SaveConversations();
            }
            catch (Exception exc)
            {
                Trace.Write("Exception saving conversations {0}", exc);
            }
        }

        // This is the program's entry point
        [MTAThread]
        public static void Main()
        {
            // Registered first so failures during splash or Init are also logged.
            AppDomain.CurrentDomain.UnhandledException += AppDomainOnUnhandledException;
            FormSplash splashForm = new FormSplash();
            splashForm.Show();
            splashForm.Refresh();

            Init();
            // show main form

            Application.Run(new FormMain(splashForm));
        }

        #region Startup
        /// <summary>
        /// Settings load before anything that may read them. Adopted devices go into both Adopted
        /// and Devices. The timers start last, first firing after 10 minutes (poll), 1 minute (cell
        /// info) and 30 seconds (comms), each with no period.
        /// </summary>
        public static void Init()
        {
            Trace.Clear();

            MobileDevice.Hibernate += new EventHandler(MobileDevice_Hibernate);
            Settings.Init();
            messageNotification = new Notification();

            Adopted = DeviceList.Load("adopted.xml");
            foreach (Device device in Adopted) { Devices.Add(device); }

            ConversationList.Load();

            timerMobileMessages = new System.Threading.Timer(new System.Threading.TimerCallback(pollAppServer), null, 600000, Timeout.Infinite);
            timerCellInfo = new System.Threading.Timer(new System.Threading.TimerCallback(getCellInfo), null, 60000, Timeout.Infinite);
            timerComms = new System.Threading.Timer(new System.Threading.TimerCallback(doComms), null, 30000, Timeout.Infinite);
        }
        #endregion
    }
}
