using System;
using System.Drawing;
using System.Drawing.Imaging;
using System.Globalization;
using System.IO;
using System.Net;
using System.Xml;
using System.Xml.Serialization;

namespace Pelvedor.Melvolio
{
    /// <summary>
    /// What a user tells others about themselves. Serialized as element "p"; DeviceAddress is the
    /// owner's address. A profile sent by its owner carries the photo itself; one from the server
    /// carries a PhotoPath to fetch it from. A request is a bare "p" with q="1".
    /// </summary>
    [XmlRoot("p")]
    public class Profile : MelvolioMessage
    {
        public delegate void ChangedHandler();

        /// <summary>
        /// Raised when the content changes. It can fire off the UI thread, when a photo arrives.
        /// </summary>
        public event ChangedHandler Changed;

        private string name;
        private int age;
        private string gender;
        private string tags;
        private Bitmap photo;
        private string photoPath;
        private bool request;
        private bool loadingPhoto;

        public Profile()
        {
        }

        public Profile(string address, string name, string photoPath)
            : base(address)
        {
            this.name = name;
            this.photoPath = photoPath;
        }

        /// <summary>
        /// A message asking the server for the profile of the given device.
        /// </summary>
        internal static Profile Request(string address)
        {
            Profile p = new Profile(address, null, null);
            p.request = true;
            return p;
        }

        public string Name
        {
            get { return name; }
            set { name = value; }
        }

        public int Age
        {
            get { return age; }
            set { age = value; }
        }

        public string Gender
        {
            get { return gender; }
            set { gender = value; }
        }

        public string Tags
        {
            get { return tags; }
            set { tags = value; }
        }

        public Bitmap Photo
        {
            get { return photo; }
            set { photo = value; }
        }

        public string PhotoPath
        {
            get { return photoPath; }
            set { photoPath = value; }
        }

        /// <summary>
        /// The photo, or a grey placeholder when there is none.
        /// </summary>
        public Bitmap PhotoWithDefault
        {
            get { return photo ?? BackgroundBitmap.GetGreyHoo(Settings.DefaultSize); }
        }

        /// <summary>
        /// A hunter is a user of this app: someone who has named their profile.
        /// </summary>
        public bool IsHunter
        {
            get { return !String.IsNullOrEmpty(name); }
        }

        /// <summary>
        /// True while the conversation with the owner has unread messages.
        /// </summary>
        public bool MessagesWaiting
        {
            get
            {
                Conversation c;
                lock (ConversationList.Conversations)
                {
                    ConversationList.Conversations.TryGetValue(DeviceAddress ?? "", out c);
                }
                return c != null && c.NumberOfUnreadItems > 0;
            }
        }

        public override string HashString
        {
            get { return String.Format("{0}{1}{2}{3}{4}{5}", DeviceAddress, name, age, gender, tags, request); }
        }

        /// <summary>
        /// Takes over another copy's content, so anything holding this instance sees it. A new
        /// photo path drops the photo loaded from the old one.
        /// </summary>
        public void CopyFrom(Profile other)
        {
            this.name = other.name;
            this.age = other.age;
            this.gender = other.gender;
            this.tags = other.tags;
            if (other.photo != null)
            {
                this.photo = other.photo;
            }
            else if (other.photoPath != this.photoPath)
            {
                this.photo = null;
            }
            this.photoPath = other.photoPath;
            OnChanged();
        }

        /// <summary>
        /// Fetches the photo at PhotoPath in the background, from the bitmap cache when it holds
        /// it. Changed is raised once the photo is in; a failed fetch leaves Photo null.
        /// </summary>
        public void LoadPhoto()
        {
            if (String.IsNullOrEmpty(photoPath) || loadingPhoto)
            {
                return;
            }
            Bitmap cached = BitmapCache.Get(photoPath);
            if (cached != null)
            {
                photo = cached;
                OnChanged();
                return;
            }
            try
            {
                loadingPhoto = true;
                HttpWebRequest hwr = (HttpWebRequest)WebRequest.Create(photoPath);
                hwr.Proxy = GlobalProxySelection.Select;
                hwr.BeginGetResponse(new AsyncCallback(OnPhotoResponse), hwr);
            }
            catch (Exception ex)
            {
                loadingPhoto = false;
                Trace.Write("Photo request failed {0}: {1}", photoPath, ex.Message);
            }
        }

