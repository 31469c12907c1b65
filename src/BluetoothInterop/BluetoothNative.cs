/*
 * Wraps native Bluetooth, Winsock and memory calls so managed code can check the radio, read the
 * local address and scan for nearby devices. The constructor starts Winsock and reads the local
 * address. Device discovery then runs through three static methods that share one lookup handle:
 * StartInquiry opens it, NextDevice is called repeatedly and returns one BluetoothDevice per call
 * until it returns null, and StopInquiry closes it. Raw results are read out of native memory
 * through classes with fixed layouts (QuerySet, CsAddrInfo, SockAddrBth, BlobHeader,
 * BtDeviceInfo). BtDeviceInfo turns the class-of-device bytes into readable text.
 */
using System;
using System.Text;
using System.Runtime.InteropServices;
using System.Windows.Forms;
using System.Drawing;
using System.Drawing.Imaging;


using Pelvedor.Melvolio.Bluetooth;

namespace BluetoothInterop
{
    /// <summary>
    /// Instance members hold only the local address. The lookup handle and counter are static, so
    /// every instance and the static inquiry methods share them.
    /// </summary>
    class BluetoothNative
    {
        #region External Members

        /// <summary>
        /// Returns 0 on success and writes the status into lphwStatus; SupportsBluetooth checks
        /// both values.
        /// </summary>
        [DllImport("Btdrt.dll",
          EntryPoint = "BthGetHardwareStatus",
          SetLastError = true)]
        public static extern int GetHardwareStatus(ref Int32 lphwStatus);

        /// <summary>
        /// lpWSAData must be a writable buffer for the startup result; WsaData supplies a 400-byte
        /// array through its implicit conversion.
        /// </summary>
        [DllImport("ws2.dll", EntryPoint = "WSAStartup")]
        static extern int WSAStartup(UInt16 wVersionRequested, byte[] lpWSAData);
        /// <summary>
        /// On success this writes the lookup handle into hLookup. QuerySet is a class, so it is
        /// marshalled as a pointer to its fixed-layout fields.
        /// </summary>
        [DllImport("ws2.dll", EntryPoint = "WSALookupServiceBegin")]
        static extern int WSALookupServiceBegin(QuerySet pqs, uint dwControlFlags, ref IntPtr hLookup);
        /// <summary>
        /// lpcbBuffer carries the buffer size in bytes. NextDevice keeps lpBuffer pinned while the
        /// result and the pointers inside it are read.
        /// </summary>
        [DllImport("ws2.dll", EntryPoint = "WSALookupServiceNext")]
        static unsafe extern int WSALookupServiceNext(IntPtr hLookup, uint dwControlFlags, ref IntPtr lpcbBuffer, byte* lpBuffer);
        [DllImport("ws2.dll", EntryPoint = "WSALookupServiceEnd")]
        static extern int WSALookupServiceEnd(IntPtr hLookup);
        [DllImport("ws2.dll", EntryPoint = "WSAGetLastError")]
        static extern int WSAGetLastError();
        [DllImport("ws2.dll", EntryPoint = "WSAEnumProtocols")]
        static unsafe extern int WSAEnumProtocols(IntPtr lpiProtocols, byte* lpProtocolBuffer, ref IntPtr lpBufferLength);

        /// <summary>
        /// These values are passed straight to BthSetMode and returned by BthGetMode.
        /// </summary>
        public enum BTH_RADIO_MODE { BTH_POWER_OFF = 0, BTH_CONNECTABLE = 1, BTH_DISCOVERABLE = 2 };

        /// <summary>
        /// Both mode calls return 0 on success; BluetoothMode turns any other value into an
        /// ExternalException.
        /// </summary>
        [DllImport("bthutil.dll", EntryPoint = "BthSetMode")]
        public static extern int SetRadioMode(BTH_RADIO_MODE dwMode);
        [DllImport("bthutil.dll", EntryPoint = "BthGetMode")]
        public static extern int GetRadioMode(out BTH_RADIO_MODE pdwMode);

