using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Security.Cryptography;
using System.Text;

namespace Pelvedor.Melvolio
{
    /// <summary>
    /// Photos fetched from the server, kept in memory and in a cache folder under the app data
    /// folder, keyed by the address they came from.
    /// </summary>
    public static class BitmapCache
    {
        private const int MaxAgeDays = 30;
        private static readonly Dictionary<string, Bitmap> bitmaps = new Dictionary<string, Bitmap>();

        private static string CacheFolder
        {
            get
            {
                string folder = Path.Combine(Settings.AppDataFolder, "cache");
                Directory.CreateDirectory(folder);
                return folder;
            }
        }

        private static string FileName(string key)
        {
            byte[] hash = SHA1.Create().ComputeHash(Encoding.UTF8.GetBytes(key));
            return Path.Combine(CacheFolder, BitConverter.ToString(hash).Replace("-", "") + ".img");
        }

        /// <summary>
        /// The cached bitmap for the key, or null when neither memory nor disk holds it.
        /// </summary>
        public static Bitmap Get(string key)
        {
            lock (bitmaps)
            {
                Bitmap bmp;
                if (bitmaps.TryGetValue(key, out bmp))
                {
                    return bmp;
                }
                string file = FileName(key);
                if (!File.Exists(file))
                {
                    return null;
                }
                try
                {
                    File.SetLastWriteTime(file, DateTime.Now);
                    bmp = new Bitmap(new MemoryStream(File.ReadAllBytes(file)));
                    bitmaps[key] = bmp;
                    return bmp;
                }
                catch (Exception ex)
                {
                    Trace.Write("Bad cached image {0}: {1}", file, ex.Message);
                    return null;
                }
            }
        }

        /// <summary>
        /// Stores the image bytes under the key and returns them as a bitmap. Bytes that are not
        /// an image throw and are not stored.
        /// </summary>
        public static Bitmap Put(string key, byte[] data)
        {
            Bitmap bmp = new Bitmap(new MemoryStream(data));
            lock (bitmaps)
            {
                bitmaps[key] = bmp;
                File.WriteAllBytes(FileName(key), data);
            }
            return bmp;
        }

        /// <summary>
        /// With transientOnly, drops the bitmaps held in memory, which Get reloads from disk when
        /// needed. Otherwise deletes cache files unused for 30 days.
        /// </summary>
        public static void Clearout(bool transientOnly)
        {
            lock (bitmaps)
            {
                if (transientOnly)
                {
                    bitmaps.Clear();
                    return;
                }
                foreach (string file in Directory.GetFiles(CacheFolder, "*.img"))
                {
                    if ((DateTime.Now - File.GetLastWriteTime(file)).TotalDays > MaxAgeDays)
                    {
                        File.Delete(file);
                    }
                }
            }
        }
    }
}
