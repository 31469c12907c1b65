// Stand-in for the 32feet.NET (InTheHand.Net.Personal.dll) types the app uses but src/ does not
// contain (only the members the app calls). There is one radio, whose address comes from
// MELVOLIO_BT_ADDRESS (12 hex digits, default "0022FD000001"); no remote device is ever in range.
using System;
using System.Globalization;

namespace InTheHand.Net
{
    /// <summary>
    /// A 48-bit Bluetooth device address.
    /// </summary>
    public class BluetoothAddress
    {
        private long value;

        /// <summary>
        /// Reads the first six bytes of address, least significant first as Windows CE stores
        /// them.
        /// </summary>
        public BluetoothAddress(byte[] address)
        {
            for (int i = 5; i >= 0; i--)
            {
                this.value = (this.value << 8) | address[i];
            }
        }

        /// <summary>
        /// Six bytes, least significant first.
        /// </summary>
        public byte[] ToByteArray()
        {
            byte[] bytes = new byte[6];
            for (int i = 0; i < 6; i++)
            {
                bytes[i] = (byte)(this.value >> (8 * i));
            }
            return bytes;
        }

        public long ToInt64()
        {
            return this.value;
        }

        /// <summary>
        /// Twelve upper-case hex digits, most significant first, with no separators, e.g.
        /// "0022FD000001".
        /// </summary>
        public override string ToString()
        {
            return this.value.ToString("X12");
        }

        public override bool Equals(object obj)
        {
            BluetoothAddress other = obj as BluetoothAddress;
            return other != null && other.value == this.value;
        }

        public override int GetHashCode()
        {
            return this.value.GetHashCode();
        }
    }
}

namespace InTheHand.Net.Bluetooth
{
    /// <summary>
    /// The local Bluetooth radio.
    /// </summary>
    public class BluetoothRadio
    {
        private const string DefaultAddress = "0022FD000001";

        private static BluetoothRadio primaryRadio = new BluetoothRadio();

        /// <summary>
        /// Raised after any radio's Mode changes; SystemState watches it.
        /// </summary>
        internal static event EventHandler ModeChanged;

        private BluetoothAddress localAddress;
        private RadioMode mode = RadioMode.Discoverable;

        /// <summary>
        /// Reads MELVOLIO_BT_ADDRESS once, when the radio is created.
        /// </summary>
        private BluetoothRadio()
        {
            string text = Environment.GetEnvironmentVariable("MELVOLIO_BT_ADDRESS");
            if (String.IsNullOrEmpty(text))
            {
                text = DefaultAddress;
            }
            long number = Int64.Parse(text, NumberStyles.HexNumber, CultureInfo.InvariantCulture);
            byte[] bytes = new byte[6];
            for (int i = 0; i < 6; i++)
            {
                bytes[i] = (byte)(number >> (8 * i));
            }
            this.localAddress = new BluetoothAddress(bytes);
        }

        /// <summary>
        /// Always true: the one radio is always present.
        /// </summary>
        public static bool IsSupported
        {
            get { return true; }
        }

        public static BluetoothRadio PrimaryRadio
        {
            get { return primaryRadio; }
        }

        public BluetoothAddress LocalAddress
        {
            get { return this.localAddress; }
        }

        /// <summary>
        /// Starts Discoverable. Setting a different mode raises ModeChanged.
        /// </summary>
        public RadioMode Mode
        {
            get { return this.mode; }
            set
            {
                if (value != this.mode)
                {
                    this.mode = value;
                    if (ModeChanged != null)
                    {
                        ModeChanged(this, EventArgs.Empty);
                    }
                }
            }
        }
    }

    /// <summary>
    /// Service Discovery Protocol attribute ids; the app declares its own as constants.
    /// </summary>
    public enum ServiceAttributeId : ushort
    {
    }

    /// <summary>
    /// The value of a service record attribute.
    /// </summary>
    public class ServiceElement
    {
    }

    /// <summary>
    /// Major and minor device class, as found in bits 2 to 12 of a class of device.
    /// </summary>
    public enum DeviceClass
    {
        Miscellaneous = 0
    }

    /// <summary>
    /// Service class flags, as found in bits 13 up of a class of device.
    /// </summary>
    [Flags]
    public enum ServiceClass
    {
        None = 0
    }
}

namespace InTheHand.Net.Sockets
{
    using InTheHand.Net.Bluetooth;

    /// <summary>
    /// What is known about a remote device. No device is ever in range, so the name is the
    /// address and the class of device is 0.
    /// </summary>
    public class BluetoothDeviceInfo
    {
        private BluetoothAddress address;

        public BluetoothDeviceInfo(BluetoothAddress address)
        {
            this.address = address;
        }

        /// <summary>
        /// The address string, as when a device's name has not been read.
        /// </summary>
        public string DeviceName
        {
            get { return this.address.ToString(); }
        }

        public ClassOfDevice ClassOfDevice
        {
            get { return new ClassOfDevice(0); }
        }
    }
}
