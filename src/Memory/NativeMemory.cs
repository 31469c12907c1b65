/*
 * Reads and writes pointer-sized values and ASCII strings in unmanaged memory or byte arrays,
 * taking a 4 or 8 byte width from the running process's IntPtr.Size. The pointer helpers come in
 * pairs: the Marshal ones act on raw addresses and the BitConverter ones on managed buffers, so a
 * value written by one reads back with its partner at the same offset.
 */
using System;
using System.Collections.Generic;
using System.Text;
using System.Runtime.InteropServices;

namespace Memory
{
    internal sealed class NativeMemory
    {
        private NativeMemory() { }

        public static string ReadAsciiString(IntPtr source, int length)
        {
            // A zero pointer yields null instead of throwing; otherwise exactly length bytes are
            // copied, so zero bytes inside that span stay in the string.
            if (source == IntPtr.Zero) return null;
            byte[] bytes = new byte[length];
            Marshal.Copy(source, bytes, 0, length);
            return Encoding.ASCII.GetString(bytes, 0, length);
        }


        public static IntPtr ReadIntPtr(IntPtr source, int offset)
        {
            IntPtr ptr;
            // A 64-bit process reads eight bytes at the byte offset, any other reads four.
            if (IntPtr.Size == 8)
            {
                long res = Marshal.ReadInt64(source, offset);
                ptr = new IntPtr(res);
            }
            else
            {
                int res = Marshal.ReadInt32(source, offset);
                ptr = new IntPtr(res);
            };

            return ptr;
        }

        public static IntPtr ReadIntPtrFromBytes(byte[] buffer, int offset)
        {
            IntPtr ptr;
            if (IntPtr.Size == 8)
            {
                long res = BitConverter.ToInt64(buffer, offset);
                ptr = new IntPtr(res);
            }
            else
            {
                int res = BitConverter.ToInt32(buffer, offset);
                ptr = new IntPtr(res);
            };

            return ptr;
        }

        public static void WriteIntPtr(IntPtr target, int offset, IntPtr value)
        {
            if (IntPtr.Size == 8)
            {
                Marshal.WriteInt64(target, offset, value.ToInt64());
            }
            else
            {
                Marshal.WriteInt32(target, offset, value.ToInt32());
            };
        }

        public static void WriteIntPtrToBytes(byte[] buffer, int offset, IntPtr value)
        {
            byte[] bytes;
            // BitConverter uses the machine's byte order, and CopyTo throws unless the buffer has
            // the value's full width left after offset.
            if (IntPtr.Size == 8)
            {
                long val = value.ToInt64();
                bytes = BitConverter.GetBytes(val);
            }
            else
            {
                Int32 val = value.ToInt32();
                bytes = BitConverter.GetBytes(val);
            };

            bytes.CopyTo(buffer, offset);
        }
    }
}