        /// <summary>
        /// The constructor reads the filled bytes from index 5 down to 0, so byte 0 ends up last in
        /// the address string.
        /// </summary>
        [DllImport("btdrt.dll", EntryPoint = "BthReadLocalAddr", SetLastError = true)]
        public static extern int ReadLocalAddress(byte[] pbAddr);
        /// <summary>
        /// StartInquiry uses this for the inquiry blob and frees that memory with LocalFree before
        /// it returns.
        /// </summary>
        [DllImport("coredll.dll", EntryPoint = "LocalAlloc", SetLastError = true)]
        static extern IntPtr LocalAlloc(uint uFlags, uint uBytes);
        [DllImport("coredll.dll", EntryPoint = "LocalFree", SetLastError = true)]
        static extern IntPtr LocalFree(IntPtr hMem);
        #endregion

        #region class of device

        /// <summary>
        /// These masks apply to the 24-bit value from BtDeviceInfo.CoD. Bits 8 to 12 hold the major
        /// class and bits 2 to 7 the minor class; MajorMinorClassMask covers both.
        /// </summary>
        public const int MajorClassMask = 0x1F00;
        public const int MinorClassMask = 0xFC;
        public const int MajorMinorClassMask = 0x1FFC;

        /// <summary>
        /// These are major class numbers after shifting right by 8. Description names 0 to 6;
        /// anything else, including MajorWearable and MajorToy, becomes "Unknown".
        /// </summary>
        public const int MajorMisc = 0;
        public const int MajorComputer = 1;
        public const int MajorPhone = 2;
        public const int MajorLanAccessPoint = 3;
        public const int MajorAudioVideo = 4;
        public const int MajorPeripheral = 5;
        public const int MajorImaging = 6;
        public const int MajorWearable = 7;
        public const int MajorToy = 8;

        /// <summary>
        /// These are minor numbers within the computer major class, after shifting right by 2.
        /// </summary>
        public const int MinorDesktop = 1;
        public const int MinorServer = 2;
        public const int MinorLaptop = 3;
        public const int MinorPalmPda = 4;
        public const int MinorPalmPc = 5;
        public const int MinorWatchPc = 6;

        /// <summary>
        /// These are minor numbers within the phone major class. They reuse the computer values, so
        /// a minor value only has meaning together with its major class.
        /// </summary>
        public const int MinorCellPhone = 1;
        public const int MinorCordlessPhone = 2;
        public const int MinorSmartphone = 3;
        public const int MinorModem = 4;
        public const int MinorIsdn = 5;

        public const int ServicePositioning = 1;
        public const int ServiceNetwork = 2;
        public const int ServiceRender = 3;
        public const int ServiceCapture = 4;
        public const int ServiceObex = 5;
        public const int ServiceTelephony = 6;
        public const int ServiceAudio = 7;
        public const int ServiceInfo = 8;
        public const int SlotNine = 9;
        public const int SlotTen = 10;
        public const int SlotEleven = 11;
        public const int SlotTwelve = 12;
        public const int SlotThirteen = 13;
        public const int SlotFourteen = 14;
        public const int SlotFifteen = 15;
        public const int ObexFlag = 16;

        #endregion

        #region private unmanged structures

        /// <summary>
        /// Owns the 400-byte buffer that WSAStartup fills. The implicit conversion returns that
        /// same array rather than a copy, so the written data stays visible through this object.
        /// </summary>
        public class WsaData
        {
            const uint DataSize = 400;

            public static implicit operator byte[](WsaData obj)
            {
                return obj.data;
            }

            byte[] data = new byte[DataSize];
        }

        /// <summary>
        /// NextDevice reads this through the remote address pointer of a CsAddrInfo. Pack = 2
        /// places btAddr1 at offset 2, right after the one-byte address family. btAddr1 holds the
        /// low part of the address and btAddr2 the high part.
        /// </summary>
        [StructLayout(LayoutKind.Sequential, Pack = 2, CharSet = CharSet.Auto)]
        public class SockAddrBth
        {
            public byte addressFamily;
            public uint btAddr1;
            public uint btAddr2;
            public uint Data1;
            public ushort Data2;
            public ushort Data3;
            public ulong Data4;
            public uint port;

