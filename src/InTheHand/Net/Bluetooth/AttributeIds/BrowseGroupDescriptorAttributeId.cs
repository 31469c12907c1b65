/*
 * Holds the SDP attribute ID for a browse group descriptor's group ID.
 */
namespace InTheHand.Net.Bluetooth.AttributeIds
{
    public static class BrowseGroupDescriptorAttributeId
    {
        public const ServiceAttributeId GroupId = ((ServiceAttributeId) 0x200);
    }
}
