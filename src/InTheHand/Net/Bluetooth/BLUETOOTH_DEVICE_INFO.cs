using System;
using InTheHand.Net.Bluetooth;

namespace InTheHand.Net.Bluetooth
{
    /// <summary>
    /// Contains information about a Bluetooth device, including its name, address, and if the device is connected or remembered.
    /// </summary>
    internal struct BLUETOOTH_DEVICE_INFO
    {
        internal Int32 dwSize;
        /// <summary>
        /// The physical address of this Bluetooth device.
        /// </summary>
        internal Int64 Address;
        /// <summary>
        /// An unsigned 32-bit value that specifies the Class of Device (CoD) field of this Bluetooth radio. 
        /// This is a collection of flags returned by the radio that identify its type. 
        /// The type of information returned by the radio is defined by the Bluetooth SIG and includes device types (computer, phone, LAN/network access point), 
        /// device state (limited discovery), as well as what types of services its supports (telephony, networking, service discovery). 
        /// Refer to the "Bluetooth Assigned Numbers" document from the Bluetooth Special Interest Group (SIG) Web site for more details.
        /// </summary>
        internal UInt32 ulClassofDevice;
        /// <summary>
        /// Specifies whether this device is connected to the host.
        /// </summary>
        internal Boolean fConnected;
        /// <summary>
        /// Specifies whether this device is remembered (whether the authentication and connection routines should make this device remembered).
        /// </summary>
        internal Boolean fRemembered;
        /// <summary>
        /// Specifies whether this device is authenticated.
        /// </summary>
        internal Boolean fAuthenticated;
        /// <summary>
        /// A null-terminated string that contains the name of this Bluetooth device or radio.
        /// </summary>
        internal String szName;

        /// <summary>
        /// Initializes a new instance of the BLUETOOTH_DEVICE_INFO structure using an Int64
        /// </summary>
        public BLUETOOTH_DEVICE_INFO(Int64 address)
        {
            // Both constructors write 560 as the size; keep the two values the same.
            this.dwSize = 560;
            Address = address;
            // A struct constructor must assign every field, so class, flags and name are cleared
            // here.
            ulClassofDevice = 0;
            fConnected = false;
            fRemembered = false;
            fAuthenticated = false;
            // The name starts as an empty string, never null.
            szName = "";
        }

        /// <summary>
        /// Initializes a new instance of the BLUETOOTH_DEVICE_INFO structure using a BluetoothAddress
        /// </summary>
        public BLUETOOTH_DEVICE_INFO(BluetoothAddress address)
        {
            // A null address is rejected before any field is assigned.
            if (address == null) throw new ArgumentNullException("address");

            this.dwSize = 560;
            // Stored in the same Int64 form the other constructor takes, so both give identical
            // records for one address.
            Address = address.ToInt64();
            ulClassofDevice = 0;
            fConnected = false;
            fRemembered = false;
            fAuthenticated = false;
            szName = "";
        }
    }
}
