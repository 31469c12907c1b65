/*
 * Health Device SDP attribute IDs covering 0x200, 0x301 and 0x302 (770). Other profile classes
 * reuse these same values, so an ID only makes sense together with its service class.
 */
namespace InTheHand.Net.Bluetooth.AttributeIds
{
    public static class HealthDeviceAttributeId
    {
        public const ServiceAttributeId DataExchangeSpecification = ((ServiceAttributeId) 0x301);
        public const ServiceAttributeId SupportFeaturesList = ((ServiceAttributeId) 0x200);
        public const ServiceAttributeId SupportsClockSync = ((ServiceAttributeId) 770);
    }
}
