/*
 * Sequential interop layout of the Winsock query set used for native service lookups. Native code
 * reads the fields by position, so they must stay in this order.
 */
namespace InTheHand.Net.Sockets
{
    using System;
    using System.Runtime.InteropServices;

    /// <summary>
    /// The 60 bytes match fifteen 4-byte fields, which assumes pointers are 4 bytes wide.
    /// </summary>
    [StructLayout(LayoutKind.Sequential, Size = 60)]
    internal struct WSAQUERYSET
    {
        public int dwSize;
        private IntPtr lpszServiceInstanceName;
        public IntPtr lpServiceClassId;
        private IntPtr lpVersion;
        private IntPtr lpszComment;
        public int dwNameSpace;
        private IntPtr lpNSProviderId;
        private IntPtr lpszContext;
        private int dwNumberOfProtocols;
        private IntPtr lpafpProtocols;
        private IntPtr lpszQueryString;
        public int dwNumberOfCsAddrs;
        public IntPtr lpcsaBuffer;
        private int dwOutputFlags;
        public IntPtr lpBlob;
    }
}
