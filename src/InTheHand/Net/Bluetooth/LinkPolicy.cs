/*
 * Link policy bit flags, combined with OR. Disabled (0) means no bits are set.
 */
namespace InTheHand.Net.Bluetooth
{
    using System;

    [Flags]
    public enum LinkPolicy : short
    {
        Disabled = 0,
        Hold = 2,
        MasterSlave = 1,
        Park = 8,
        Sniff = 4
    }
}
