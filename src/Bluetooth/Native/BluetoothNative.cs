/*
 * Declares P/Invoke entry points into btdrt.dll for PIN handling, pairing, authentication, link
 * keys and ACL links. Each byte[] argument is passed as a pointer to its first element.
 * SetLastError lets a caller read the failure code with Marshal.GetLastWin32Error right after a
 * call.
 */
using System;
using System.Runtime.InteropServices;

namespace Bluetooth.Native
{
    /// <summary>
    /// The Bluetooth stack's pairing and link calls (btdrt.dll). Each returns 0 on success.
    /// </summary>
    internal static class BluetoothNative
    {
        [DllImport("btdrt.dll", SetLastError = true)]
        public static extern int BthSetPIN(byte[] pba, int cPinLength, byte[] ppin);

        [DllImport("btdrt.dll", SetLastError = true)]
        public static extern int BthRevokePIN(byte[] pba);

        [DllImport("btdrt.dll", SetLastError = true)]
        public static extern int BthPairRequest(byte[] pba, int cPinLength, byte[] ppin);

        /// <summary>
        /// The link handle comes back through phandle; it is the value BthCloseConnection takes to
        /// drop that link.
        /// </summary>
        [DllImport("btdrt.dll", SetLastError = true)]
        public static extern int BthCreateACLConnection(byte[] pbt, out ushort phandle);

        [DllImport("btdrt.dll", SetLastError = true)]
        public static extern int BthAuthenticate(byte[] pbt);

        [DllImport("btdrt.dll", SetLastError = true)]
        public static extern int BthCloseConnection(ushort handle);

        /// <summary>
        /// The Guid is passed by ref, so its 16 bytes reach the native side as a pointer.
        /// </summary>
        [DllImport("btdrt.dll", SetLastError = true)]
        public static extern int BthSetLinkKey(byte[] pba, ref Guid key);

        [DllImport("btdrt.dll", SetLastError = true)]
        public static extern int BthGetPINRequest(byte[] pba);

        [DllImport("btdrt.dll", SetLastError = true)]
        public static extern int BthRefusePINRequest(byte[] pba);
    }
}
