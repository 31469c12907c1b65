 using System;
using System.Runtime.InteropServices;

namespace InTheHand.Net.Sockets
{
	/// <content>
	/// Contains a class for storing arbitrary binary data.
	/// </content>
	[StructLayout(LayoutKind.Sequential)]
	internal struct BLOB
	{
		/// <summary>
		/// Sequential layout keeps cbSize before pBlobData, the order native code reads.
		/// </summary>
		public int cbSize;
		public IntPtr pBlobData;

		/// <summary>
		/// Initializes a new instance of the BLOB structure with the specified buffer length
		/// and pointer to data.
		/// </summary>
		/// <param name="cbSize"> The length of the buffer. </param>
		/// <param name="pBlobData"> A pointer to a data buffer. </param>
		internal BLOB(int cbSize, IntPtr pBlobData)
		{
			// Only the pointer is stored; the caller must keep the buffer alive while this is in
			// use.
			this.cbSize = cbSize;
			this.pBlobData = pBlobData;
		}
	}
}
