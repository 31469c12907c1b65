using System;
using System.Runtime.InteropServices;
using System.Net.Sockets;
using System.Net;

namespace InTheHand.Net
{
    /// <summary>
    /// Represents a endpoint for a Bluetooth service with a given <see cref="BluetoothAddress"/>.
    /// </summary>
    /// <include file='SdkDoc.xml' path='Class[@name="BluetoothEndPoint"]/*'/>
    /// <version version="1.1.0.0">Make the properties read/write.</version>
    public class BluetoothEndPoint : EndPoint
    {
        #region Const
        private const int Reserved = 0;

        /// <summary>
        /// Winsock's Bluetooth address family; it is written into byte 0 of serialized addresses
        /// and checked by Create.
        /// </summary>
        private const AddressFamily BluetoothAddressFamily = (AddressFamily)32;

        #region Port Ranges
        /// <summary>
        /// Defines the minimum architecturally valid value for <see cref="P:InTheHand.Net.BluetoothEndPoint.Port"/>, 1.
        /// </summary>
        public const int MinPort = 1;
        /// <summary>
        /// Defines the maximum architecturally valid value for <see cref="P:InTheHand.Net.BluetoothEndPoint.Port"/>, 65535.
        /// </summary>
        public const int MaxPort = 65535;
        #endregion
        #endregion

        #region Fields

        private BluetoothAddress address;
        private Guid service;
        private int port;
        #endregion

        #region Constructors

        private BluetoothEndPoint()
        {
        }

        /// <summary>
        /// Creates an instance of the <see cref="T:InTheHand.Net.BluetoothEndPoint"/> class 
        /// with the specified address for the service.
        /// </summary>
        /// <param name="address">An <see cref="T:InTheHand.Net.BluetoothAddress"/>
        /// that represents the Bluetooth device address.</param>
        /// <param name="service">A <see cref="T:System.Guid"/>
        /// that represents the Bluetooth service class id.</param>
        /// <include file='SdkDoc.xml' path='Constructor[@name="(BluetoothAddress,Guid)"]/*'/>
        public BluetoothEndPoint(BluetoothAddress address, Guid service)
            : this(address, service, Reserved)
        {
        }

        /// <summary>
        /// Creates an instance of the <see cref="T:InTheHand.Net.BluetoothEndPoint"/> class 
        /// with the specified address, service and port number for the service.
        /// </summary>
        /// <param name="address">An <see cref="T:InTheHand.Net.BluetoothAddress"/>
        /// that represents the Bluetooth device address.</param>
        /// <param name="service">A <see cref="T:System.Guid"/>
        /// that represents the Bluetooth service class id.</param>
        /// <param name="port">An <see cref="T:System.Int32"/> value in the range 1
        /// through 65535.</param>
        /// <include file='SdkDoc.xml' path='Constructor[@name="(BluetoothAddress,Guid,Int32)"]/*'/>
        public BluetoothEndPoint(BluetoothAddress address, Guid service, int port)
            : base()
        {
            // Port is stored as given; 0 means the service is found by its class id.
            this.address = address;
            this.service = service;
            this.port = port;
        }

        #endregion
        #region Overrides

        /// <summary>
        /// Serializes endpoint information into a <see cref="T:System.Net.SocketAddress"/> instance.
        /// </summary>
        /// <returns>A <see cref="T:System.Net.SocketAddress"/> instance that contains the endpoint information.</returns>
        public override SocketAddress Serialize()
        {
            // The 40-byte layout has the family at byte 0, the 6-byte device address at 8, the
            // 16-byte service GUID at 16 and the 4-byte port at 32; all other bytes stay zero.
            SocketAddress socketAddress = new SocketAddress(BluetoothAddressFamily, 40);
            socketAddress[0] = (byte)BluetoothAddressFamily;
            // A null address or an empty service leaves its bytes zero.
            if (address != null) {
                byte[] btAddr = address.ToByteArray();
                for (int i = 0; i < 6; i++) {
                    socketAddress[i + 8] = btAddr[i];
                }
            }
            if (service != Guid.Empty) {
                byte[] guidAddr = service.ToByteArray();
                for (int i = 0; i < 16; i++) {
                    socketAddress[i + 16] = guidAddr[i];
                }
            }
            // Port bytes are in machine order via BitConverter and are read back the same way in
            // Create.
            byte[] port = BitConverter.GetBytes(this.port);
            for (int i = 0; i < 4; i++) {
                socketAddress[i + 32] = port[i];
            }
            return socketAddress;
        }

