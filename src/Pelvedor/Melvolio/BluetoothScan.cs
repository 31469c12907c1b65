/*
 * Runs Bluetooth inquiries on one background thread until a time window ends or a cancel is
 * requested, in rounds that repeat. Each round pulls devices from the native inquiry and records a
 * Sighting against a Device in Program.Devices. It raises ScanFinishedScan with that round's
 * devices and queues the sightings on Program.MelvolioComms. ScanStarted and ScanFinished bracket
 * the whole run, and ScanStartedScan and ScanFinishedScan bracket each round. The static fields
 * are shared between the caller's thread and the scanner thread: Scan moves the end time, and
 * CancelScanning sets a flag that the loop polls. When a round finds nothing new and the battery
 * is not charging, the thread waits before the next round, one more second for each such round in
 * a row, up to kMaxBackOffSeconds.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using System.Xml.Serialization;
using Pelvedor.Melvolio.Bluetooth;
using Microsoft.WindowsMobile.Status;

namespace Pelvedor.Melvolio
{
    static public class BluetoothScan
    {
        /// <summary>
        /// Cap in seconds on the wait between rounds. For example, the eighth empty round in a row
        /// waits up to 8 s, and the hundredth waits 60 s.
        /// </summary>
        private const int kMaxBackOffSeconds = 60;
        /// <summary>
        /// Passed to StartInquiry together with kMaxScanInquiryResponses, and both are written to
        /// the trace after each round.
        /// </summary>
        private const byte kMaxScanInquiryLength = 5;
        private const byte kMaxScanInquiryResponses = 10; 

        /// <summary>
        /// Carries the Device list built fresh by Scanner for one round to ScanFinishedScan
        /// handlers.
        /// </summary>
        public class ScanResultsEventArgs : EventArgs
        {
            private List<Device> m_discoveredDevices;

            public ScanResultsEventArgs(List<Device> discoveredDevices)
            {
                DiscoveredDevices = discoveredDevices;
            }

            public List<Device> DiscoveredDevices
            {
                get
                {
                    return m_discoveredDevices;
                }
                set
                {
                    m_discoveredDevices = value;
                }
            }
        }

        /// <summary>
        /// Non-null while a run is active and set back to null by Scanner as its last step, so a
        /// later Scan starts a new thread.
        /// </summary>
        private static Thread s_thread;
        /// <summary>
        /// Written by Scan on the caller's thread and read on every loop test by Scanner, so
        /// calling Scan during a run extends the window instead of starting a second thread.
        /// </summary>
        private static DateTime m_timeEndScan;
        private static bool m_cancelScanning;
        private static DateTime m_lastScanTime = DateTime.MinValue;
        private static bool m_scanning;

        /// <summary>
		/// Occurs when a scan has been started.
		/// </summary>
		public static event EventHandler ScanStarted;

		/// <summary>
		/// Occurs when a scan has been finished.
		/// </summary>
		public static event EventHandler ScanFinished;
		/// <summary>
		/// Occurs when a scan has been started.
		/// </summary>
		public static event EventHandler ScanStartedScan;

		/// <summary>
		/// Occurs when a scan has been finished.
		/// </summary>
		public static event EventHandler<ScanResultsEventArgs> ScanFinishedScan;

		/// <summary>
		/// Each event is raised with a null sender because the class is static. Handlers of events
		/// raised from Scanner run on the scanner thread, not the UI thread.
		/// </summary>
		public static void OnScanStarted()
        {
            if (ScanStarted != null)
            {
                ScanStarted(null, EventArgs.Empty);
            }
        }

        public static void OnScanFinished()
        {
            if (ScanFinished != null)
            {
                ScanFinished(null, EventArgs.Empty);
            }
        }

        public static void OnScanStartedScan()
        {
            if (ScanStartedScan != null)
            {
                ScanStartedScan(null, EventArgs.Empty);
            }
        }

        public static void OnScanFinishedScan(List<Device> discoveredDevices)
        {
            if (ScanFinishedScan != null)
            {
                ScanFinishedScan(null, new ScanResultsEventArgs(discoveredDevices));
            }
        }

        /// <summary>
        /// Becomes negative once the window has passed, and is far negative between runs because
        /// Scanner resets the end time to DateTime.MinValue.
        /// </summary>
        public static TimeSpan TimeRemaining
        {
            get
            {
                return m_timeEndScan - DateTime.Now; 
            }
        }

        public static DateTime TimeOfLastScan
        {
            get
            {
                return m_lastScanTime;
            }
        }
        
        public static bool IsScanning
        {
            get
            {
                return m_scanning;
            }
        }

        public static bool IsCancelling
        {
            get
            {
                return m_cancelScanning;
            }
        }

        /// <summary>
        /// Every call resets the end to now plus Settings.ScanDuration. For example, with a
        /// duration of 5 minutes, a call at 10:00 and another at 10:03 give one thread that stops
        /// after 10:08.
        /// </summary>
        public static void Scan()
        {
            m_timeEndScan = DateTime.Now + Settings.ScanDuration;
            if (s_thread == null)
            {
                Thread t = new Thread(Scanner);
                t.IsBackground = true;
                s_thread = t;
                s_thread.Start();
            }
        }

        /// <summary>
        /// Only sets a flag. Scanner tests it in the loop condition, so the run ends after the
        /// current round, including any back-off wait.
        /// </summary>
        public static void CancelScanning()
        {
            m_cancelScanning = true;
        }

        private static void Scanner()
        {
            int scanFailCount = 0;

            m_lastScanTime = DateTime.Now;
            // Clears a cancel left over from before this run so that it does not stop the new run
            // at once.
            m_cancelScanning = false;
            m_scanning = true;
            OnScanStarted();

            // The first round passes true to NextDevice. Later rounds pass true only if the
            // previous inquiry took under 30 s.
            bool rediscoverKnown = true;
            while (DateTime.Now <= m_timeEndScan && !m_cancelScanning)
			{
                int numNewHoo = 0;

                OnScanStartedScan();

                List<Pelvedor.Melvolio.Bluetooth.BluetoothDevice> hoos = new List<Pelvedor.Melvolio.Bluetooth.BluetoothDevice>();

                // Measured in TickCount milliseconds. It is used for the trace, the rediscover
                // decision and the HoosPerHour rate.
                long timeStart = Environment.TickCount;
                long timeEnd = timeStart;
                try
                {
                    //
                    // Start the scan
                    //
                    BluetoothInterop.BluetoothNative.StartInquiry(kMaxScanInquiryLength, kMaxScanInquiryResponses);

                    Pelvedor.Melvolio.Bluetooth.BluetoothDevice d;
                    // NextDevice returning null ends the round's device list.
                    while ((d = BluetoothInterop.BluetoothNative.NextDevice(rediscoverKnown)) != null)
                    {
                        // A device counts as new only when Program.AddHoo returns true. Every
                        // device found is still kept in hoos.
                        if (Program.AddHoo(d.Address))
                        {
                            ++numNewHoo;
                        }
                        hoos.Add(d);
                    }

                    timeEnd = Environment.TickCount;
                    BluetoothInterop.BluetoothNative.StopInquiry();
                }
                catch (Exception ex)
                {
                    // On failure the inquiry is stopped and the run is flagged to end, but devices
                    // already gathered this round are still processed below.
                    Trace.WriteCrash("Bluetooth scan failed {0}", ex);
                    BluetoothInterop.BluetoothNative.StopInquiry();
                    m_cancelScanning = true;
                }

                Trace.Write("Scan: {0}s {6} {2} {3}/{1} {4} {5}", ((int)timeEnd - (int)timeStart) / 1000, hoos.Count, Settings.Location, numNewHoo, kMaxScanInquiryLength, kMaxScanInquiryResponses, rediscoverKnown);

                // Example: an inquiry of 12000 ms gives true and one of 45000 ms gives false.
                // After an exception timeEnd equals timeStart, so the result is true, but the loop
                // ends anyway.
                rediscoverKnown = (int)timeEnd - (int)timeStart < 30000;

                //
                // Add info to the messages to send
                //
                List<MelvolioMessage> messagesToSend = new List<MelvolioMessage>();
                List<Device> discoveredDevices = new List<Device>();
                foreach (Pelvedor.Melvolio.Bluetooth.BluetoothDevice hoo in hoos)
                {
                    Sighting hooInfo = new Sighting(hoo.Address, Program.MelvolioTime, Settings.Location, SystemState.PhoneOperatorName, Program.CellId, hoo.Cod, hoo.Name);

                    // A null lookup means this address has no stored Device yet. The new Device is
                    // added, and its sighting always asks for a profile.
                    Device device = Program.Devices[hoo.Address];
                    if (device != null)
                    {
                        device.AddLastSeen(hooInfo);
                        // For a known device, the stored name replaces the name reported by the
                        // inquiry, and a profile is requested only if one was not requested
                        // recently.
                        hooInfo.Name = device.Name;
                        hooInfo.RequestProfile = !device.RequestedProfileRecently;
                    }
                    else
                    {
                        device = new Device(hoo.Address, hoo.Cod, hooInfo, hoo.Name);
                        Program.Devices.Add(device);
                        hooInfo.RequestProfile = true;
                    }
                    discoveredDevices.Add(device);
                    messagesToSend.Add(hooInfo);
                }

                //
                // Tell the UI that we have discovered some things
                //
                OnScanFinishedScan(discoveredDevices);

                if (messagesToSend.Count > 0)
                {
                    Program.MelvolioComms.Enqueue(messagesToSend);
                }

                //
                // Break early if possible, otherwise wait
                //
                if (numNewHoo == 0)
                {
                    // Any round with at least one new device resets the count to zero.
                    ++scanFailCount;
                }
                else
                {
                    scanFailCount = 0;
                }


                // Back-off happens only when the round found nothing new, the window is still open
                // and the charging bit of the battery state is clear.
                if (scanFailCount > 0 && DateTime.Now <= m_timeEndScan && ((int)SystemState.PowerBatteryState & (int)BatteryState.Charging) == 0)
                {
                    int time = scanFailCount;
                    if (time > kMaxBackOffSeconds)
                    {
                        time = kMaxBackOffSeconds;
                    }

                    // Each second of waiting continues only while the user has been idle over 30
                    // s, so user activity cuts the wait short. Once the window ends, the remaining
                    // passes skip the sleep.
                    for (int i = 0; i < time && Settings.LastUserInteractionSeconds > 30; ++i)
                    {
                        if (DateTime.Now <= m_timeEndScan)
                        {
                            Thread.Sleep(1000);
                        }
                    }
                }
                Trace.Write("Done Scan {0} {1} {2} {3}", scanFailCount, DateTime.Now, m_timeEndScan, (int)SystemState.PowerBatteryState & (int)BatteryState.Charging);
                // Devices per hour, taken from this round including its wait. Example: 5 devices
                // over 20000 ms gives 3600000 * 5 / 20000 = 900.
                Program.HoosPerHour = (int)(3600000.0 * hoos.Count / (Environment.TickCount - timeStart));
            }
            // The end time and flags are reset and ScanFinished is raised before s_thread is
            // cleared last, so a later Scan starts a fresh thread.
            m_timeEndScan = DateTime.MinValue;
            m_scanning = false;
            m_cancelScanning = false;
            Program.HoosPerHour = 0;
            OnScanFinished();
            s_thread = null;
        }
    }
}
