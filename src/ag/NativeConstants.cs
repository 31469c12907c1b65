/*
 * Holds native values; PointerSize is IntPtr.Size, 4 or 8 bytes. Calls to InitOnce only set a
 * flag, and only in DEBUG builds.
 */
using System;
using System.Diagnostics;

namespace ag
{
    internal static class NativeConstants
    {
        static bool m_DoneStaticInit;

		[Conditional("DEBUG")]
		static public void InitOnce()
		{
			if (m_DoneStaticInit) {
				return;
			}
			m_DoneStaticInit = true;
		}
        
        public static readonly int Zero = 0;
        public static readonly int PointerSize = IntPtr.Size;
	}
}
