/*
 * Internal bit flags for service lookups. Each value is a separate bit, so one query can OR
 * several together.
 */
namespace InTheHand.Net.Bluetooth
{
    using InTheHand.Net.Sockets;
    using System;

    [Flags]
    internal enum LookupFlags : uint
    {
        Containers = 2,
        FlushCache = 0x1000,
        ResService = 0x8000,
        ReturnAddr = 0x100,
        ReturnBlob = 0x200,
        ReturnName = 0x10
    }
}