            /// <summary>
            /// Twelve hex digits: four from btAddr2, then eight from btAddr1, each zero-padded on the
            /// left.
            /// </summary>
            public string Address
            {
                get
                {
                    // For btAddr2 = 0x11 and btAddr1 = 0x5566 this gives "0011" + "00005566" =
                    // "001100005566". PadLeft only widens, so a btAddr2 above 0xFFFF would give
                    // more than twelve digits.
                    return btAddr2.ToString("X").PadLeft(4, '0') + btAddr1.ToString("X").PadLeft(8, '0');
                }
            }

            /// <summary>
            /// Puts a colon between each pair of characters, and an odd-length input ends with a
            /// single character. For example, "ABCDE" becomes "AB:CD:E".
            /// </summary>
            private string AddColon(string address)
            {
                StringBuilder result = new StringBuilder(address.Length * 2);
                for (int i = 0; i < address.Length; i += 2)
                {
                    if (i + 2 <= address.Length) result.Append(address.Substring(i, 2));
                    else result.Append(address.Substring(i, 1));
                    if (i + 2 < address.Length) result.Append(':');
                }
                return result.ToString();
            }
        }

        /// <summary>
        /// Mirrors the native query set with explicit four-byte steps between fields, so the
        /// 60-byte layout and dwSize assume four-byte pointers. StartInquiry sends one, and
        /// NextDevice reads one back from the start of its result buffer.
        /// </summary>
        [StructLayout(LayoutKind.Explicit, Pack = 2)]
        public class QuerySet
        {
            /// <summary>
            /// Same value as the class-level NS_BTH, which is the one StartInquiry uses.
            /// </summary>
            public const uint NS_BTH = 16;
            public const uint LUP_CONTAINERS = 2;
            const uint QuerySetSize = 60;

            /// <summary>
            /// dwSize defaults to the 60-byte structure size, which the native call expects in the
            /// first field.
            /// </summary>
            [FieldOffset(0)]
            public uint dwSize = QuerySetSize;
            [FieldOffset(4)]
            public IntPtr lpszServiceInstanceName = IntPtr.Zero;
            [FieldOffset(8)]
            public IntPtr lpServiceClassId = IntPtr.Zero;
            [FieldOffset(12)]
            public IntPtr lpVersion = IntPtr.Zero;
            [FieldOffset(16)]
            public IntPtr lpszComment = IntPtr.Zero;
            [FieldOffset(20)]
            public uint dwNameSpace;
            [FieldOffset(24)]
            public IntPtr lpNSProviderId = IntPtr.Zero;
            [FieldOffset(28)]
            public IntPtr lpszContext = IntPtr.Zero;
            [FieldOffset(32)]
            public uint dwNumberOfProtocols;
            [FieldOffset(36)]
            public IntPtr lpafpProtocols = IntPtr.Zero;
            [FieldOffset(40)]
            public IntPtr lpszQueryString = IntPtr.Zero;
            [FieldOffset(44)]
            public uint dwNumberOfCsAddrs;
            [FieldOffset(48)]
            public IntPtr lpcsaBuffer = IntPtr.Zero;
            /// <summary>
            /// Points at a BlobHeader. StartInquiry sets it to carry the inquiry request, and
            /// NextDevice follows it to the device details.
            /// </summary>
            [FieldOffset(52)]
            public IntPtr lpBlob = IntPtr.Zero;
            [FieldOffset(56)]
            public uint dwOutputFlags;
        };


        /// <summary>
        /// NextDevice reads only RemoteAddrlpSockaddr, which points to the remote device's
        /// SockAddrBth.
        /// </summary>
        [StructLayout(LayoutKind.Explicit, Pack = 2, Size = 8)]
        public class CsAddrInfo
        {
            [FieldOffset(0)]
            public IntPtr LocalAddrlpSockaddr = IntPtr.Zero;
            [FieldOffset(4)]
            public int LocalAddriSockaddrLength;
            [FieldOffset(8)]
            public IntPtr RemoteAddrlpSockaddr = IntPtr.Zero;
            [FieldOffset(12)]
            public int RemoteAddriSockaddrLength;
            [FieldOffset(16)]
            public int iSocketType;
            [FieldOffset(20)]
            public int iProtocol;
        }

