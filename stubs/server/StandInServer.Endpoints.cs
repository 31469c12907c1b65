// Stands in for the app server (api.service.example: melvolio.svc and hoo.svc) that the phone app
// talks to. This file holds the endpoints and the in-memory state built from what clients sent.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Text;
using System.Xml;

public partial class StandInServer
{
    private const string DateFormat = "yyyy-MM-ddTHH:mm:ss";
    private const string PhotoUrl = "http://api.service.example/melvolio.svc/v1/photo/";

    #region state
    private readonly object stateLock = new object();
    //every sighting, with its reporter
    private readonly List<Sighting> sightings = new List<Sighting>();
    //the latest profile per address
    private readonly Dictionary<string, Profile> profiles = new Dictionary<string, Profile>();
    //every chat message, once per id
    private readonly List<Chat> chats = new List<Chat>();
    //every device that has sent anything
    private readonly HashSet<string> devices = new HashSet<string>();

    private class Sighting
    {
        public string Reporter, Address, Location, Operator, Cell, Cod, Name;
        public DateTime When;
    }

    private class Profile
    {
        public string Address, Name, Age, Gender, Tags;
        public byte[] Photo;
    }

    private class Chat
    {
        public string To, From, Text, Id, Name;
        public DateTime When;
    }
    #endregion

    private Response Handle(string method, string path, string query, byte[] body)
    {
        const string photoPath = "/melvolio.svc/v1/photo/";
        lock (stateLock)
        {
            if (method == "POST" && path.EndsWith("/melvolio.svc/v1/process"))
                return new Response(200, "application/xml; charset=utf-8", Process(body));
            if (method == "GET" && path.Contains(photoPath))
                return Photo(Uri.UnescapeDataString(path.Substring(path.IndexOf(photoPath) + photoPath.Length)));
            if (method == "GET" && path.EndsWith("/hoo.svc/v1/table/total"))
                return new Response(200, "application/xml; charset=utf-8", Table(QueryValue(query, "hoo")));
            return new Response(404, "text/plain", Encoding.ASCII.GetBytes("not found"));
        }
    }

    #region process
    /// <summary>
    /// Stores the sender's messages, then answers with its waiting chat messages, the profiles it
    /// asked for and where others last saw the devices it reported.
    /// </summary>
    private byte[] Process(byte[] body)
    {
        string sender = null;
        DateTime? poll = null;
        List<Sighting> reported = new List<Sighting>();
        List<string> requested = new List<string>();

        using (XmlReader rdr = XmlReader.Create(new MemoryStream(body)))
        {
            while (rdr.Read())
            {
                if (rdr.NodeType != XmlNodeType.Element)
                    continue;
                switch (rdr.LocalName)
                {
                    case "msgs":
                        sender = rdr["id"];
                        if (sender != null)
                            devices.Add(sender);
                        break;
                    case "m":
                        Chat chat = new Chat { To = rdr["h"], From = rdr["f"], Text = rdr["t"], Id = rdr["i"], When = ParseDate(rdr["w"]), Name = rdr["n"] };
                        if (chat.From != null)
                            devices.Add(chat.From);
                        if (!chats.Exists(c => c.Id == chat.Id))
                            chats.Add(chat);
                        break;
                    case "s":
                        Sighting s = new Sighting { Reporter = sender, Address = rdr["h"], When = ParseDate(rdr["w"]), Location = rdr["l"], Operator = rdr["o"], Cell = rdr["c"], Cod = rdr["d"], Name = rdr["n"] };
                        sightings.Add(s);
                        reported.Add(s);
                        if (rdr["r"] == "1" && !requested.Contains(s.Address))
                            requested.Add(s.Address);
                        break;
                    case "p":
                        if (rdr["q"] == "1")
                        {
                            if (!requested.Contains(rdr["h"]))
                                requested.Add(rdr["h"]);
                        }
                        else
                        {
                            string x = rdr["x"];
                            Profile p = new Profile { Address = rdr["h"], Name = rdr["n"], Age = rdr["a"], Gender = rdr["g"], Tags = rdr["t"], Photo = string.IsNullOrEmpty(x) ? null : Convert.FromBase64String(x) };
                            profiles[p.Address] = p;
                            devices.Add(p.Address);
                        }
                        break;
                    case "q":
                        poll = ParseDate(rdr["w"]);
                        break;
                }
            }
        }

        List<Chat> mine = chats.FindAll(c => c.To == sender);
        mine.Sort((a, b) => a.When.CompareTo(b.When));

        MemoryStream output = new MemoryStream();
        using (XmlWriter w = XmlWriter.Create(output, new XmlWriterSettings { OmitXmlDeclaration = true, Indent = true, Encoding = new UTF8Encoding(false) }))
        {
            w.WriteStartElement("msgs");
            w.WriteAttributeString("dt", DateTime.UtcNow.ToString(DateFormat, CultureInfo.InvariantCulture));
            w.WriteAttributeString("v", ClientVersion);
            if (mine.Count > 0)
                w.WriteAttributeString("m", FormatDate(mine[mine.Count - 1].When));

            if (poll.HasValue)
            {
                foreach (Chat c in mine)
                {
                    if (c.When <= poll.Value)
                        continue;
                    w.WriteStartElement("m");
                    Attr(w, "h", c.To);
                    Attr(w, "f", c.From);
                    Attr(w, "t", c.Text);
                    Attr(w, "i", c.Id);
                    Attr(w, "w", FormatDate(c.When));
                    Attr(w, "n", c.Name);
                    w.WriteEndElement();
                }
            }

            foreach (string address in requested)
            {
                Profile p;
                if (address == null || !profiles.TryGetValue(address, out p))
                    continue;
                w.WriteStartElement("p");
                Attr(w, "h", p.Address);
                Attr(w, "n", p.Name);
                Attr(w, "a", p.Age);
                Attr(w, "g", p.Gender);
                Attr(w, "t", p.Tags);
                if (p.Photo != null)
                    Attr(w, "ph", PhotoLink(p));
                w.WriteEndElement();
            }

            List<string> answered = new List<string>();
            foreach (Sighting mineSeen in reported)
            {
                if (answered.Contains(mineSeen.Address))
                    continue;
                answered.Add(mineSeen.Address);
                Sighting other = null;
                foreach (Sighting s in sightings)
                {
                    if (s.Address == mineSeen.Address && s.Reporter != sender && s.Location != mineSeen.Location
                        && (other == null || s.When >= other.When))
                        other = s;
                }
                if (other == null)
                    continue;
                w.WriteStartElement("s");
                Attr(w, "h", other.Address);
                Attr(w, "w", FormatDate(other.When));
                Attr(w, "l", other.Location);
                Attr(w, "o", other.Operator);
                Attr(w, "c", other.Cell);
                Attr(w, "d", other.Cod);
                Attr(w, "n", other.Name);
                w.WriteEndElement();
            }
            w.WriteEndElement();
        }
        return output.ToArray();
    }
    #endregion

