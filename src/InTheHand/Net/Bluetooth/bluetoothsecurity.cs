using System;
using System.Collections;
using Microsoft.Win32;
using System.Text;
using InTheHand.Net;
using InTheHand.Net.Bluetooth;
using InTheHand.Net.Sockets;
using BluetoothNative = Bluetooth.Native.BluetoothNative;

namespace InTheHand.Net.Bluetooth 
{
	/// <summary> Provide static functions for Bluetooth security and authentication.</summary>
	public sealed class BluetoothSecurity 
	{
        /// <summary>
        /// Static-only class; the private constructor prevents instances.
        /// </summary>
        private BluetoothSecurity()
        {}
		private static Hashtable devices = new Hashtable();

		/// <summary>Create a PIN-code agreement between a Bluetooth radio and a remote device.</summary>
		/// <param name="device">The unique address of the remote device.  This value must be in the format of XX:XX:XX:XX:XX:XX, where XX is a 2 digit hex number.</param>
		/// <param name="pin">The PIN to use in the agreement with the remote device.</param>
		/// <remarks>Since this works on a list of PIN and MAC address pairings, any time a Bluetooth connection is required to the device this PIN will be used to authenticate.</remarks>
		public static bool SetPin(BluetoothAddress device, string pin)
		{
			// Length is checked in characters. Encoding.ASCII writes one byte per character
			// (non-ASCII becomes '?'), so pinbytes.Length equals pinlength.
			if ( pin.Length < 1 | pin.Length > 16 )
			{
				throw new ArgumentException( "Pin must be between 1 and 16 characters long." );
			}
			byte[] pinbytes = Encoding.ASCII.GetBytes( pin );

			int pinlength = pin.Length;
			int ret = BluetoothNative.BthSetPIN( device.ToByteArray(), pinlength, pinbytes) ; 
			if( ret != 0 ) 
			{
				int lasterr = System.Runtime.InteropServices.Marshal.GetLastWin32Error();
				return false;
			}
			return true;
		}

    /// <summary>
    /// Revoke an existing PIN-code agreement with a remote device.
    /// </summary>
    /// <param name="device">The unique address of the remote device.  This value must be in the format XX:XX:XX:XX:XX:XX, where XX is a 2 digit hex number.</param>
    /// <remarks>The PIN will be removed from the Bluetooth stack and
    /// the device will not be considered 'trusted'.  It
    /// is possible to re-add the PIN by using <see cref="SetPin" /></remarks>
    public static bool RevokePin( BluetoothAddress device ) 
    {
      int ret = BluetoothNative.BthRevokePIN( device.ToByteArray() ) ; 
      if( ret != 0 ) 
      {
        int lasterr = System.Runtime.InteropServices.Marshal.GetLastWin32Error();
        return false;
      }
      return true;
    }