        /// <summary>
        /// StartInquiry writes this to native memory as the blob of the lookup query. It overwrites
        /// length and num_responses with its arguments, while LAP keeps its default.
        /// </summary>
        [StructLayout(LayoutKind.Explicit, Pack = 2)]
        public class InquiryRequest
        {
            [FieldOffset(0)]
            public uint LAP = 0x9E8B33;
            [FieldOffset(4)]
            public byte length = 0x0A;
            [FieldOffset(5)]
            public byte num_responses = 0x14;
        }

        /// <summary>
        /// cbSize is the byte count of the data that pBlobData points at. StartInquiry fills both,
        /// and NextDevice reads them from the result.
        /// </summary>
        [StructLayout(LayoutKind.Sequential)]
        public class BlobHeader
        {
            public uint cbSize;
            public IntPtr pBlobData = IntPtr.Zero;
        }

        /// <summary>
        /// Twelve bytes read from the result blob. Bytes 1 to 6 are the device address, which
        /// Address prints in reverse order, and bytes 9 to 11 are the class of device; the other
        /// bytes are not interpreted here.
        /// </summary>
        [StructLayout(LayoutKind.Sequential)]
        public class BtDeviceInfo
        {
            public byte addressByte1;
            public byte addressByte2;
            public byte addressByte3;
            public byte addressByte4;
            public byte addressByte5;
            public byte addressByte6;
            public byte extraByte7;
            public byte extraByte8;
            public byte classByte9;
            public byte classByte10;
            public byte classByte11;
            public byte extraByte12;

            /// <summary>
            /// Gives two uppercase hex digits, zero-padded; for example, 10 gives "0A".
            /// </summary>
            private string ToHexByte(byte value)
            {
                return value.ToString("X").PadLeft(2, '0');
            }

            /// <summary>
            /// Lists all twelve bytes in memory order, separated by colons, for 35 characters in
            /// total.
            /// </summary>
            public string ToHex()
            {
                return String.Join(":", new string[] {
                    ToHexByte(addressByte1), ToHexByte(addressByte2), ToHexByte(addressByte3),
                    ToHexByte(addressByte4), ToHexByte(addressByte5), ToHexByte(addressByte6),
                    ToHexByte(extraByte7), ToHexByte(extraByte8), ToHexByte(classByte9),
                    ToHexByte(classByte10), ToHexByte(classByte11), ToHexByte(extraByte12) });
            }

            /// <summary>
            /// Reverses the first six bytes, so bytes 01 02 03 04 05 06 print as
            /// "06:05:04:03:02:01".
            /// </summary>
            public string Address
            {
                get
                {
                    return String.Join(":", new string[] {
                        ToHexByte(addressByte6), ToHexByte(addressByte5), ToHexByte(addressByte4),
                        ToHexByte(addressByte3), ToHexByte(addressByte2), ToHexByte(addressByte1) });
                }
            }

            /// <summary>
            /// Shifts bind tighter than |, so classByte9 = 0x0C, classByte10 = 0x02 and classByte11
            /// = 0x5A combine to 0x5A020C.
            /// </summary>
            public int CoD
            {
                get { return classByte11 << 16 | classByte10 << 8 | classByte9; }
            }

            public int Major
            {
                // For CoD 0x5A020C: 0x5A020C & 0x1F00 = 0x0200, and shifting right by 8 gives 2,
                // the phone class. The result is always in the range 0 to 31.
                get { return (CoD & MajorClassMask) >> 8; }
            }

            public int Minor
            {
                // For CoD 0x5A020C: 0x0C & 0xFC = 0x0C, and shifting right by 2 gives 3, a
                // smartphone. The result is always in the range 0 to 63.
                get { return (CoD & MinorClassMask) >> 2; }
            }

