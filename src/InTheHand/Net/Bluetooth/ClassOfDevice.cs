using System;

namespace InTheHand.Net.Bluetooth
{
    public class ClassOfDevice
    {
        /// <summary>
        /// Bits 2-12 hold the device class and bits 13 up the service flags; 0x5A020C gives Device
        /// 0x20C, MajorDevice 0x200, Service 0x2D0.
        /// </summary>
        uint _code;

        internal ClassOfDevice(uint code)
        {
            _code = code;
        }

        /// <summary>
        /// Combined major and minor device class values.
        /// </summary>
        public DeviceClass Device { get { return (DeviceClass)(_code & 0x1FFC); } }
        /// <summary>
        /// Major device class.
        /// </summary>
        public DeviceClass MajorDevice { get { return (DeviceClass)(_code & 0x1F00); } }
        /// <summary>
        /// Bitwise-OR of service flags.
        /// </summary>
        public ServiceClass Service { get { return (ServiceClass)(_code >> 13); } }
        /// <summary>
        /// Gets the Value.
        /// </summary>
        public uint Value { get { return _code; } }
        /// <summary>
        /// Gets the Value, cast as an <see cref="System.Int32"/>.
        /// </summary>
        public int ValueAsInt32 { get { return (int)_code; } }

        public override int GetHashCode()
        {
            // Convert.ToInt32 throws OverflowException for codes above Int32.MaxValue, unlike the
            // unchecked cast in ValueAsInt32.
            return Convert.ToInt32(_code);
        }

        public override string ToString()
        {
            // Hex with no prefix or padding, so 0x20C gives "20C".
            return _code.ToString("X");
        }
    }
}
