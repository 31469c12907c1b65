/*
 * Appends time-stamped, formatted lines to trace.txt in Settings.AppDataFolder, and through
 * WriteCrash to crash.txt with the full date. Clear and Write lock on the traceFile constant, so
 * they exclude each other, and Write calling Clear inside the lock re-enters it. File and format
 * errors are swallowed.
 */
using System;
using System.IO;
using System.Windows.Forms;

namespace Pelvedor.Melvolio
{
    public static class Trace
    {
        
        #region members

        private const string traceFile = "trace.txt";

        private static int counter = 0;
        
        #endregion


        #region Trace
        
        public static void Clear()
        {
            lock (traceFile)
            {
                try
                {
                    File.Delete(Path.Combine(Settings.AppDataFolder, Trace.traceFile));
                }
                catch
                {
                }
            }
        }

        public static void Write(string format, params Object[] args)
        {
            lock (traceFile)
            {
                // The call that finds counter above 5000, the 5002nd since the last reset, deletes
                // the file first, which limits its size; that call's own line starts the new file.
                if (counter++ > 5000)
                {
                    Clear();
                    counter = 0;
                }

                StreamWriter sw = null;

                try
                {
                    sw = File.AppendText(Path.Combine(Settings.AppDataFolder, Trace.traceFile));
                    sw.WriteLine("{0}:{1}", DateTime.Now.ToString("HH:mm:ss"), string.Format(format, args));
                }
                catch (Exception exc)
                {
                }
                finally
                {
                    if (sw != null) sw.Close();
                }
            }
        }

        #endregion


        #region Crash
        
        /// <summary>
        /// Unlike Write, this takes no lock and has no size limit, so crash.txt only grows.
        /// </summary>
        public static void WriteCrash(string format, params Object[] args)
        {
            StreamWriter sw = null;

            try
            {
                sw = File.AppendText(Path.Combine(Settings.AppDataFolder, "crash.txt"));
                sw.WriteLine("{0}:{1}", DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss"), string.Format(format, args));
            }
            catch (Exception exc)
            {
            }
            finally
            {
                if (sw != null) sw.Close();
            }
        }


        #endregion

    }


}