            public string Other
            {
                get
                {
                    // Reads only the service bits of classByte11, from highest to lowest. For 0x5A
                    // this gives "Tel OBEX Capture Net". Trim drops the trailing space, and the
                    // result is empty when no bit is set.
                    StringBuilder result = new StringBuilder();
                    if ((classByte11 & 0x80) != 0) result.Append("Info ");
                    if ((classByte11 & 0x40) != 0) result.Append("Tel ");
                    if ((classByte11 & 0x20) != 0) result.Append("Audio ");
                    if ((classByte11 & 0x10) != 0) result.Append("OBEX ");
                    if ((classByte11 & 0x08) != 0) result.Append("Capture ");
                    if ((classByte11 & 0x04) != 0) result.Append("Render ");
                    if ((classByte11 & 0x02) != 0) result.Append("Net ");
                    if ((classByte11 & 0x01) != 0) result.Append("Pos ");
                    return result.ToString().Trim();
                }
            }

            public string Description
            {
                get
                {
                    // A phone with minor 3 gives "Smartphone". Minor values with no name fall back
                    // to the major name, and only computers and phones look at the minor value at
                    // all.
                    switch (Major)
                    {
                        case MajorMisc:
                            return "Misc";
                        case MajorComputer:
                            switch (Minor)
                            {
                                case 0: return "Computer";
                                case MinorDesktop: return "Desktop";
                                case MinorServer: return "Server";
                                case MinorLaptop: return "Laptop";
                                case MinorPalmPda: return "PDA";
                                case MinorPalmPc: return "Palm PC";
                                case MinorWatchPc: return "Watch PC";
                                default: return "Computer";
                            }
                        case MajorPhone:
                            switch (Minor)
                            {
                                case 0: return "Phone";
                                case MinorCellPhone: return "Cell phone";
                                case MinorCordlessPhone: return "Cordless phone";
                                case MinorSmartphone: return "Smartphone";
                                case MinorModem: return "Modem";
                                case MinorIsdn: return "ISDN";
                                default: return "Phone";
                            }
                        case MajorLanAccessPoint:
                            return "LAN A/P";
                        case MajorAudioVideo:
                            return "A/V";
                        case MajorPeripheral:
                            return "Peripheral";
                        case MajorImaging:
                            return "Imaging";
                        default:
                            return "Unknown";
                    }
                }
            }
        }

        #endregion

        #region private fields

        /// <summary>
        /// Set once by the constructor and only read afterwards.
        /// </summary>
        String localAddress;
        static int refCount = 0;
        /// <summary>
        /// The lookup handle shared by the static inquiry methods. StartInquiry fills it through
        /// WSALookupServiceBegin, each NextDevice call passes it on, and StopInquiry closes it; the
        /// constructor sets it to zero.
        /// </summary>
        static IntPtr hWSALookupSvc;

        #endregion

        #region static properties

        public static bool SupportsBluetooth
        {
            get
            {
                Int32 hwStatus = -1;
                int retval = GetHardwareStatus(ref hwStatus);
                // True only when the call succeeds and the reported status is anything other than
                // 1. An error return gives false whatever the status is.
                return retval == 0 && hwStatus != 1;
            }
        }

        public static BTH_RADIO_MODE BluetoothMode
        {
            get
            {
                BTH_RADIO_MODE mode = BTH_RADIO_MODE.BTH_POWER_OFF;
                int operationResult = GetRadioMode(out mode);
                if (operationResult != 0)
                    throw new System.Runtime.InteropServices.ExternalException("Error getting Bluetooth mode");
                return mode;
            }
            set
            {
                if (SetRadioMode(value) != 0)
                    throw new System.Runtime.InteropServices.ExternalException("Error setting Bluetooth mode");
            }
        }
        #endregion

