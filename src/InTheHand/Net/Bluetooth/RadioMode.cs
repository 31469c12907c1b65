/*
 * Radio power and visibility modes. The enum is not marked Flags, so each value stands alone.
 */
namespace InTheHand.Net.Bluetooth
{
    public enum RadioMode
    {
        Connectable = 1,
        Discoverable = 2,
        PowerOff = 0
    }
}