        /// <summary>
        /// Returns a <see cref="T:System.Net.EndPoint"/> instance using the specified socket address.
        /// </summary>
        /// <param name="socketAddress">The socket address that serves as the endpoint for a connection.</param>
        /// <returns>A new <see cref="T:System.Net.EndPoint"/> instance using the specified socket address.</returns>
        public override EndPoint Create(SocketAddress socketAddress)
        {
            if (socketAddress == null) {
                throw new ArgumentNullException("socketAddress");
            }
            // Only buffers tagged with the Bluetooth family are decoded. Zero bytes come back as
            // Guid.Empty and port 0.
            if (socketAddress[0] == (byte)BluetoothAddressFamily) {
                byte[] btAddr = new byte[6];
                for (int i = 0; i < 6; i++) {
                    btAddr[i] = socketAddress[8 + i];
                }
                byte[] svcId = new byte[16];
                for (int i = 0; i < 16; i++) {
                    svcId[i] = socketAddress[16 + i];
                }
                byte[] port = new byte[4];
                for (int i = 0; i < 4; i++) {
                    port[i] = socketAddress[32 + i];
                }
                return new BluetoothEndPoint(
                    new BluetoothAddress(btAddr),
                    new Guid(svcId),
                    BitConverter.ToInt32(port, 0)
                   );
            } else {
                return base.Create(socketAddress);
            }
        }
        /// <summary>
        /// Tests if the given object is equal to this instance.
        /// </summary>
        /// <remarks>
        /// Two instances are equal if their <see cref="P:InTheHand.Net.BluetoothEndPoint.Address"/>
        /// and <see cref="P:InTheHand.Net.BluetoothEndPoint.Service"/> properties are equal.
        /// </remarks>
        /// <version version="1.1.0.0">New method.</version>
        public override bool Equals(object obj)
        {
            BluetoothEndPoint rhs = obj as BluetoothEndPoint;
            if (rhs != null) {
                // Port is ignored, so endpoints that differ only in port are equal. Address must
                // not be null here.
                return this.Address.Equals(rhs.Address)
                    && this.Service.Equals(rhs.Service);
            } else {
                return base.Equals(obj);
            }
        }

        /// <summary>
        /// Get a hash-code for this object.
        /// </summary>
        /// <returns>An integer representing the hash.</returns>
        /// <remarks>
        /// This is computed only from the instance's <see cref="P:InTheHand.Net.BluetoothEndPoint.Address"/>;
        /// it may be equal for two instances that are not <see cref="M:InTheHand.Net.BluetoothEndPoint.Equals(System.Object)">.Equal</see>.
        /// </remarks>
        /// <version version="1.1.0.0">New method.</version>
        public override int GetHashCode()
        {
            // Uses Address alone, so endpoints that are Equal always hash alike.
            return this.Address.GetHashCode();
        }

        /// <summary>
        /// Returns human readable representation.
        /// </summary>
        /// <remarks>
        /// The returned value includes the Bluetooth address, and also the port number if
        /// it is non-zero else the service ClassId.
        /// </remarks>
        /// <version version="1.1.0.0">New implementation. The previous implementation 
        /// incorrectly returned the same as <see cref="P:InTheHand.Net.BluetoothEndPoint.Address"/>.</version>
        public override string ToString()
        {
            // Port 0 is the Reserved value used by the two-argument constructor, so such endpoints
            // show the service id as 32 hex digits without hyphens.
            if (this.port != 0) {
                return this.Address.ToString() + ":" + this.Port.ToString();
            } else {
                return this.Address.ToString() + ":" + this.Service.ToString("N");
            }
        }

        /// <summary>
        /// Gets the Bluetooth address family.
        /// </summary>
        public override AddressFamily AddressFamily
        {
            get
            {
                return BluetoothAddressFamily;
            }
        }
        #endregion
        #region Properties
        /// <summary>
        /// Gets or sets the Bluetooth device address.
        /// </summary>
        /// <remarks>
        /// <version version="1.1.0.0">Removed the SecurityCritical on the setter.</version>
        /// </remarks>
        public BluetoothAddress Address
        {
            get
            {
                return this.address;
            }
            set
            {
                this.address = value;
            }
        }
        /// <summary>
        /// Gets or sets the Bluetooth service class id.
        /// </summary>
        /// <remarks>
        /// <version version="1.1.0.0">Removed the SecurityCritical on the setter.</version>
        /// </remarks>
        public Guid Service
        {
            get
            {
                return this.service;
            }
            set
            {
                this.service = value;
            }
        }
        /// <summary>
        /// Gets or sets the Bluetooth Rfcomm port number.
        /// </summary>
        /// <remarks>
        /// The permitted values are in the range 1 through 65535. Use zero to specify the
        /// service using <see cref="P:InTheHand.Net.BluetoothEndPoint.Service"/>.
        /// </remarks>
        /// <version version="1.1.0.0">Removed the SecurityCritical on the setter.</version>
        /// <include file='SdkDoc.xml' path='Property[@name="Port"]/*'/>
        public int Port
        {
            get
            {
                return this.port;
            }
            set
            {
                this.port = value;
            }
        }

        #endregion
    }
}