        #region public methods and properties
        /// <summary>
        /// constructor
        /// </summary>
        public BluetoothNative()
        {
            // Resets the static state shared with the inquiry methods, so the handle is zero until
            // StartInquiry opens a lookup.
            refCount = 0;
            hWSALookupSvc = new IntPtr(refCount);

            ushort wVersion;
            WsaData wsaData;
            try
            {
                // make a request for lpWSAData
                wVersion = 0x0202;
                wsaData = new WsaData();
                // Requests Winsock 2.2 (0x0202). This startup has to happen before StartInquiry's
                // lookup calls.
                if (WSAStartup(wVersion, wsaData) != 0)
                {
                    throw new System.Exception("Could not initialize winsock!");
                }
            }
            catch (System.Exception e)
            {
                // Any failure, including the throw above, is rewrapped here. The inner message is
                // appended with no separator, for example "Bluetooth start-up problemCould not
                // initialize winsock!".
                throw new System.Exception("Bluetooth start-up problem" + e.Message);
            }

            // Eight bytes are passed in, but only bytes 0 to 5 form the address.
            byte[] localAddressBytes = new byte[8];
            if (ReadLocalAddress(localAddressBytes) != 0)
            {
                throw new System.Exception("Bluetooth start-up problem: could not read the local address");
            }
            // The bytes {0x66,0x55,0x44,0x33,0x22,0x11} give "112233445566". Each byte is padded
            // to two digits, so the string is always twelve characters.
            localAddress = localAddressBytes[5].ToString("X").PadLeft(2, '0') +
                localAddressBytes[4].ToString("X").PadLeft(2, '0') +
                localAddressBytes[3].ToString("X").PadLeft(2, '0') +
                localAddressBytes[2].ToString("X").PadLeft(2, '0') +
                localAddressBytes[1].ToString("X").PadLeft(2, '0') +
                localAddressBytes[0].ToString("X").PadLeft(2, '0');

         }

        public string LocalAddress { get { return localAddress; } }
        #endregion

        #region private methods
        /// <summary>
        /// Opens a device lookup. It builds an InquiryRequest from the arguments and copies it,
        /// plus a BlobHeader pointing at it, into LocalAlloc memory. It then attaches the header as
        /// the QuerySet blob and stores the returned handle in hWSALookupSvc for NextDevice.
        /// timeOut goes into the request's length field. Both native copies are freed before
        /// returning, whether or not the lookup started.
        /// </summary>
        public static void StartInquiry(byte timeOut, byte numResponses)
        {
            BlobHeader blobHeader = new BlobHeader();
            InquiryRequest queryDevice = new InquiryRequest();
            queryDevice.length = timeOut;
            queryDevice.num_responses = numResponses;

            IntPtr blobHeaderPointer = LocalAlloc(0, (UInt32)Marshal.SizeOf(blobHeader));
            IntPtr queryDevicePointer = LocalAlloc(0, (UInt32)Marshal.SizeOf(queryDevice));

            try
            {
                QuerySet wsaQuerySet = new QuerySet();
                wsaQuerySet.dwNameSpace = NS_BTH;
                // Attach the inquiry request as the blob of the query set
                blobHeader.cbSize = (uint)Marshal.SizeOf(queryDevice);
                blobHeader.pBlobData = queryDevicePointer;
                // fDeleteOld is false because the fresh LocalAlloc memory holds no earlier
                // structure to free.
                Marshal.StructureToPtr(blobHeader, blobHeaderPointer, false);
                Marshal.StructureToPtr(queryDevice, queryDevicePointer, false);
                wsaQuerySet.lpBlob = blobHeaderPointer;
                // Start devices search
                int retval = WSALookupServiceBegin(wsaQuerySet, QuerySet.LUP_CONTAINERS, ref hWSALookupSvc);
                // On failure, the code from WSAGetLastError is formatted into the exception
                // message.
                if (retval != 0)
                {
                    retval = WSAGetLastError();
                    throw new System.Exception(String.Format("Failed to start Bluetooth scan : {0}", retval));
                }
            }
            finally
            {
                // The header copy is freed without checking the result. A non-null return from
                // freeing the request copy becomes a Win32Exception with the last error, and that
                // exception replaces any one already leaving the try block.
                LocalFree(blobHeaderPointer);
                if (LocalFree(queryDevicePointer) != IntPtr.Zero)
                {
                    throw new System.ComponentModel.Win32Exception(Marshal.GetLastWin32Error());
                }
            }
        }

        /// <summary>
        /// Closes the lookup that StartInquiry opened; call it once NextDevice has returned null.
        /// The handle field keeps its old value.
        /// </summary>
        public static void StopInquiry()
        {
            WSALookupServiceEnd(hWSALookupSvc);
            refCount = 0;
        }

