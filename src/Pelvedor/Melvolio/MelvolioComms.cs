/*
 * Stores outgoing messages in local comms files and later posts them to a web service, then
 * processes the message list the server returns. Enqueue appends message text to a timestamped
 * file under a file mutex, and it moves to a new file when the current one grows past a size limit
 * or cannot be opened. Send, under a server mutex, loads each stored file into one shared message
 * list through SendFile, transmits it with DoComms, and deletes the file once the transmission
 * succeeds. With no stored files, Send only makes a request if a polling message is due. The
 * static CommsStarted and CommsFinished events bracket each request that actually goes out.
 */
using System;
using System.Collections.Generic;
using System.Text;
using System.Net;
using System.Xml.Serialization;
using System.IO;
using System.Threading;
using System.Reflection;

namespace Pelvedor.Melvolio
{
    public class MelvolioComms
    {
        internal const string ServerRootUrl = "http://api.service.example";
        internal const string ServiceUrl = ServerRootUrl + "/melvolio.svc/v1";
        private const string APPID = "YOUR_APP_ID";
        private const string SECRET = "YOUR_APP_SECRET";
        /// <summary>
        /// Upper bound on the write attempts Enqueue makes for one call.
        /// </summary>
        private const int NUM_RETRIES = 3;
        /// <summary>
        /// Size in bytes above which Enqueue starts a new comms file. It is checked before writing,
        /// so a file can exceed it by the last batch written.
        /// </summary>
        private const int MAX_FILE_SIZE = 15000;

        #region events
        public delegate void CommsHandler();
        /// <summary>
        /// These events are static, so handlers see requests from every MelvolioComms instance.
        /// </summary>
        public static event CommsHandler CommsStarted;
        public static event CommsHandler CommsFinished;
        #endregion
        #region fields
        //containing the output data
        private string _OutputFileName;
        //for locking the file store for comms
        private readonly Mutex m_fileMutex;
        //for locking the server for comms
        private readonly Mutex m_serverMutex;
        //the stuff we want to transmit
        private readonly MelvolioMessageList m_pMelvolio; 
        /// <summary>
        /// Short time followed by "Success", an HTTP status code or error text from the latest
        /// send.
        /// </summary>
        private string _Status;
        /// <summary>
        /// Time of the last request that carried messages. It starts at DateTime.MinValue, so the
        /// first DoComms call always adds a polling message.
        /// </summary>
        private DateTime _LastSentTime;
        #endregion

        #region static methods
        internal static string SignPayload(string payload)
        {
            return Convert.ToBase64String(System.Security.Cryptography.SHA1.Create().ComputeHash(System.Text.Encoding.ASCII.GetBytes(payload + SECRET)));
        }
        #endregion
        #region constructor
        public MelvolioComms()
        {
            m_fileMutex = new Mutex();
            m_serverMutex = new Mutex();
            // One list is reused for every request, and SendFile and Send clear it before each
            // use.
            m_pMelvolio = new MelvolioMessageList();
        }
        #endregion

        #region properties

        #region Status
        public string Status
        {
            get { return _Status; }
            protected set { _Status = value; }
        }
        #endregion
        #region LastSentTime
        public DateTime LastSentTime
        {
            get { return _LastSentTime; }
            protected set { _LastSentTime = value; }
        }
        #endregion
        #region OutputFullFileName
        public string CurrentOutputFilename
        {
            get {
                // The name is fixed at first use and kept until Enqueue sets it to null. The next
                // read then builds a fresh name from the current time, to the second.
                if (string.IsNullOrEmpty(_OutputFileName))
                {
                    _OutputFileName = Path.Combine(Settings.AppDataFolder, string.Format("comms_{0:yyyyMMddHHmmss}.txt", DateTime.Now));
                }
                return _OutputFileName;
            }
        }
        #endregion
        #endregion

        #region methods

        #region event methods
        public void OnCommsStarted()
        {
            if (CommsStarted != null)
                CommsStarted();
        }
        public void OnCommsFinished()
        {
            if (CommsFinished != null)
                CommsFinished();

        }
        #endregion

