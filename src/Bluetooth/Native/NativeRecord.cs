/*
 * Builds the byte image of a service record for native registration and keeps alive the two values
 * that image points at. The constructor sizes the inherited Datum buffer and pins a boxed SDP
 * version and a boxed zero handle. It writes their addresses and the record length into the header
 * and copies the record after it. Handle reads and writes through the stored pointer, CodService
 * edits header bytes in place, and Dispose unpins both values before the base class disposes.
 */
using System;
using System.Collections.Generic; 
using System.Text;
using System.Runtime.InteropServices;
using System.Diagnostics;
using Memory;

namespace Bluetooth.Native
{
    #region NativeRecord

    /// <summary>
    /// Holds a service record in the native layout used to register a Bluetooth service:
    /// a pointer to the SDP version, a pointer to the record handle, the class of device
    /// service bits, reserved space, the record length and the record bytes.
    /// </summary>
    internal class NativeRecord : NativeBuffer
    {
        private const int SdpVersion = 1;

        /// <summary>
        /// Pinned so the address written into Datum stays valid; both pins stay allocated until
        /// Dispose releases them.
        /// </summary>
        private GCHandle pinnedVersion;
        private GCHandle pinnedHandle;

        private static bool debugInitialized;

        /// <summary>
        /// Offsets grow with pointer size. With 4-byte pointers: version pointer 0, handle pointer
        /// 4, class-of-device bits 8, length 32, record 36. With 8-byte pointers the last three are
        /// 16, 40 and 44. The 20 bytes between the class-of-device bits and the length are left
        /// zero.
        /// </summary>
        private static readonly int VersionPointerOffset = 0;
        private static readonly int HandlePointerOffset = IntPtr.Size;
        private static readonly int CodServiceOffset = 2 * IntPtr.Size;
        private static readonly int RecordLengthOffset = 2 * IntPtr.Size + 24;
        private static readonly int RecordOffset = 2 * IntPtr.Size + 28;

        public NativeRecord(byte[] record)
        {
            // Header plus record, so a 10-byte record with 4-byte pointers gives a 46-byte buffer;
            // a null record throws here, before anything is pinned.
            Datum = new byte[RecordOffset + record.Length];
            // Alloc boxes each constant, so every handle pins its own heap copy.
            pinnedVersion = GCHandle.Alloc(SdpVersion, GCHandleType.Pinned);
            pinnedHandle = GCHandle.Alloc(0, GCHandleType.Pinned);
            IntPtr versionPointer = pinnedVersion.AddrOfPinnedObject();
            IntPtr handlePointer = pinnedHandle.AddrOfPinnedObject();
            NativeMemory.WriteIntPtrToBytes(Datum, VersionPointerOffset, versionPointer);
            NativeMemory.WriteIntPtrToBytes(Datum, HandlePointerOffset, handlePointer);
            BitConverter.GetBytes(record.Length).CopyTo(Datum, RecordLengthOffset);
            Buffer.BlockCopy(record, 0, Datum, RecordOffset, record.Length);
        }

        /// <summary>
        /// Both accessors go through the pointer stored in the header, so a set writes into the
        /// pinned object and the Datum bytes keep the same address.
        /// </summary>
        public IntPtr Handle
        {
            get
            {
                IntPtr handlePointer = NativeMemory.ReadIntPtrFromBytes(Datum, HandlePointerOffset);
                return NativeMemory.ReadIntPtr(handlePointer, 0);
            }
            set
            {
                IntPtr handlePointer = NativeMemory.ReadIntPtrFromBytes(Datum, HandlePointerOffset);
                NativeMemory.WriteIntPtr(handlePointer, 0, value);
            }
        }

        /// <summary>
        /// Read and written in place in the header, in the byte order BitConverter uses on this
        /// machine.
        /// </summary>
        public uint CodService
        {
            get
            {
                return BitConverter.ToUInt32(Datum, CodServiceOffset);
            }
            set
            {
                BitConverter.GetBytes(value).CopyTo(Datum, CodServiceOffset);
            }
        }

        /// <summary>
        /// Freeing sits in a try so the base Dispose still runs if a Free throws; the IsAllocated
        /// checks make a second Dispose skip the frees.
        /// </summary>
        protected override void Dispose(bool disposing)
        {
            try
            {
                if (pinnedVersion.IsAllocated)
                {
                    pinnedVersion.Free();
                }
                if (pinnedHandle.IsAllocated)
                {
                    pinnedHandle.Free();
                }
            }
            finally
            {
                base.Dispose(disposing);
            }
        }

        /// <summary>
        /// Calls to this method are dropped from builds without the DEBUG symbol; in debug builds
        /// only the first call changes the flag.
        /// </summary>
        [Conditional("DEBUG")]
        public static void EnsureDebugInitialized()
        {
            if (debugInitialized)
            {
                return;
            }
            debugInitialized = true;
        }
    }

    #endregion
}
