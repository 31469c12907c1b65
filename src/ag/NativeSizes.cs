/*
 * Holds multiples of IntPtr.Size, so TwoPointerSize is 16 in a 64-bit process; calls to InitOnce
 * survive only in DEBUG builds.
 */
using System;
using System.Diagnostics;

namespace ag
{
    internal static class NativeSizes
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
        
        public static readonly int TwoPointerSize = 2 * IntPtr.Size;
        public static readonly int ThreePointerSize = 3 * IntPtr.Size;
	}
}
