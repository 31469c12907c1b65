/*
 * OBEX SDP attribute IDs for the supported data stores and formats lists. Other profiles also use
 * the value 0x301.
 */
namespace InTheHand.Net.Bluetooth.AttributeIds
{
    public static class ObexAttributeId
    {
        public const ServiceAttributeId SupportedDataStoresList = ((ServiceAttributeId) 0x301);
        public const ServiceAttributeId SupportedFormatsList = ((ServiceAttributeId) 0x303);
    }
}