        /// <summary>
        /// Fetches one device from the open lookup into a 5000-byte buffer and turns it into a
        /// BluetoothDevice. It returns null when no devices remain, and also on any failure,
        /// because the outer catch turns every exception into null. That includes the one thrown
        /// for other error codes.
        /// </summary>
        public static unsafe BluetoothDevice NextDevice(bool withResolve)
        {
            const uint length = 5000;
            byte[] buffer = new byte[length];
            IntPtr bufferLength = new IntPtr(length);

            try
            {
                string deviceName = "";
                string deviceAddress = "";
                string descr = "";
                int classOfDevice = 0;

                // The buffer must stay pinned for the whole block, because the QuerySet is read
                // back from it and the pointers it holds are followed after the call returns.
                fixed (byte* bufferPointer = buffer)
                {
                    // 0x0200 | 0x0100 gives 0x0300; withResolve adds 0x10, giving 0x0310.
                    uint LUP_FLAGS = LUP_RETURN_BLOB | LUP_RETURN_ADDR;
                    if (withResolve)
                        LUP_FLAGS = LUP_FLAGS | 0x10;

                    int retVal = WSALookupServiceNext(hWSALookupSvc, LUP_FLAGS, ref bufferLength, bufferPointer);

                    if (retVal != 0)
                    {
                        retVal = WSAGetLastError();
                        // WSA_E_NO_MORE and 6 both end the enumeration quietly by returning null.
                        if (retVal == WSA_E_NO_MORE || retVal == 6)
                        {
                            // do nothing
                            return null; ;
                        }
                        else
                        {
                            throw new System.Exception("Failed to call next: " + retVal);
                        }
                    }

                    QuerySet result = (QuerySet)Marshal.PtrToStructure((IntPtr)bufferPointer, typeof(QuerySet));

                    // The service instance name is read as a UTF-16 string.
                    deviceName = Marshal.PtrToStringUni(result.lpszServiceInstanceName);

                    // Without an address entry the device is still returned, but with an empty
                    // address and description and a class of 0.
                    if (result.dwNumberOfCsAddrs > 0)
                    {
                        // Only the first address entry, and within it only the remote address, is
                        // read.
                        CsAddrInfo csaBuffer = (CsAddrInfo)Marshal.PtrToStructure(result.lpcsaBuffer, typeof(CsAddrInfo));
                        SockAddrBth sa = (SockAddrBth)Marshal.PtrToStructure(csaBuffer.RemoteAddrlpSockaddr, typeof(SockAddrBth));
                        deviceAddress = sa.Address;

                        if (result.lpBlob != IntPtr.Zero)
                        {
                            BlobHeader blobHeader = (BlobHeader)Marshal.PtrToStructure(result.lpBlob, typeof(BlobHeader));

                            if (blobHeader.pBlobData != IntPtr.Zero)
                            {
                                BtDeviceInfo deviceInfo = (BtDeviceInfo)Marshal.PtrToStructure(blobHeader.pBlobData, typeof(BtDeviceInfo));
                                // Gives, for example, "Smartphone (Tel OBEX Capture Net)". With no
                                // service bits set it gives "Smartphone ()".
                                descr = deviceInfo.Description + " (" + deviceInfo.Other + ")";
                                classOfDevice = deviceInfo.CoD;
                            }
                        }
                    }
                }
                return new BluetoothDevice(deviceName, deviceAddress, descr, classOfDevice);

            }
            catch (System.Exception)
            {
                return null;
            }
        }

        #endregion

        #region imports

        const uint WSA_E_NO_MORE = 10110;

        /// <summary>
        /// The namespace StartInquiry puts in the query set; same value as QuerySet.NS_BTH.
        /// </summary>
        const uint NS_BTH = 16;

        /// <summary>
        /// NextDevice combines these two flags on every call so each result carries both the remote
        /// address and the device-details blob.
        /// </summary>
        const uint LUP_RETURN_BLOB = 0x0200;
        const uint LUP_RETURN_ADDR = 0x0100;
        #endregion


 }


}
