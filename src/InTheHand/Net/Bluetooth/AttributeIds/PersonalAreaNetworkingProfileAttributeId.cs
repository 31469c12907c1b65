/*
 * Personal Area Networking SDP attribute IDs filling the consecutive range 0x30a to 0x30e. The
 * members are not listed in numeric order, so their order here means nothing.
 */
namespace InTheHand.Net.Bluetooth.AttributeIds
{
    public static class PersonalAreaNetworkingProfileAttributeId
    {
        public const ServiceAttributeId IPv4Subnet = ((ServiceAttributeId) 0x30d);
        public const ServiceAttributeId IPv6Subnet = ((ServiceAttributeId) 0x30e);
        public const ServiceAttributeId MaxNetAccessRate = ((ServiceAttributeId) 0x30c);
        public const ServiceAttributeId NetAccessType = ((ServiceAttributeId) 0x30b);
        public const ServiceAttributeId SecurityDescription = ((ServiceAttributeId) 0x30a);
    }
}
