using System;
using System.Drawing;

namespace Pelvedor.Melvolio
{
    /// <summary>
    /// Another phone: its address, Bluetooth name and class, its owner's profile once known, the
    /// last time this phone saw it and the latest place someone else saw it.
    /// </summary>
    public class Device
    {
        public delegate void ChangedHandler();

        /// <summary>
        /// Raised when a sighting or the profile changes; may fire off the UI thread.
        /// </summary>
        public event ChangedHandler Changed;

        private const int ProfileRequestMinutes = 30;

        private readonly string address;
        private string name;
        private int cod;
        private Profile profile;
        private Bitmap image;
        private Sighting lastSeenByMe;
        private Sighting interestingSighting;
        private DateTime lastProfileRequest = DateTime.MinValue;

        public Device(string address)
        {
            this.address = address;
        }

        public Device(string address, string name)
            : this(address)
        {
            this.name = name;
        }

        public Device(string address, int cod, Sighting sighting, string name)
            : this(address, name)
        {
            this.cod = cod;
            AddLastSeen(sighting);
        }

        public string Address
        {
            get { return address; }
        }

        /// <summary>
        /// The profile's name, else the Bluetooth name, else the address.
        /// </summary>
        public string Name
        {
            get
            {
                if (profile != null && !String.IsNullOrEmpty(profile.Name))
                {
                    return profile.Name;
                }
                return String.IsNullOrEmpty(name) ? address : name;
            }
            internal set { name = value; }
        }

        public Profile Profile
        {
            get { return profile; }
            set
            {
                if (profile != null)
                {
                    profile.Changed -= OnChanged;
                }
                profile = value;
                if (profile != null)
                {
                    profile.Changed += OnChanged;
                }
                OnChanged();
            }
        }

        /// <summary>
        /// The icon shown beside the device in lists.
        /// </summary>
        public Bitmap Image
        {
            get { return image; }
            set { image = value; }
        }

        public Bitmap Photo
        {
            get { return profile == null ? null : profile.Photo; }
        }

        /// <summary>
        /// The photo scaled to fit the size, or a grey placeholder of that size without one.
        /// </summary>
        public Bitmap GetPhoto(Size suggestedSize)
        {
            Bitmap photo = Photo;
            if (photo == null || suggestedSize.Width <= 0 || suggestedSize.Height <= 0)
            {
                return BackgroundBitmap.GetGreyHoo(suggestedSize);
            }
            float scale = Math.Min((float)suggestedSize.Width / photo.Width, (float)suggestedSize.Height / photo.Height);
            Bitmap scaled = new Bitmap(Math.Max(1, (int)(photo.Width * scale)), Math.Max(1, (int)(photo.Height * scale)));
            using (Graphics g = Graphics.FromImage(scaled))
            {
                g.DrawImage(photo, new Rectangle(0, 0, scaled.Width, scaled.Height));
            }
            return scaled;
        }

        public Sighting LastSeenByMe
        {
            get { return lastSeenByMe; }
        }

        /// <summary>
        /// Minutes since this phone last saw the device; int.MaxValue if it never has.
        /// </summary>
        public int LastSeenByMeMinutes
        {
            get
            {
                if (lastSeenByMe == null)
                {
                    return int.MaxValue;
                }
                return (int)(Program.MelvolioTime - lastSeenByMe.When).TotalMinutes;
            }
        }

        /// <summary>
        /// The latest sighting of the device reported by someone else.
        /// </summary>
        public Sighting InterestingSighting
        {
            get { return interestingSighting; }
        }

        public bool RequestedProfileRecently
        {
            get { return (Program.MelvolioTime - lastProfileRequest).TotalMinutes < ProfileRequestMinutes; }
        }

        /// <summary>
        /// Queues a request for the owner's profile.
        /// </summary>
        public void RequestProfile()
        {
            lastProfileRequest = Program.MelvolioTime;
            Program.MelvolioComms.Enqueue(Profile.Request(address));
        }

        /// <summary>
        /// Keeps the newer sighting: this phone's own as LastSeenByMe, anyone else's as
        /// InterestingSighting.
        /// </summary>
        public void AddLastSeen(Sighting s)
        {
            if (s.SeenByMe)
            {
                if (lastSeenByMe == null || s.When >= lastSeenByMe.When)
                {
                    lastSeenByMe = s;
                }
            }
            else if (interestingSighting == null || s.When >= interestingSighting.When)
            {
                interestingSighting = s;
            }
            OnChanged();
        }

        private void OnChanged()
        {
            ChangedHandler handler = Changed;
            if (handler != null)
            {
                handler();
            }
        }

        public override string ToString()
        {
            return Name;
        }

        public override bool Equals(object obj)
        {
            Device other = obj as Device;
            return other != null && other.address == this.address;
        }

        public override int GetHashCode()
        {
            return address == null ? 0 : address.GetHashCode();
        }
    }
}
