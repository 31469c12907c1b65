/*
 * Tests CustomListBox selection, sorting and tap or key handling on a shown form. Also tests how
 * DeviceListItem derives its second row, height and date from a device's sightings. ShowList
 * builds the three-row list that the first three tests use. Mine builds a sighting with the
 * constructor, and Theirs deserializes one from XML attributes. The row test treats these as this
 * phone's own sighting and another phone's report, and Item puts them all onto one device.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Windows.Forms;
using System.Xml.Serialization;
using LeagueTable;
using Pelvedor.Melvolio;
using Xunit;

namespace Melvolio.Tests
{
    public class ListTests
    {
        /// <summary>
        /// Only Row1 and Date are set. Dates count back from now, so a daysAgo of 0 is the newest
        /// row.
        /// </summary>
        private static CustomListItem Row(string name, int daysAgo)
        {
            CustomListItem item = new CustomListItem();
            item.Row1 = name;
            item.Date = DateTime.Now.AddDays(-daysAgo);
            return item;
        }

        /// <summary>
        /// A shown list holding b, a, c (b newest, c oldest), selection at the top.
        /// </summary>
        private static CustomListBox ShowList(Form form)
        {
            CustomListBox list = new CustomListBox();
            list.Size = new System.Drawing.Size(200, 200);
            form.Controls.Add(list);
            list.Add(Row("b", 0));
            list.Add(Row("a", 1));
            list.Add(Row("c", 2));
            // The top row is selected before the form is shown, which is the starting state every
            // test assumes.
            list.Select(0);
            form.Show();
            // Pump returning false means the list never got its handle, and the test fails here
            // instead of later.
            Assert.True(TestEnv.Pump(() => list.Created));
            return list;
        }

        private static List<string> Names(CustomListBox list)
        {
            return list.Items.ConvertAll(i => i.Row1);
        }

        /// <summary>
        /// Select wraps past either end, and SelectedItem ignores an item not in the list.
        /// </summary>
        [Fact]
        public void SelectionWrapsAndIgnoresUnknownItems()
        {
            using (Form form = new Form())
            {
                CustomListBox list = ShowList(form);
                // Select wraps: -1 goes to the last index, 2 for three rows, and Count goes back
                // to 0.
                list.Select(-1);
                Assert.Equal(2, list.SelectedIndex);
                list.Select(list.Items.Count);
                Assert.Equal(0, list.SelectedIndex);

                list.SelectedItem = list.Items[1];
                Assert.Equal(1, list.SelectedIndex);
                // A freshly made item, even one named like a listed row, is not in the list, so
                // the selection stays at 1.
                list.SelectedItem = Row("b", 0);
                Assert.Equal(1, list.SelectedIndex);

                // Removing a row above the selection keeps the same row selected.
                list.Select(2);
                // Removing "b" at index 0 moves "c" from index 2 to 1, and the selection follows
                // it.
                list.Remove(0);
                Assert.Equal("c", list.SelectedItem.Row1);
            }
        }

        /// <summary>
        /// Sort orders by date (newest first when descending) and SortByName by the first row.
        /// </summary>
        [Fact]
        public void SortOrdersByDateOrName()
        {
            using (Form form = new Form())
            {
                CustomListBox list = ShowList(form);
                // Ascending by date puts the oldest first: c (2 days ago), a (1), b (0).
                list.Sort(CustomListBox.SortDirection.Ascending);
                Assert.Equal(new[] { "c", "a", "b" }, Names(list));
                list.Sort(CustomListBox.SortDirection.Descending);
                Assert.Equal(new[] { "b", "a", "c" }, Names(list));
                // SortByName compares Row1 alone, so the dates play no part here.
                list.SortByName(CustomListBox.SortDirection.Ascending);
                Assert.Equal(new[] { "a", "b", "c" }, Names(list));
                list.SortByName(CustomListBox.SortDirection.Descending);
                Assert.Equal(new[] { "c", "b", "a" }, Names(list));
            }
        }

        /// <summary>
        /// A first tap selects a row and a second tap on it clicks it; Return clicks the selection.
        /// </summary>
        [Fact]
        public void SecondTapOrReturnClicksTheSelectedItem()
        {
            using (Form form = new Form())
            {
                CustomListBox list = ShowList(form);
                List<CustomListItem> clicked = new List<CustomListItem>();
                list.ItemClick += (s, e) => clicked.Add(e.Item);
                // One pixel below the first row's bottom, measured from ListTop, falls inside the
                // second row.
                int secondRowY = list.ListTop + list.Items[0].Height + 1;

                // The first press on an unselected row only selects it; pressing the same row
                // again raises ItemClick.
                TestEnv.Call(list, "OnMouseDown", new MouseEventArgs(MouseButtons.Left, 1, 10, secondRowY, 0));
                Assert.Equal(1, list.SelectedIndex);
                Assert.Empty(clicked);
                TestEnv.Call(list, "OnMouseDown", new MouseEventArgs(MouseButtons.Left, 1, 10, secondRowY, 0));
                Assert.Equal(new[] { list.Items[1] }, clicked);

                list.Select(2);
                // Return clicks row 2, the current selection, so it is appended after row 1.
                TestEnv.Call(list, "OnKeyDown", new KeyEventArgs(Keys.Return));
                Assert.Equal(new[] { list.Items[1], list.Items[2] }, clicked);
            }
        }

        private static Sighting Mine(string address, double hoursAgo, string location)
        {
            return new Sighting(address, Program.MelvolioTime.AddHours(-hoursAgo), location, "op", "", 0, "Hoo");
        }

        private static Sighting Theirs(string address, double hoursAgo, string location)
        {
            // The XML sets only the h, w and l attributes, and the time is written to the second
            // with no zone.
            string xml = String.Format("<s h=\"{0}\" w=\"{1:yyyy-MM-ddTHH:mm:ss}\" l=\"{2}\"/>", address, Program.MelvolioTime.AddHours(-hoursAgo), location);
            return (Sighting)new XmlSerializer(typeof(Sighting)).Deserialize(new StringReader(xml));
        }

        /// <summary>
        /// Each sighting factory is given the device's fixed address, so every sighting belongs to
        /// the same device.
        /// </summary>
        private static DeviceListItem Item(params Func<string, Sighting>[] sightings)
        {
            Device device = new Device("00AB00000001", "Hoo");
            foreach (Func<string, Sighting> s in sightings)
            {
                device.AddLastSeen(s(device.Address));
            }
            return new DeviceListItem(device);
        }

        /// <summary>
        /// Row2 shows someone else's sighting, else this phone's own only when a day old or made
        /// elsewhere; the row is two lines high only with a Row2. No sighting dates it MinValue.
        /// </summary>
        [Fact]
        public void DeviceRowShowsWhereElseTheHooWasSeen()
        {
            // Cafe is the current location that the Row2 rule compares each own sighting against.
            Settings.Location = "Cafe";
            // Expected heights pass through DeviceInfo.Scale, so they follow the screen scaling
            // rather than raw pixels.
            int twoRows = DeviceInfo.Scale(42), oneRow = DeviceInfo.Scale(28);

            // Another phone's sighting at Station shows even beside a fresh own sighting, and Date
            // still comes from LastSeenByMe.
            DeviceListItem item = Item(a => Mine(a, 0.1, "Cafe"), a => Theirs(a, 2, "Station"));
            Assert.StartsWith("Also seen at Station ", item.Row2);
            Assert.Equal(twoRows, item.Height);
            Assert.Equal(item.Device.LastSeenByMe.When, item.Date);

            // An own sighting here 23 hours old gives no Row2, but at 24 hours the row shows it,
            // so a day is the cut-off.
            item = Item(a => Mine(a, 23, "Cafe"));
            Assert.Equal("", item.Row2);
            Assert.Equal(oneRow, item.Height);

            item = Item(a => Mine(a, 24, "Cafe"));
            Assert.StartsWith("Also seen at Cafe ", item.Row2);
            Assert.Equal(twoRows, item.Height);

            // A recent own sighting at Park, which is not the current location, still shows in
            // Row2.
            item = Item(a => Mine(a, 0.1, "Park"));
            Assert.StartsWith("Also seen at Park ", item.Row2);

            item = Item();
            Assert.Equal("", item.Row2);
            Assert.Equal(oneRow, item.Height);
            Assert.Equal(DateTime.MinValue, item.Date);
        }
    }
}
