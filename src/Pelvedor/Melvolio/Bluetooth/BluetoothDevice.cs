/*
 * Holds a Bluetooth device's name, address, description and class-of-device integer. It decodes
 * the major and minor class fields from that integer, and it treats two devices as equal when
 * their addresses match.
 */
namespace Pelvedor.Melvolio.Bluetooth
{
    public class BluetoothDevice
    {
        private string _Name;
        private string _Address;
        private readonly int _Cod;
        private string _Description;

        public BluetoothDevice(string name, string address, string description, int cod)
        {
            _Name = name;
            _Description = description;
            _Address = address;
            _Cod = cod;

        }
        /// <summary>
        /// A null or empty name is ignored, so the previous name stays.
        /// </summary>
        public string Name { get { return _Name; } set { if (!string.IsNullOrEmpty(value)) _Name = value; } }
        public string Description { get { return _Description; } set { _Description = value; } }
        public string Address { get { return _Address; } set { _Address = value; } }
        public int Cod { get { return _Cod; } }
        /// <summary>
        /// Bits 8 to 12 give the major class and bits 2 to 7 the minor class. For cod 0x020C, Major
        /// is 2 (Phone) and Minor is 3.
        /// </summary>
        public MajorClass Major { get { return (MajorClass)((_Cod & 0x1F00) >> 8); } }
        public int Minor { get { return (_Cod & 0xFC) >> 2; } }

        #region equals & hash
        public override bool Equals(object obj)
        {
            return obj is BluetoothDevice && (obj as BluetoothDevice).Address == _Address;
        }
        public override int GetHashCode()
        {
            return _Address.GetHashCode();
        }
        #endregion
        #region enums
        public enum MajorClass
        {
            Misc = 0, Computer, Phone, Lan_Access_Point, Audio, Peripheral, Unclassified = 31, Any = 31
        }
        #endregion
    }
}
