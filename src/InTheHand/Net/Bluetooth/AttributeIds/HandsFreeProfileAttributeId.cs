/*
 * Hands-Free SDP attribute IDs. Other profile classes reuse the value 0x301 with a different
 * meaning.
 */
namespace InTheHand.Net.Bluetooth.AttributeIds
{
    public static class HandsFreeProfileAttributeId
    {
        public const ServiceAttributeId Network = ((ServiceAttributeId) 0x301);
        public const ServiceAttributeId SupportedFeatures = ((ServiceAttributeId) 0x311);
    }
}
