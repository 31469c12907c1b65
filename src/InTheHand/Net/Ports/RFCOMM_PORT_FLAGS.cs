/*
 * Bit flags for RFCOMM port options such as authentication and encryption.
 */
namespace InTheHand.Net.Ports
{
    using System;

    [Flags]
    internal enum RFCOMM_PORT_FLAGS
    {
        AUTHENTICATE = 4,
        ENCRYPT = 8,
        KEEP_DCD = 2,
        REMOTE_DCB = 1
    }
}
