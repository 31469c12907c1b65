/*
 * Keeps a list of timestamped locations, stored as XML in the application data folder. The list is
 * loaded lazily on the first read of Locations and then held in a static field for the rest of the
 * process. Save writes the list back using the same element names and date pattern that
 * LoadLocations reads, so the two round-trip.
 */
using System;
using System.Collections.Generic;
using System.Text;
using System.IO;
using System.Xml;

namespace Pelvedor.Melvolio
{
    public static class LocationList
    {
        /// <summary>
        /// Null until Locations is first read; after that it is never null, even when the file is
        /// missing or unreadable.
        /// </summary>
        private static List<LocationListItem> locations;

        public static List<LocationListItem> Locations
        {
            get
            {
                if (locations == null) LoadLocations();
                return locations;
            }
        }

        /// <summary>
        /// Starts with an empty list and fills it from each l element, taking the location from its
        /// l attribute and the time from its d attribute. A missing file gives an empty list. A
        /// malformed entry is logged and skipped on its own; a failure of the file as a whole is
        /// logged and keeps whatever entries were read before it.
        /// </summary>
        private static void LoadLocations()
        {
            locations = new List<LocationListItem>();

            string fileName = Path.Combine(Settings.AppDataFolder, "locations.xml");
            if (File.Exists(fileName))
            {
                XmlReader reader = null;
                try
                {
                    reader = XmlReader.Create(fileName);
                    while (reader.Read())
                    {
                        XmlNodeType nType = reader.NodeType;
                        if ((nType == XmlNodeType.Element) && (reader.Name == "l"))
                        {
                            try
                            {
                                // The date must match exactly the second-precision pattern, with
                                // no time zone, that Save writes; any other form throws and only
                                // this entry is skipped.
                                locations.Add(new LocationListItem(reader["l"], DateTime.ParseExact(reader["d"], "yyyy-MM-ddTHH:mm:ss", null), false));
                            }
                            catch (Exception e)
                            {
                                Trace.Write("Exception loading location {0}", e);
                            }
                        }
                    }
                }
                catch (Exception e)
                {
                    Trace.Write("Failed to load locations {0}", e);
                }
                finally
                {
                    if (reader != null)
                    {
                        reader.Close();
                    }
                }
            }
        }

        /// <summary>
        /// Overwrites the file with the current list. If Locations was never read, nothing is
        /// written and the existing file is left alone. Errors are logged rather than thrown, and
        /// the writer is closed in every case.
        /// </summary>
        public static void Save()
        {
            XmlWriter xw = null;
            try
            {
                if (locations != null)
                {
                    string fileName = Path.Combine(Settings.AppDataFolder, "locations.xml");
                    XmlWriterSettings xs = new XmlWriterSettings();
                    xs.OmitXmlDeclaration = false;
                    xs.Encoding = Encoding.UTF8;
                    xw = XmlWriter.Create(fileName, xs);
                    if (xw != null)
                    {
                        xw.WriteStartElement("locations");

                        foreach (LocationListItem l in locations)
                        {
                            xw.WriteStartElement("l");
                            xw.WriteAttributeString("l", l.Location);
                            // Same pattern that LoadLocations parses, so sub-second precision and
                            // any time zone information are dropped on saving.
                            xw.WriteAttributeString("d", l.When.ToString("yyyy-MM-ddTHH:mm:ss"));
                            xw.WriteEndElement();
                        }

                        xw.WriteEndElement();
                    }
                }
            }
            catch (Exception e)
            {
                Trace.Write("Error saving locations {0}", e);
            }
            finally
            {
                if (xw != null)
                {
                    xw.Close();
                }
            }
        }
    }
}