        private void OnPhotoResponse(IAsyncResult result)
        {
            HttpWebRequest hwr = (HttpWebRequest)result.AsyncState;
            try
            {
                using (WebResponse response = hwr.EndGetResponse(result))
                using (Stream s = response.GetResponseStream())
                {
                    MemoryStream ms = new MemoryStream();
                    byte[] buffer = new byte[4096];
                    int n;
                    while ((n = s.Read(buffer, 0, buffer.Length)) > 0)
                    {
                        ms.Write(buffer, 0, n);
                    }
                    photo = BitmapCache.Put(hwr.RequestUri.ToString(), ms.ToArray());
                }
                OnChanged();
            }
            catch (Exception ex)
            {
                Trace.Write("Photo fetch failed {0}: {1}", hwr.RequestUri, ex.Message);
            }
            finally
            {
                loadingPhoto = false;
            }
        }

        private void OnChanged()
        {
            ChangedHandler handler = Changed;
            if (handler != null)
            {
                handler();
            }
        }

        /// <summary>
        /// Tab-separated: "p", address, name, age, gender, tags, photo as base64 PNG, and "1" for
        /// a request.
        /// </summary>
        public override string ToString()
        {
            return String.Format("p\t{0}\t{1}\t{2}\t{3}\t{4}\t{5}\t{6}", DeviceAddress, Escape(name), age, Escape(gender), Escape(tags),
                PhotoBase64, request ? "1" : "0");
        }

        public static MelvolioMessage ReadFromText(string data)
        {
            try
            {
                string[] parts = SignedFields(data);
                if (parts == null)
                {
                    return null;
                }
                Profile p = new Profile(parts[1], Unescape(parts[2]), null);
                p.age = int.Parse(parts[3]);
                p.gender = Unescape(parts[4]);
                p.tags = Unescape(parts[5]);
                p.PhotoBase64 = parts[6];
                p.request = parts[7] == "1";
                return p;
            }
            catch
            {
                return null;
            }
        }

        private string PhotoBase64
        {
            get
            {
                if (photo == null)
                {
                    return "";
                }
                using (MemoryStream ms = new MemoryStream())
                {
                    photo.Save(ms, ImageFormat.Png);
                    return Convert.ToBase64String(ms.ToArray());
                }
            }
            set
            {
                photo = String.IsNullOrEmpty(value) ? null : new Bitmap(new MemoryStream(Convert.FromBase64String(value)));
            }
        }

        public override void WriteXml(XmlWriter wtr)
        {
            wtr.WriteAttributeString("h", DeviceAddress);
            if (request)
            {
                wtr.WriteAttributeString("q", "1");
                return;
            }
            wtr.WriteAttributeString("n", name);
            wtr.WriteAttributeString("a", age.ToString(CultureInfo.InvariantCulture));
            wtr.WriteAttributeString("g", gender);
            wtr.WriteAttributeString("t", tags);
            if (!String.IsNullOrEmpty(photoPath))
            {
                wtr.WriteAttributeString("ph", photoPath);
            }
            if (photo != null)
            {
                wtr.WriteAttributeString("x", PhotoBase64);
            }
        }

        public override void ReadXml(XmlReader rdr)
        {
            DeviceAddress = rdr["h"];
            request = rdr["q"] == "1";
            name = rdr["n"];
            int.TryParse(rdr["a"], out age);
            gender = rdr["g"];
            tags = rdr["t"];
            photoPath = rdr["ph"];
            PhotoBase64 = rdr["x"];
        }
    }
}
