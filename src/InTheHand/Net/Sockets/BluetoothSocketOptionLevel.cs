/*
 * Holds socket option level constants for Bluetooth RFCOMM, L2CAP and SDP, typed as
 * SocketOptionLevel for standard Socket option calls.
 */
using System.Net.Sockets;
using InTheHand.Net.Sockets;

namespace InTheHand.Net.Sockets
{
    public class BluetoothSocketOptionLevel
    {

        #region Fields (3)

        public const SocketOptionLevel RFComm = (SocketOptionLevel)3;

        public const SocketOptionLevel L2Cap = (SocketOptionLevel)0x100;

        public const SocketOptionLevel Sdp = (SocketOptionLevel)0x101;

        #endregion Fields

        #region Constructors (1)

        /// <summary>
        /// Private constructor blocks instances; callers only use the constants.
        /// </summary>
        private BluetoothSocketOptionLevel() { }

        #endregion Constructors
    }
}
