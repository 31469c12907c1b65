/*
 * Headset SDP attribute ID. The decimal 770 equals 0x302.
 */
namespace InTheHand.Net.Bluetooth.AttributeIds
{
    public static class HeadsetProfileAttributeId
    {
        public const ServiceAttributeId RemoteAudioVolumeControl = ((ServiceAttributeId) 770);
    }
}