        #region Enqueue methods
        /// <summary>
        /// Appends every message in the list to the current comms file. If the file mutex is not
        /// obtained within two seconds, the messages are not written and no trace entry is made.
        /// </summary>
        public void Enqueue(List<MelvolioMessage> lst)
        {
            if (lst == null)
                return;
            if (m_fileMutex.WaitOne(2000, false))
            {
                try
                {
                    int i = 0;
                    bool success = false;
                    // Up to three attempts are made, and the loop stops as soon as one attempt
                    // writes the whole list.
                    while (i++ < NUM_RETRIES && !success)
                    {
                        StreamWriter sw = null;
                        try
                        {
                            try
                            {
                                if (File.Exists(CurrentOutputFilename))
                                {
                                    //check filesize
                                    FileInfo fi = new FileInfo(CurrentOutputFilename);
                                    // A 14,000-byte file still takes the next batch. Only once the
                                    // file passes 15,000 bytes does the next call switch to a new
                                    // name.
                                    if (fi.Length > MAX_FILE_SIZE)
                                        _OutputFileName = null;
                                }
                                Trace.Write("writing {1} messages to {0}", CurrentOutputFilename, lst.Count);
                                // AppendText creates the file when it is missing, for example
                                // after SendFile deleted it while the name was still cached.
                                sw = File.AppendText(CurrentOutputFilename);
                                foreach (MelvolioMessage p in lst)
                                {
                                    p.WriteText(sw);
                                }
                                success = true;
                            }
                            catch (IOException)
                            {
                                //if the file is in use, wait a second, then try again
                                System.Threading.Thread.Sleep(1000);
                                // Dropping the name makes the next attempt write to a newly named
                                // file instead of the one that is in use.
                                _OutputFileName = null;
                            }
                            catch (Exception ex)
                            {
                                // Other errors are only logged, and the next attempt runs at once
                                // with the same file name.
                                Trace.Write(@"Failed to open comms file {0} : {1}", CurrentOutputFilename, ex);
                            }
                        }
                        finally
                        {
                            if (sw != null)
                                sw.Close();
                        }
                    }
                    if (!success)
                    {
                        Trace.Write(@"Failed to open comms file {0} after {1} attempts", CurrentOutputFilename, i);
                    }
                }
                finally
                {
                    m_fileMutex.ReleaseMutex();
                }
            }
        }
        /// <summary>
        /// Wraps a single message in a list; a null message writes nothing.
        /// </summary>
        public void Enqueue(MelvolioMessage msg)
        {
            if (msg != null)
            {
                List<MelvolioMessage> lst = new List<MelvolioMessage>();
                lst.Add(msg);
                Enqueue(lst);
            }
        }
        #endregion
        #region Send methods
        /// <summary>
        /// Loads one stored file into the shared list and transmits it. A file ending in .xml is
        /// deserialized as a whole message list, and any other file is read line by line through
        /// MelvolioMessage.ReadText. Null entries and messages the list already contains are
        /// skipped. The file is deleted only when DoComms returns true, so a failed send leaves it
        /// for the next Send.
        /// </summary>
        private void SendFile(string filePath)
        {
            Trace.Write("sending file {0}", filePath);
            //this is a file somewhere that needs sending
            if (File.Exists(filePath))
            {
                //read the stored messages
                StreamReader sr = null;
                try
                {
                    // Clearing first keeps the previous file's messages, including any polling
                    // message DoComms added, out of this request.
                    m_pMelvolio.Clear();
                    if (Path.GetExtension(filePath).Equals(@".xml", StringComparison.InvariantCultureIgnoreCase))
                    {
                        XmlSerializer pXmlSer = new XmlSerializer(typeof(MelvolioMessageList));
                        MelvolioMessageList tmp;
                        using (Stream fs = File.OpenRead(filePath))
                        {
                            tmp = (MelvolioMessageList)pXmlSer.Deserialize(fs);
                        }
                        foreach (MelvolioMessage melvolioMessage in tmp)
                        {
                            if (melvolioMessage == null)
                                continue;
                            if (!m_pMelvolio.Contains(melvolioMessage))
                                m_pMelvolio.Add(melvolioMessage);
                        }
                    }
                    else
                    {
                        //legacy comms file
                        sr = new StreamReader(filePath);
                        while (sr.Peek() >= 0)
                        {
                            MelvolioMessage p = MelvolioMessage.ReadText(sr.ReadLine());
                            if (p == null)
                                continue;
                            if (!m_pMelvolio.Contains(p))
                                m_pMelvolio.Add(p);
                        }
                    }

                    #region doneit
                    try
                    {
                        // DoComms returns false for web errors. Its other exceptions, such as a
                        // malformed version string in the reply, land in the catch below and are
                        // shown in Status.
                        if (DoComms())
                        {

                            Status = string.Format("{0}:{1}", DateTime.Now.ToShortTimeString(), "Success");

                            //if success, delete the comms file
                            Trace.Write("success, deleting file {0}", filePath);
                            //under the file mutex, so nothing is appended between close and delete
                            m_fileMutex.WaitOne();
                            try
                            {
                                // The reader still holds the legacy file open, so it must be
                                // closed before the delete.
                                if (sr != null)
                                    sr.Close();
                                File.Delete(filePath);
                            }
                            finally
                            {
                                m_fileMutex.ReleaseMutex();
                            }
                        }

                    }
                    catch (Exception ex)
                    {
                        Trace.Write("Send Ex:{0}", ex.Message);
                        Status = string.Format("{0}:{1}", DateTime.Now.ToShortTimeString(), ex);
                    }
                    #endregion
                }
                catch (Exception ex)
                {
                    // Read or deserialization failures are only logged, and the file stays in
                    // place for the next Send.
                    Trace.Write("Send Ex2:{0}", ex.Message);
                }
                finally
                {
                    // Closing a StreamReader a second time after the success path has no further
                    // effect.
                    if (sr != null)
                        sr.Close();
                }
            }
        }
        /// <summary>
        /// Does nothing unless comms are both enabled and available. It waits up to ten seconds for
        /// the server mutex, and if another Send holds the mutex longer, this call returns without
        /// sending.
        /// </summary>
        public void Send()
        {
            if (!Settings.UseComms || !Settings.HasComms)
                return; //no comms available
            if (m_serverMutex.WaitOne(10000, false))
            {
                try
                {
                    int n = 0;
                    DirectoryInfo pInfo = new DirectoryInfo(Settings.AppDataFolder);
                    //legacy files
                    foreach (FileInfo fi in pInfo.GetFiles(@"comms_*.txt"))
                    {
                        // Each file becomes its own request, so a failure on one file does not
                        // stop the others.
                        SendFile(fi.FullName);
                        n++;
                    }
                    //real files
                    foreach (FileInfo fi in pInfo.GetFiles(@"msgs*.xml"))
                    {

                        SendFile(fi.FullName);
                        n++;
                    }


                    // n counts files found, not files sent, so a folder whose files all failed
                    // still skips this poll.
                    if (n == 0)
                    {
                        //no messages - poll, without what the last file left in the list
                        m_pMelvolio.Clear();
                        // With an empty list, DoComms sends only if a poll is due; otherwise no
                        // request goes out.
                        DoComms();

                        //clear the message object for next time
                        m_pMelvolio.Clear();

                    }
                }
                finally
                {
                    m_serverMutex.ReleaseMutex();
                }
            }
        }

