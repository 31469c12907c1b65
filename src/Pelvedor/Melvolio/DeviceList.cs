using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Text;
using System.Xml;
using System.Xml.Serialization;

namespace Pelvedor.Melvolio
{
    /// <summary>
    /// Devices by address, safe to use from the scan and comms threads. Saved as XML in the app
    /// data folder: one "d" element per device with its profile inside.
    /// </summary>
    public class DeviceList : IEnumerable<Device>
    {
        private readonly List<Device> devices = new List<Device>();
        private string fileName = "devices.xml";

        /// <summary>
        /// Reads the list from the named file in the app data folder. A missing file gives an
        /// empty list, and a bad entry is skipped.
        /// </summary>
        public static DeviceList Load(string fileName)
        {
            DeviceList list = new DeviceList();
            list.fileName = fileName;
            string path = Path.Combine(Settings.AppDataFolder, fileName);
            if (!File.Exists(path))
            {
                return list;
            }
            try
            {
                using (XmlReader reader = XmlReader.Create(path))
                {
                    Device device = null;
                    while (reader.Read())
                    {
                        if (reader.NodeType != XmlNodeType.Element)
                        {
                            continue;
                        }
                        if (reader.Name == "d")
                        {
                            device = new Device(reader["a"], reader["n"]);
                            list.Add(device);
                        }
                        else if (reader.Name == "p" && device != null)
                        {
                            device.Profile = (Profile)new XmlSerializer(typeof(Profile)).Deserialize(reader);
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                Trace.Write("Failed to load devices {0}: {1}", fileName, ex);
            }
            return list;
        }

        /// <summary>
        /// Writes the list to the named file, or to the file it was loaded from when the name is
        /// empty. With backup, the previous file is kept as .bak.
        /// </summary>
        public void Save(bool backup, string fileName)
        {
            string path = Path.Combine(Settings.AppDataFolder, String.IsNullOrEmpty(fileName) ? this.fileName : fileName);
            string temp = path + ".tmp";
            XmlWriterSettings xs = new XmlWriterSettings();
            xs.Encoding = Encoding.UTF8;
            xs.Indent = true;
            using (XmlWriter writer = XmlWriter.Create(temp, xs))
            {
                writer.WriteStartElement("devices");
                foreach (Device device in this)
                {
                    writer.WriteStartElement("d");
                    writer.WriteAttributeString("a", device.Address);
                    writer.WriteAttributeString("n", device.Name);
                    if (device.Profile != null)
                    {
                        new XmlSerializer(typeof(Profile)).Serialize(writer, device.Profile);
                    }
                    writer.WriteEndElement();
                }
                writer.WriteEndElement();
            }
            if (File.Exists(path))
            {
                if (backup)
                {
                    File.Copy(path, path + ".bak", true);
                }
                File.Delete(path);
            }
            File.Move(temp, path);
        }

        public void Add(Device device)
        {
            lock (devices)
            {
                devices.Add(device);
            }
        }

        public bool Contains(string address)
        {
            return this[address] != null;
        }

        /// <summary>
        /// The device with the address, or null.
        /// </summary>
        public Device this[string address]
        {
            get
            {
                lock (devices)
                {
                    return devices.Find(delegate(Device d) { return d.Address == address; });
                }
            }
        }

        /// <summary>
        /// Returns the listed device with the same address, after taking over the name and profile
        /// it lacks from the given one; a device not yet listed is added and returned.
        /// </summary>
        public Device AddOrMerge(Device device)
        {
            lock (devices)
            {
                Device existing = this[device.Address];
                if (existing == null)
                {
                    devices.Add(device);
                    return device;
                }
                if (existing.Name == existing.Address && device.Name != device.Address)
                {
                    existing.Name = device.Name;
                }
                if (existing.Profile == null && device.Profile != null)
                {
                    existing.Profile = device.Profile;
                }
                return existing;
            }
        }

        /// <summary>
        /// Enumerates a copy, so other threads may add while it runs.
        /// </summary>
        public IEnumerator<Device> GetEnumerator()
        {
            lock (devices)
            {
                return new List<Device>(devices).GetEnumerator();
            }
        }

        IEnumerator IEnumerable.GetEnumerator()
        {
            return GetEnumerator();
        }
    }
}
