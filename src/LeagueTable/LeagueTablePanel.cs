/*
 * Shows a league table in a scrolling list and keeps it current from a web service.
 * FetchLeagueTable starts an asynchronous HTTP request keyed by this device's Bluetooth address.
 * OnFetchResponse may run off the UI thread; it parses the XML reply, clears and refills the list
 * through ClearItems and AddItem (which marshal onto the UI thread with Invoke), records this
 * device's own total and then raises Changed. Both halves share the Fetching flag, so a new
 * request is not started while one is in flight, and LastSuccessfulFetch lets OnGotFocus refetch
 * once the data is over an hour old. Most other members forward to the inner list box, including
 * the events and the IAnimationControl members.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Windows.Forms;
using Pelvedor.Melvolio;
using System.Net;
using System.Xml;
using System.Runtime.CompilerServices;
namespace LeagueTable
{
    internal class LeagueTablePanel : Panel2, IAnimationControl
    {
        /// <summary>
        /// Delegate types that let ClearItems and AddItem re-invoke themselves on the UI thread.
        /// </summary>
        private delegate void ClearItemsHandler();
        private delegate void AddItemHandler(LeagueTableListItem item);
        /// <summary>
        /// The panel's only child control, created in InitializeComponent; it holds the rows and
        /// supplies the selection, key, click and selection-change events this panel re-exposes.
        /// </summary>
        private CustomListBox listBox;
        /// <summary>
        /// Backing delegate for Changed, raised by OnChanged after a reply has been fully parsed.
        /// </summary>
        private EventHandler changed;
        /// <summary>
        /// Total from the reply row whose address matches this device; it keeps its previous value
        /// when a reply has no such row.
        /// </summary>
        private long myTotal;
        /// <summary>
        /// Set when a request is issued and cleared when its callback finishes or the request fails
        /// to start.
        /// </summary>
        private bool fetching;
        private DateTime lastSuccessfulFetch;
        public LeagueTablePanel()
        {
            InitializeComponent();
            // MinValue makes the age check in OnGotFocus exceed 60 minutes, so the first focus
            // always triggers a fetch.
            LastSuccessfulFetch = DateTime.MinValue;
        }
        public long MyTotal
        {
            get
            {
                return myTotal;
            }
            private set
            {
                myTotal = value;
            }
        }
        public bool Fetching
        {
            get
            {
                return fetching;
            }
            private set
            {
                fetching = value;
            }
        }
        public DateTime LastSuccessfulFetch
        {
            get
            {
                return lastSuccessfulFetch;
            }
            private set
            {
                lastSuccessfulFetch = value;
            }
        }
        public List<CustomListItem> Items
        {
            get
            {
                return listBox.Items;
            }
        }
        /// <summary>
        /// Address of the device behind the selected row, or null when nothing is selected, the
        /// selection is not a league row, or the row has no device.
        /// </summary>
        public string SelectedHoo
        {
            get
            {
                LeagueTableListItem item = listBox.SelectedItem as LeagueTableListItem;
                if (item != null && item.Device != null) return item.Device.Address;
                return null;
            }
        }
        public bool FreezeDisplay
        {
            get { return listBox.FreezeDisplay; }
            set { listBox.FreezeDisplay = value; }
        }
        public void SelectTop()
        {
            listBox.SelectTop();
        }
        /// <summary>
        /// Builds the single list box and sizes it to the panel's size at this point, anchored on
        /// all sides so it follows later resizes; the final EmptyMessage stays on screen until rows
        /// arrive or an error message replaces it.
        /// </summary>
        private void InitializeComponent()
        {
            listBox = new CustomListBox();
            SuspendLayout();
            listBox.Anchor = AnchorStyles.Top | AnchorStyles.Bottom | AnchorStyles.Left | AnchorStyles.Right;
            listBox.BorderColor = Color.Empty;
            listBox.Column1 = 6;
            listBox.Column2 = 36;
            listBox.EmptyMessage = null;
            listBox.FreezeDisplay = false;
            listBox.ListTop = 0;
            listBox.Location = new Point(0, 0);
            listBox.Name = "lst";
            listBox.PassFocusOn = false;
            listBox.Row1 = 2;
            listBox.SelectedFontColor = Color.White;
            listBox.SelectedIndex = 0;
            listBox.SelectedItem = null;
            listBox.ShowBackgroundBitmap = true;
            listBox.ShowNumbers = false;
            listBox.ShowSeparators = true;
            listBox.Size = Size;
            listBox.TabIndex = 11;
            listBox.Text = "customListBox1";
            listBox.UnSelectedFontColor = Color.Black;
            listBox.EmptyMessage = "Loading...";
            Controls.Add(listBox);
            ResumeLayout(false);
        }
        public event KeyEventHandler KeyDown
        {
            add
            {
                listBox.KeyDown += value;
            }
            remove
            {
                listBox.KeyDown -= value;
            }
        }
        /// <summary>
        /// The accessors are synchronized, so adding or removing a handler locks this panel
        /// instance.
        /// </summary>
        public event EventHandler Changed
        {
            [MethodImpl(MethodImplOptions.Synchronized)]
            add
            {
                changed += value;
            }
            [MethodImpl(MethodImplOptions.Synchronized)]
            remove
            {
                changed -= value;
            }
        }
        public event EventHandler<ItemClickEventArgs> ItemClick
        {
            add
            {
                listBox.ItemClick += value;
            }
            remove
            {
                listBox.ItemClick -= value;
            }
        }
        public event EventHandler SelectedIndexChanged
        {
            add
            {
                listBox.SelectedIndexChanged += value;
            }
            remove
            {
                listBox.SelectedIndexChanged -= value;
            }
        }
        public LeagueTableListItem SelectedItem
        {
            get
            {
                return listBox.SelectedItem as LeagueTableListItem;
            }
        }
        /// <summary>
        /// Does nothing unless comms are both available and enabled and no fetch is running. The
        /// reply is handled in OnFetchResponse, which clears Fetching when done; if creating or
        /// starting the request throws, Fetching is cleared here instead and the list's empty
        /// message shows an error.
        /// </summary>
        public void FetchLeagueTable()
        {
            try
            {
                Trace.Write("League::Populate {0} {1}", Settings.HasComms, Settings.UseComms);
                if (Settings.HasComms && Settings.UseComms && !Fetching)
                {
                    Fetching = true;
                    HttpWebRequest hwr = (HttpWebRequest)HttpWebRequest.Create("http://api.example/hoo.svc/v1/table/total?hoo=" + Program.BluetoothAddress);
                    // Routes the request through the process-wide default proxy.
                    hwr.Proxy = GlobalProxySelection.Select;
                    hwr.BeginGetResponse(new AsyncCallback(OnFetchResponse), hwr);
                }
            }
            catch (WebException wex)
            {
                Fetching = false;
                listBox.EmptyMessage = "Error fetching League.";
                Trace.Write("Send wex:{0}", wex.ToString());
                // Logs the HTTP status when the server answered, a connection message when the
                // host name could not be resolved, and otherwise the message and status.
                if (wex.Response is HttpWebResponse)
                {
                    Trace.Write("{0}:{1}", DateTime.Now.ToShortTimeString(), ((HttpWebResponse)wex.Response).StatusCode);
                }
                else if (wex.Status == WebExceptionStatus.NameResolutionFailure)
                {
                    Trace.Write("{0}:{1}", DateTime.Now.ToShortTimeString(), "Failed to connect to server");
                }
                else
                {
                    Trace.Write("{0}:{1}:{2}", DateTime.Now.ToShortTimeString(), wex.Message, wex.Status);
                }
            }
            catch (Exception ex)
            {
                Fetching = false;
                listBox.EmptyMessage = "Error fetching League";
                Trace.Write("Send Ex:{0}", ex.ToString());
            }
        }
        /// <summary>
        /// Adds a row on the UI thread: when called from another thread it re-enters itself through
        /// Invoke and blocks until the add is done. If the panel has already been disposed, the
        /// exception is swallowed, so a late reply does not throw.
        /// </summary>
        private void AddItem(LeagueTableListItem item)
        {
            try
            {
                if (InvokeRequired)
                {
                    Invoke(new AddItemHandler(AddItem), new object[]
                        {
                            item
                        });
                }
                else
                {
                    listBox.Add(item);
                }
            }
            catch (ObjectDisposedException)
            {
            }
        }
        /// <summary>
        /// Empties the list on the UI thread, using the same Invoke re-entry and disposed-panel
        /// handling as AddItem.
        /// </summary>
        private void ClearItems()
        {
            try
            {
                if (InvokeRequired)
                {
                    Invoke(new ClearItemsHandler(ClearItems));
                }
                else
                {
                    listBox.Clear();
                }
            }
            catch (ObjectDisposedException)
            {
            }
        }
        /// <summary>
        /// Completes the request and reads the XML stream node by node. Each pos element carries i
        /// (position), n (name), e (address), p (photo path) and v (total); a missing i or v counts
        /// as 0. For example, i="3" v="1200" becomes a row at position 3 with total 1200. Rows with
        /// position 0 are not listed, but they can still set MyTotal.
        /// </summary>
        private void OnFetchResponse(IAsyncResult result)
        {
            try
            {
                HttpWebRequest httpWebRequest = (HttpWebRequest) result.AsyncState;
                using (HttpWebResponse httpWebResponse = (HttpWebResponse) httpWebRequest.EndGetResponse(result))
                using (XmlReader xmlReader = XmlReader.Create(httpWebResponse.GetResponseStream()))
                {
                    // Old rows are cleared only once a response has arrived, so a request that
                    // fails before this point leaves the previous table on screen.
                    ClearItems();
                    while (xmlReader.Read())
                    {
                        if (xmlReader.Name == "pos" && xmlReader.NodeType == XmlNodeType.Element)
                        {
                            int position = 0;
                            if (xmlReader["i"] != null)
                            {
                                // A non-numeric value throws here and ends the parse; rows already
                                // added stay in the list, and LastSuccessfulFetch is not updated.
                                position = int.Parse(xmlReader["i"]);
                            }
                            string name = xmlReader["n"];
                            string address = xmlReader["e"];
                            string photoPath = xmlReader["p"];
                            long total = 0;
                            if (xmlReader["v"] != null)
                            {
                                total = long.Parse(xmlReader["v"]);
                            }
                            if (address == Program.BluetoothAddress)
                            {
                                this.MyTotal = total;
                            }
                            if (position != 0)
                            {
                                // Merges into the shared device list so the row refers to the same
                                // Device used elsewhere, then creates its profile or refreshes it
                                // with the name and photo path from the reply.
                                Device device = Program.Devices.AddOrMerge(new Device(address, name));
                                if (device.Profile == null)
                                {
                                    device.Profile = new Profile(address, name, photoPath);
                                }
                                else
                                {
                                    device.Profile.Name = name;
                                    device.Profile.PhotoPath = photoPath;
                                }
                                this.AddItem(new LeagueTableListItem(position, total, device));
                            }
                        }
                    }
                }
                // Reached only when the whole reply parsed; this stamps the time that OnGotFocus
                // measures from and then notifies Changed listeners.
                this.LastSuccessfulFetch = DateTime.UtcNow;
                this.OnChanged();
            }
            catch (WebException wex)
            {
                this.listBox.EmptyMessage = "Error fetching data.";
                Trace.Write("Send wex:{0}", wex.ToString());
                if (wex.Response is HttpWebResponse)
                {
                    Trace.Write("{0}:{1}", DateTime.Now.ToShortTimeString(), ((HttpWebResponse)wex.Response).StatusCode);
                }
                else if (wex.Status == WebExceptionStatus.NameResolutionFailure)
                {
                    Trace.Write("{0}:{1}", DateTime.Now.ToShortTimeString(), "Failed to connect to server");
                }
                else
                {
                    Trace.Write("{0}:{1}:{2}", DateTime.Now.ToShortTimeString(), wex.Message, wex.Status);
                }
            }
            catch (Exception ex)
            {
                this.listBox.EmptyMessage = "Error fetching data";
                Trace.Write("Send Ex:{0}", ex.ToString());
            }
            finally
            {
                // Cleared whatever the outcome, so the next FetchLeagueTable call or focus can
                // start a new request.
                this.Fetching = false;
            }
        }
        protected override void OnGotFocus(EventArgs e)
        {
            // Refetches only when idle and the last success is more than 60 minutes old: a success
            // 61 minutes ago triggers a fetch, one 30 minutes ago does not. Failed fetches leave
            // the timestamp unchanged, so each later focus retries.
            if (!this.Fetching && (DateTime.UtcNow - this.LastSuccessfulFetch).TotalMinutes > 60.0)
            {
                this.FetchLeagueTable();
            }
        }
        /// <summary>
        /// Raises Changed with a null sender and empty arguments.
        /// </summary>
        private void OnChanged()
        {
            if (this.changed != null)
            {
                this.changed(null, EventArgs.Empty);
            }
        }
        /// <summary>
        /// The IAnimationControl members map directly onto the control's own position, width,
        /// visibility and focus.
        /// </summary>
        int IAnimationControl.Left
        {
            get
            {
                return this.Left;
            }
            set
            {
                this.Left = value;
            }
        }
        int IAnimationControl.Right
        {
            get
            {
                return this.Right;
            }
        }
        bool IAnimationControl.Visible
        {
            get
            {
                return this.Visible;
            }
            set
            {
                this.Visible = value;
            }
        }
        int IAnimationControl.Width
        {
            get
            {
                return this.Width;
            }
        }
        bool IAnimationControl.Focus()
        {
            return this.Focus();
        }
    }
}