		/// <summary> Send a request to either setup or require authentication with a remote device.</summary>
		/// <param name="device">The unique address of the remote device.  This value must be in the format of XX:XX:XX:XX:XX:XX, where XX is a 2 digit hex number.</param>
		/// <param name="pin">The PIN to use in the agreement with the remote device.</param>
		public static bool PairRequest( BluetoothAddress device, string pin ) 
		{
			bool authenticated = false;
			if( device==null ) 
			{
				throw new ArgumentNullException( "device" );
			}
			if( device.ToInt64() ==0L ) 
			{
				throw new ArgumentNullException( "device", "A non-blank address must be specified." );
			}
			if( pin == null ) 
			{
				throw new ArgumentNullException( "pin" );
			}
			// Created before pairing so that the name and class can be written to the registry
			// afterwards.
			BluetoothDeviceInfo device4ClassInfo = new BluetoothDeviceInfo( device );
			// OS major version 5 or later has a single pairing call. Older systems store the PIN,
			// open an ACL link, authenticate over it and then close it.
			if ( Environment.OSVersion.Version.Major >= 5 ) 
			{
				byte[] pinbytes = Encoding.ASCII.GetBytes( pin );

				int pinlength = pin.Length;
				int ret = BluetoothNative.BthPairRequest( device.ToByteArray(), pinlength, pinbytes) ; 
				if( ret == 0 ) 
				{
					authenticated = true;
				}
			}
			else 
			{
				authenticated = SetPin( device, pin );
				if( authenticated ) 
				{
					// handle stays 0 unless the connection was created, so finally closes only a
					// link that was opened. The close result is not checked.
					int ret;
					ushort handle = 0;
					try 
					{
						ret = BluetoothNative.BthCreateACLConnection( device.ToByteArray(), out handle);
						if( ret != 0 ) 
						{
							authenticated = false;
						}
						else 
						{
							ret = BluetoothNative.BthAuthenticate( device.ToByteArray() );
							if( ret != 0 ) 
							{
								authenticated = false;
							}
						}
					}
					finally
					{
						if( handle!=0 ) 
						{
							ret = BluetoothNative.BthCloseConnection( handle );
						}
					}
				}
			}
			
			// Only after success is the device recorded under its address, with its name, trusted
			// = 1 and the hash of its class.
			if( authenticated ) 
			{
				//  Update the registry.
				RegistryKey key = Registry.LocalMachine.CreateSubKey( @"\SOFTWARE\Microsoft\Bluetooth\\Device" );
				RegistryKey dkey = key.CreateSubKey( device.ToString() );
				dkey.SetValue( "name", device4ClassInfo.DeviceName );
				dkey.SetValue( "trusted", 1 );
				dkey.SetValue( "class", device4ClassInfo.ClassOfDevice.GetHashCode() );
				dkey.Close();
				key.Close();
			}
			return authenticated;
		}

		/// <summary> Remove the indicated Bluetooth device. If the device registry key cannot be opened this method returns false, otherwise true.</summary>
		/// <param name="device">The unique address of the remote device.  This value must be in the format of XX:XX:XX:XX:XX:XX, where XX is a 2 digit hex number.</param>
		public static bool RemoveDevice( BluetoothAddress device ) 
		{
			// Ignore the return code, don't care if the pin was already removed.
			RevokePin( device );
			// Opened writable so the device subtree can be deleted. False means the parent key or
			// the device's key is missing.
			RegistryKey deviceKey = Registry.LocalMachine.OpenSubKey(@"\SOFTWARE\Microsoft\Bluetooth\Device", true);
			if( deviceKey != null ) 
			{
				try
				{
					deviceKey.DeleteSubKeyTree( device.ToString() );
					return true;
				}
				catch( ArgumentException )
				{
					// No key for this device.
					return false;
				}
				finally
				{
					deviceKey.Close();
				}
			}
			else 
			{
				return false;
			}
		}

		/// <summary> This is here for debug purposes only, not to be used for serious applications!</summary>
		public static bool SetLinkKey( BluetoothAddress device, Guid linkkey ) 
		{
			int ret = BluetoothNative.BthSetLinkKey( device.ToByteArray(), ref linkkey ) ; 
			if( ret != 0 ) 
			{
				return false;
			}
			return true;
		}

        /// <summary> Indicates that there is device waiting for pin code authorization, and returns the device address.</summary>
        public static BluetoothAddress GetPinRequest()
        {
            // A Bluetooth address is six bytes. A nonzero result means no request is pending,
            // which is reported as null.
            byte[] addr = new byte[6];
            int ret = BluetoothNative.BthGetPINRequest(addr);
            if (ret == 0)
            {
                return new BluetoothAddress(addr);
            }
            else
            {
                return null;
            }
        }

        /// <summary> Refuse a PIN request.</summary>
        /// <param name="device">The device address of the device waiting for authorization.</param>
        /// <returns>True is successful, false if not.</returns>
        public static bool RefusePinRequest(BluetoothAddress device)
        {
            int ret = BluetoothNative.BthRefusePINRequest(device.ToByteArray());
            if (ret == 0)
            {
                return true;
            }
            else
            {
                return false;
            }
        }
	}
}
