/*
 * Exercises Bluetooth scanning, saved locations and cell ids. A scan of the phones listed in
 * MELVOLIO_BT_DEVICES runs on a background thread. The test follows it through the four
 * BluetoothScan events, Program's counters and devices, and the queued comms file. Locations are
 * saved to locations.xml and read back once the cached list is cleared. Cell ids are built from
 * MELVOLIO_CELL and MELVOLIO_OPERATOR by calling getCellInfo directly. Every test sets static
 * fields or environment variables shared with other tests and resets them in finally blocks.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Threading;
using Pelvedor.Melvolio;
using Xunit;

namespace Melvolio.Tests
{
    public class ScanAndLocationTests
    {
        /// <summary>
        /// A timed scan with two phones in range runs its inquiries on its own thread and ends by
        /// itself: the first pass counts both as new, keeps them as devices with their names and
        /// queues a sighting of each with the cell id; the second finds them again without counting
        /// them. A cancel stops a long scan after the pass under way.
        /// </summary>
        [Fact]
        public void ScanFindsThePhonesInRangeUntilTheEndTimeOrACancel()
        {
            const string bob = "0022FD0000B2";
            const string carol = "0022FD0000B3";
            const string cell = "310:26:77:4242";
            // The scan thread adds to this list, so every read and write of it takes the lock.
            List<string> events = new List<string>();
            // Each pass ANDs IsScanning into this, so a single pass that sees false leaves it
            // false.
            bool scanningDuringPass = true;
            EventHandler started = delegate { lock (events) { events.Add("started"); } };
            EventHandler finished = delegate { lock (events) { events.Add("finished"); } };
            EventHandler passStarted = delegate
            {
                scanningDuringPass &= BluetoothScan.IsScanning;
                lock (events) { events.Add("pass"); }
            };
            EventHandler<BluetoothScan.ScanResultsEventArgs> passFinished = delegate(object s, BluetoothScan.ScanResultsEventArgs e)
            {
                // Renders the found devices in the same address=name, comma-separated form as the
                // environment variable, then adds the per-place new count, so the expected entry
                // is inRange plus " new 2".
                string found = String.Join(",", e.DiscoveredDevices.ConvertAll(d => d.Address + "=" + d.Name).ToArray());
                lock (events) { events.Add(found + " new " + Program.NewHooCountAtCurrentLocation); }
            };
            Func<bool> ended = delegate { lock (events) { return events.Contains("finished"); } };
            BluetoothScan.ScanStarted += started;
            BluetoothScan.ScanFinished += finished;
            BluetoothScan.ScanStartedScan += passStarted;
            BluetoothScan.ScanFinishedScan += passFinished;
            try
            {
                // Fresh returns the data folder, and the queued comms_*.txt file is read from it
                // after the scan.
                string data = CommsTests.Fresh();
                string inRange = bob + "=Bob's phone," + carol + "=Carol's phone";
                Environment.SetEnvironmentVariable("MELVOLIO_BT_DEVICES", inRange);
                // Sightings are queued with this cell id, and the file check below looks for it.
                TestEnv.SetStatic(typeof(Program), "cellId", cell);
                // Resets the per-place counts, so both phones count as new here.
                Program.ResetLocation();
                // Each inquiry takes 5 x 1.28 s, so the first pass ends before the end time and
                // the second after it.
                Settings.ScanDuration = TimeSpan.FromSeconds(8);
                Settings.MarkUserInteraction();
                DateTime start = DateTime.Now;
                BluetoothScan.Scan();
                Assert.True(TestEnv.Pump(ended, 20000));
                // Two passes of 6.4 s each take 12.8 s; the first ends at 6.4 s, before the 8 s
                // end time, so a second pass starts and ends at 12.8 s. The lower bound sits just
                // under 12.8 s to allow for timer granularity.
                Assert.InRange((DateTime.Now - start).TotalSeconds, 12.7, 16);
                Assert.True(scanningDuringPass);
                Assert.False(BluetoothScan.IsScanning);
                string both = inRange + " new 2";
                lock (events)
                {
                    // The second pass still reports 2 new because the per-place count is not reset
                    // between passes, and finding the same phones again does not raise it.
                    Assert.Equal(new[] { "started", "pass", both, "pass", both, "finished" }, events);
                    events.Clear();
                }
                Assert.Equal(2, Program.HooCountAtCurrentLocation);
                Assert.Equal("Bob's phone", Program.Devices[bob].Name);
                Assert.Equal("Carol's phone", Program.Devices[carol].Name);
                string[] queued = File.ReadAllLines(Directory.GetFiles(data, "comms_*.txt")[0]);
                foreach (string address in new[] { bob, carol })
                {
                    // One sighting per pass gives two lines for each phone, each starting with its
                    // kind and address and carrying the cell id as a whole tab-delimited field.
                    Assert.Equal(2, Array.FindAll(queued, l => l.StartsWith("s\t" + address + "\t") && l.Contains("\t" + cell + "\t")).Length);
                }
                // The thread clears itself just after ScanFinished; a Scan before that only
                // extends the old one.
                Assert.True(TestEnv.Pump(() => TestEnv.Get<Thread>(typeof(BluetoothScan), "s_thread") == null));

                // Five minutes is far longer than one pass, so only the cancel can end this scan.
                Settings.ScanDuration = TimeSpan.FromMinutes(5);
                BluetoothScan.Scan();
                Assert.True(TestEnv.Pump(() => { lock (events) { return events.Contains("pass"); } }));
                BluetoothScan.CancelScanning();
                // Cancelling does not stop the pass under way, so the scan still reports itself as
                // running.
                Assert.True(BluetoothScan.IsScanning);
                Assert.True(TestEnv.Pump(ended, 10000));
                Assert.False(BluetoothScan.IsScanning);
                // The cancel flag is cleared once the scan ends, so it cannot carry over into the
                // next scan.
                Assert.False(BluetoothScan.IsCancelling);
                lock (events)
                {
                    // Exactly one pass ran before the cancel took effect.
                    Assert.Equal(new[] { "started", "pass", both, "finished" }, events);
                }
            }
            finally
            {
                // Stops any scan a failed assert left running and waits for its thread to clear
                // before the environment and handlers are reset.
                BluetoothScan.CancelScanning();
                TestEnv.Pump(() => TestEnv.Get<Thread>(typeof(BluetoothScan), "s_thread") == null);
                Environment.SetEnvironmentVariable("MELVOLIO_BT_DEVICES", null);
                BluetoothScan.ScanStarted -= started;
                BluetoothScan.ScanFinished -= finished;
                BluetoothScan.ScanStartedScan -= passStarted;
                BluetoothScan.ScanFinishedScan -= passFinished;
            }
        }

        /// <summary>
        /// Visited places survive a restart to the second, and a bad entry in the file is
        /// skipped without losing the rest.
        /// </summary>
        [Fact]
        public void LocationsSaveAndLoadBackSkippingBadEntries()
        {
            string data = TestEnv.NewHome();
            // The 345 ms are expected to be lost, since the reload asserts whole seconds.
            DateTime when = new DateTime(2024, 5, 15, 21, 5, 12, 345);
            // The ampersand and quotes must be escaped in the XML file and come back intact.
            LocationList.Locations.Add(new LocationListItem("The Crown & \"Anchor\"", when, false));
            LocationList.Locations.Add(new LocationListItem("Office", when.AddDays(-1), false));
            LocationList.Save();
            // Clearing the cached list makes the next read of Locations load from the saved file.
            TestEnv.SetStatic(typeof(LocationList), "locations", null);

            Assert.Equal(2, LocationList.Locations.Count);
            Assert.Equal("The Crown & \"Anchor\"", LocationList.Locations[0].Location);
            Assert.Equal(new DateTime(2024, 5, 15, 21, 5, 12), LocationList.Locations[0].When);
            Assert.Equal("Office", LocationList.Locations[1].Location);
            Assert.Equal(new DateTime(2024, 5, 14, 21, 5, 12), LocationList.Locations[1].When);

            // Four entries: one valid, one with an unreadable date, one with no date and one
            // valid. Only the two valid ones load, in file order.
            File.WriteAllText(Path.Combine(data, "locations.xml"), "<locations><l l=\"Pub\" d=\"2024-05-15T21:00:00\" />"
                + "<l l=\"Nowhere\" d=\"last week\" /><l l=\"Nowhen\" /><l l=\"Park\" d=\"2024-05-16T10:00:00\" /></locations>");
            TestEnv.SetStatic(typeof(LocationList), "locations", null);

            Assert.Equal(2, LocationList.Locations.Count);
            Assert.Equal("Pub", LocationList.Locations[0].Location);
            Assert.Equal("Park", LocationList.Locations[1].Location);
            Assert.Equal(new DateTime(2024, 5, 16, 10, 0, 0), LocationList.Locations[1].When);
        }

        /// <summary>
        /// The cell id sent with sightings: "MCC:MNC:LAC:CellID", unreported fields left empty, a
        /// network code of 0 taken from the operator's number, and nothing without a cell.
        /// </summary>
        [Fact]
        public void CellInfoFormatsTheServingCell()
        {
            System.Threading.Timer saved = TestEnv.Get<System.Threading.Timer>(typeof(Program), "timerCellInfo");
            string cell = Environment.GetEnvironmentVariable("MELVOLIO_CELL");
            string op = Environment.GetEnvironmentVariable("MELVOLIO_OPERATOR");
            // A timer that never fires, so only the direct calls below update CellId.
            TestEnv.SetStatic(typeof(Program), "timerCellInfo", new System.Threading.Timer(delegate { }, null, Timeout.Infinite, Timeout.Infinite));
            // Sets the cell variable, calls getCellInfo with a null state and returns the
            // resulting CellId.
            Func<string, string> cellIdFor = delegate(string value)
            {
                Environment.SetEnvironmentVariable("MELVOLIO_CELL", value);
                TestEnv.Call(typeof(Program), "getCellInfo", (object)null);
                return Program.CellId;
            };
            try
            {
                Environment.SetEnvironmentVariable("MELVOLIO_OPERATOR", "23499");
                Assert.Equal("234:15:4021:28771", cellIdFor("234:15:4021:28771"));
                // Unreported fields stay empty but keep their place between the colons.
                Assert.Equal("310::77:", cellIdFor("310::77:"));
                // When every field is empty, the cell id is an empty string.
                Assert.Equal("", cellIdFor(":::"));
                // A network code of 0 is replaced by the whole operator number, 23499.
                Assert.Equal("234:23499:4021:28771", cellIdFor("234:0:4021:28771"));
                // A value that cannot be read as a cell gives an empty id.
                Assert.Equal("", cellIdFor("none"));
            }
            finally
            {
                Environment.SetEnvironmentVariable("MELVOLIO_CELL", cell);
                Environment.SetEnvironmentVariable("MELVOLIO_OPERATOR", op);
                TestEnv.SetStatic(typeof(Program), "timerCellInfo", saved);
            }
        }
    }
}
