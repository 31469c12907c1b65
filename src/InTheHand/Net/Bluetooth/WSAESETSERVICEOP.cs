/*
 * Operations for registering, deregistering or deleting a service registration.
 */
namespace InTheHand.Net.Bluetooth
{
    internal enum WSAESETSERVICEOP
    {
        RNRSERVICE_DELETE = 2,
        RNRSERVICE_DEREGISTER = 1,
        RNRSERVICE_REGISTER = 0
    }
}