        /// <summary>
        /// does an actual message transmission
        /// </summary>
        private bool DoComms()
        {
            // Records whether CommsStarted was raised, so that CommsFinished fires only to pair
            // with it.
            bool start = false;
            try
            {
                WebRequest req = WebRequest.Create(MelvolioComms.ServiceUrl + "/process");
                req.Method = "POST";
                req.ContentType = "application/xml; charset=utf-8";
                req.Headers.Add("AppId", APPID);
                req.Proxy = GlobalProxySelection.Select;
                // Timeout in milliseconds, which is two minutes.
                req.Timeout = 120000;
                //only poll if we haven't sent a polling message for a while
                //or if the server has messages waiting
                if (Settings.LatestMessageOnServer > Settings.LatestMessageReceivedFromServer
                    || (Program.MelvolioTime - LastSentTime).TotalMinutes >= 5)
                {
                    // Example: with the last send at 10:00 and the current time 10:04, four
                    // minutes have passed, so no poll is added unless the server reports a newer
                    // message. At 10:05 a poll is added.
                    Trace.Write("asking for messages {0}", Settings.LatestMessageOnServer);
                    m_pMelvolio.Add(new PollingMessage(Settings.LatestMessageReceivedFromServer));
                }

                try
                {
                    //send everything
                    if (m_pMelvolio.Count > 0)
                    {
                        OnCommsStarted();
                        start = true;
                        // LastSentTime is set before the request, so even a failed request delays
                        // the next timed poll by five minutes.
                        LastSentTime = Program.MelvolioTime;
                        m_pMelvolio.Id = Program.BluetoothAddress;
                        m_pMelvolio.AuthToken = SECRET;
                        // Written as year-month-day, a literal T, then 24-hour time, with no time
                        // zone.
                        m_pMelvolio.DateString = LastSentTime.ToString(@"yyyy-MM-ddTHH:mm:ss");
                        StringWriter xmlstr = new StringWriter();

                        // The XML declaration is left out. Text goes through a StringWriter, so
                        // the Encoding setting does not change it; the string is turned into UTF-8
                        // bytes below.
                        using (System.Xml.XmlWriter xw = System.Xml.XmlWriter.Create(xmlstr, new System.Xml.XmlWriterSettings() { OmitXmlDeclaration = true, Encoding = Encoding.UTF8 }))
                        {
                            XmlSerializer x = new XmlSerializer(typeof(MelvolioMessageList));
                            x.Serialize(xw, m_pMelvolio);
                            xw.Close();
                        }

                        string s = xmlstr.ToString();
                        Trace.Write("sending: {0}", s.Replace(SECRET, "***"));
                        //convert embedded xml
                        req.Headers.Add("MsgHash", m_pMelvolio.HashString);
                        byte[] bytes = Encoding.UTF8.GetBytes(s);
                        // ContentLength must be the byte count, not the string length: "é" is one
                        // character but two UTF-8 bytes.
                        req.ContentLength = bytes.Length;
                        using (Stream stream = req.GetRequestStream())
                        {
                            Trace.Write("Sending:{0} bytes", bytes.Length);
                            stream.Write(bytes, 0, bytes.Length);
                            stream.Close();
                            // The response is read only after the whole body has been written and
                            // the request stream closed.
                            using (WebResponse response = req.GetResponse())
                            {
                                XmlSerializer y = new XmlSerializer(typeof(MelvolioMessageList));
                                StreamReader sr = new StreamReader(response.GetResponseStream());
                                string responseString = sr.ReadToEnd();
                                Trace.Write("receiving: {0}", responseString);
                                TextReader reader = new StringReader(responseString);
                                // DTDs are prohibited, so a reply containing one fails to
                                // deserialize, and that exception leaves DoComms uncaught.
                                MelvolioMessageList tmp = (MelvolioMessageList)y.Deserialize(System.Xml.XmlReader.Create(reader, new System.Xml.XmlReaderSettings() { ProhibitDtd = true }));
                                //add attention message if necessary
                                if (!string.IsNullOrEmpty(tmp.ClientVersion) && new Version(tmp.ClientVersion).CompareTo(Assembly.GetExecutingAssembly().GetName().Version) > 0)
                                {
                                    Settings.ClientVersionAvailableForDownload = tmp.ClientVersion;
                                    bool alreadySeenRecently = false;
                                    // The notice is skipped when any message in the CLIENTUPDATE
                                    // conversation already contains this version text.
                                    if (ConversationList.Conversations.ContainsKey("CLIENTUPDATE"))
                                    {
                                        foreach (ChatMessage cm in ConversationList.Conversations["CLIENTUPDATE"].Items)
                                        {
                                            if (cm.Text.IndexOf(Settings.ClientVersionAvailableForDownload) >= 0)
                                            {
                                                alreadySeenRecently = true;
                                                break;
                                            }

                                        }
                                    }
                                    if (!alreadySeenRecently)
                                    {
                                        // The notice is added to the received list, so it goes
                                        // through the same Process call as the server's messages.
                                        tmp.Add(new ChatMessage(Program.MelvolioTime,
                                            string.Format(@"A new version ({0}) of this application is available for download", Settings.ClientVersionAvailableForDownload),
                                            "CLIENTUPDATE",
                                            Program.BluetoothAddress,
                                            Guid.NewGuid().ToString(),
                                            "Hoobert"));
                                    }
                                }
                                tmp.Process(true);
                            }
                        }
                    }

                    // True is also returned when nothing was sent because the list was empty.
                    return true;
                }
                catch (WebException wex)
                {
                    #region only report the error message
                    Trace.Write("Send wex:{0}", wex.Message);
                    // Any HTTP error status lands here, and both the status code and the response
                    // body are recorded.
                    if (wex.Response is HttpWebResponse)
                    {
                        //we got an error response of some sort, probably a 404
                        Status = string.Format(@"{0}:{1}", DateTime.Now.ToShortTimeString(), ((HttpWebResponse)wex.Response).StatusCode);
                        Trace.Write(Program.GetWebResponseContent(wex.Response as HttpWebResponse));
                    }
                    else if (wex.Status == WebExceptionStatus.NameResolutionFailure)
                    {
                        Status = string.Format(@"{0}:{1}", DateTime.Now.ToShortTimeString(), "Failed to connect to server");
                    }
                    else
                    {
                        Status = string.Format(@"{0}:{1}:{2}", DateTime.Now.ToShortTimeString(), wex.Message, wex.Status);
                    }
                    #endregion
                    // False tells SendFile to keep the file for a later attempt. Exceptions other
                    // than WebException are not caught here and reach the caller.
                    return false;
                }
            }
            finally
            {
                // CommsFinished is raised even when the request threw, but only if CommsStarted
                // was raised first.
                if (start) OnCommsFinished();
            }
        }
        #endregion

        #endregion
    }
}