    #region photo
    /// <summary>
    /// The photo's address, which names its content so that a new photo gets a new address.
    /// </summary>
    private static string PhotoLink(Profile p)
    {
        byte[] hash = System.Security.Cryptography.SHA1.Create().ComputeHash(p.Photo);
        return PhotoUrl + p.Address + "?v=" + BitConverter.ToString(hash, 0, 4).Replace("-", "");
    }

    private Response Photo(string address)
    {
        Profile p;
        if (!profiles.TryGetValue(address, out p) || p.Photo == null)
            return new Response(404, "text/plain", Encoding.ASCII.GetBytes("no photo"));
        byte[] b = p.Photo;
        string type = "application/octet-stream";
        if (b.Length >= 8 && b[0] == 0x89 && b[1] == 'P' && b[2] == 'N' && b[3] == 'G' && b[4] == 0x0D && b[5] == 0x0A && b[6] == 0x1A && b[7] == 0x0A)
            type = "image/png";
        else if (b.Length >= 3 && b[0] == 0xFF && b[1] == 0xD8 && b[2] == 0xFF)
            type = "image/jpeg";
        return new Response(200, type, b);
    }
    #endregion

    #region league table
    /// <summary>
    /// Every device that has sent anything, plus the asking one, ranked by how many sightings it
    /// reported.
    /// </summary>
    private byte[] Table(string hoo)
    {
        List<string> all = new List<string>(devices);
        if (hoo != null && !all.Contains(hoo))
            all.Add(hoo);
        Dictionary<string, int> totals = new Dictionary<string, int>();
        foreach (string address in all)
            totals[address] = sightings.FindAll(s => s.Reporter == address).Count;
        all.Sort((a, b) => totals[a] != totals[b] ? totals[b].CompareTo(totals[a]) : string.CompareOrdinal(a, b));

        MemoryStream output = new MemoryStream();
        using (XmlWriter w = XmlWriter.Create(output, new XmlWriterSettings { OmitXmlDeclaration = true, Indent = true, Encoding = new UTF8Encoding(false) }))
        {
            w.WriteStartElement("table");
            for (int i = 0; i < all.Count; i++)
            {
                string address = all[i];
                Profile p;
                profiles.TryGetValue(address, out p);
                w.WriteStartElement("pos");
                w.WriteAttributeString("i", (i + 1).ToString(CultureInfo.InvariantCulture));
                w.WriteAttributeString("n", NameOf(address, p));
                w.WriteAttributeString("e", address);
                w.WriteAttributeString("p", p != null && p.Photo != null ? PhotoLink(p) : "");
                w.WriteAttributeString("v", totals[address].ToString(CultureInfo.InvariantCulture));
                w.WriteEndElement();
            }
            w.WriteEndElement();
        }
        return output.ToArray();
    }

    /// <summary>
    /// The profile's name, else the name in the latest named sighting of the device, else the
    /// address.
    /// </summary>
    private string NameOf(string address, Profile p)
    {
        if (p != null && !string.IsNullOrEmpty(p.Name))
            return p.Name;
        Sighting latest = null;
        foreach (Sighting s in sightings)
        {
            if (s.Address == address && !string.IsNullOrEmpty(s.Name) && (latest == null || s.When >= latest.When))
                latest = s;
        }
        return latest != null ? latest.Name : address;
    }
    #endregion

    #region helpers
    private static DateTime ParseDate(string s)
    {
        return DateTime.ParseExact(s, DateFormat, CultureInfo.InvariantCulture);
    }

    private static string FormatDate(DateTime d)
    {
        return d.ToString(DateFormat, CultureInfo.InvariantCulture);
    }

    private static void Attr(XmlWriter w, string name, string value)
    {
        if (value != null)
            w.WriteAttributeString(name, value);
    }

    private static string QueryValue(string query, string name)
    {
        foreach (string pair in query.Split('&'))
        {
            int eq = pair.IndexOf('=');
            if (eq > 0 && pair.Substring(0, eq) == name)
                return Uri.UnescapeDataString(pair.Substring(eq + 1).Replace('+', ' '));
        }
        return null;
    }
    #endregion
}
