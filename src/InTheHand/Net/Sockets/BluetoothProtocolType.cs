using System.Net.Sockets;

namespace InTheHand.Net.Sockets
{
    /// <summary>
    /// This class defines all the Bluetooth <see cref="ProtocolType"/>
    /// values currently used.
    /// </summary>
    public class BluetoothProtocolType
    {
        /// <summary>
        /// Sdp and RFComm reuse the numeric values of Icmp and Ggp.
        /// </summary>
        public const ProtocolType Sdp = ProtocolType.Icmp;
        public const ProtocolType RFComm = ProtocolType.Ggp;
        public const ProtocolType L2Cap = (ProtocolType)256;

        private BluetoothProtocolType() { }
    }
}
