using System;

namespace Bluetooth.Native
{
    /// <summary>
    /// A native structure held as raw bytes in Datum. Subclasses free what they pinned in
    /// Dispose(bool).
    /// </summary>
    internal class NativeBuffer : IDisposable
    {
        private byte[] datum;

        protected byte[] Datum
        {
            get { return datum; }
            set { datum = value; }
        }

        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }

        protected virtual void Dispose(bool disposing)
        {
            datum = null;
        }
    }
}
