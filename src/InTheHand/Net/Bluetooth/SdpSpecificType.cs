/*
 * Short-backed SDP type tag: either None or the 128-bit UUID marker.
 */
namespace InTheHand.Net.Bluetooth
{
    internal enum SdpSpecificType : short
    {
        None = 0,
        Uuid128 = 0x430
    }
}
