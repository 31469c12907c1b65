/*
 * Service discovery server attribute IDs. The values 0x200 and 0x201 also appear in other profile
 * classes.
 */
namespace InTheHand.Net.Bluetooth.AttributeIds
{
    public static class ServiceDiscoveryServerAttributeId
    {
        public const ServiceAttributeId ServiceDatabaseState = ((ServiceAttributeId) 0x201);
        public const ServiceAttributeId VersionNumberList = ((ServiceAttributeId) 0x200);
    }
}
