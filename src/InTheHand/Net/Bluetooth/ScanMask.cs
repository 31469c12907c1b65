/*
 * Byte-sized scan flags. Inquiry and Page can be OR-ed together to give 3.
 */
namespace InTheHand.Net.Bluetooth
{
    using System;

    [Flags]
    internal enum ScanMask : byte
    {
        Inquiry = 1,
        None = 0,
        Page = 2
    }
}
