/*
 * Wraps the phone's radio interface library so callers can read the serving cell's identifiers and
 * the current operator's numeric name as plain objects. Initialize opens the one radio handle that
 * every later query uses, so it must run first. Each query goes through Call, which lets one
 * request run at a time, starts the native command and blocks until OnResult stores the answer in
 * shared static fields and signals an event. OnResult runs on the radio's callback. The native
 * structure in the answer is copied into a managed struct, which becomes a CELLINFO or an
 * OPERATORNAMES.
 */
using System;
using System.Runtime.InteropServices;
using System.Threading;

namespace Pelvedor.Melvolio
{
    /// <summary>
    /// Reads the serving cell and the current operator from the phone's Radio Interface Layer
    /// (ril.dll). Its calls answer through a result callback, so each call waits for its answer.
    /// </summary>
    public static class RIL
    {
        public enum RIL_OPFORMAT
        {
            LONG = 1,
            SHORT = 2,
            NUM = 3
        }

        /// <summary>
        /// One cell's identifiers; a field the radio did not report reads "ERROR".
        /// </summary>
        public class CELLINFO
        {
            private string mobileCountryCode;
            private string mobileNetworkCode;
            private string locationAreaCode;
            private string cellID;

            /// <summary>
            /// Each identifier is kept only when its bit is set in dwParams. For example, dwParams
            /// 0x5 sets the country code and location area code bits, so those two hold their
            /// numbers as decimal text, and the network code and cell id read "ERROR".
            /// </summary>
            internal CELLINFO(RILCELLTOWERINFO info)
            {
                mobileCountryCode = Field(info, RIL_PARAM_CTI_MOBILECOUNTRYCODE, info.dwMobileCountryCode);
                mobileNetworkCode = Field(info, RIL_PARAM_CTI_MOBILENETWORKCODE, info.dwMobileNetworkCode);
                locationAreaCode = Field(info, RIL_PARAM_CTI_LOCATIONAREACODE, info.dwLocationAreaCode);
                cellID = Field(info, RIL_PARAM_CTI_CELLID, info.dwCellID);
            }

            private static string Field(RILCELLTOWERINFO info, uint param, uint value)
            {
                return (info.dwParams & param) != 0 ? value.ToString() : "ERROR";
            }

            public string MobileCountryCode
            {
                get { return mobileCountryCode; }
            }

            public string MobileNetworkCode
            {
                get { return mobileNetworkCode; }
                set { mobileNetworkCode = value; }
            }

            public string LocationAreaCode
            {
                get { return locationAreaCode; }
            }

            public string CellID
            {
                get { return cellID; }
            }
        }

        public class OPERATORNAMES
        {
            private readonly string numName;

            internal OPERATORNAMES(string numName)
            {
                this.numName = numName;
            }

            public string NumName
            {
                get { return numName; }
            }
        }

        #region native
        /// <summary>
        /// Call passes a result on only when its code equals RIL_RESULT_OK. The CTI constants are
        /// bits of RILCELLTOWERINFO.dwParams and the ON constant is a bit of
        /// RILOPERATORNAMES.dwParams; each bit marks a field the radio filled in.
        /// </summary>
        private const uint RIL_RESULT_OK = 1;
        private const uint RIL_PARAM_CTI_MOBILECOUNTRYCODE = 0x1;
        private const uint RIL_PARAM_CTI_MOBILENETWORKCODE = 0x2;
        private const uint RIL_PARAM_CTI_LOCATIONAREACODE = 0x4;
        private const uint RIL_PARAM_CTI_CELLID = 0x8;
        private const uint RIL_PARAM_ON_NUMNAME = 0x4;
        /// <summary>
        /// WaitOne reads this as milliseconds, so Call gives up with null after five seconds.
        /// </summary>
        private const int ResultTimeout = 5000;

        /// <summary>
        /// Field order and sizes must match the native structure, because OnResult copies it
        /// straight from the radio's buffer with Marshal.PtrToStructure.
        /// </summary>
        [StructLayout(LayoutKind.Sequential)]
        internal struct RILCELLTOWERINFO
        {
            public uint cbSize;
            public uint dwParams;
            public uint dwMobileCountryCode;
            public uint dwMobileNetworkCode;
            public uint dwLocationAreaCode;
            public uint dwCellID;
        }

        /// <summary>
        /// Each string is a fixed inline character array of SizeConst ANSI characters, so the
        /// managed layout lines up with the native one.
        /// </summary>
        [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Ansi)]
        internal struct RILOPERATORNAMES
        {
            public uint cbSize;
            public uint dwParams;
            [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 33)]
            public string szLongName;
            [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 17)]
            public string szShortName;
            [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 17)]
            public string szNumName;
            [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 3)]
            public string szCountryCode;
        }

        private delegate void RILRESULTCALLBACK(uint dwCode, int hrCmdID, IntPtr lpData, uint cbData, uint dwParam);
        private delegate void RILNOTIFYCALLBACK(uint dwCode, IntPtr lpData, uint cbData, uint dwParam);

        [DllImport("ril.dll")]
        private static extern int RIL_Initialize(uint dwIndex, RILRESULTCALLBACK pfnResult, RILNOTIFYCALLBACK pfnNotify, uint dwNotificationClasses, uint dwParam, out IntPtr lphRil);

        [DllImport("ril.dll")]
        private static extern int RIL_GetCellTowerInfo(IntPtr hRil);

        [DllImport("ril.dll")]
        private static extern int RIL_GetCurrentOperator(IntPtr hRil, uint dwFormat);
        #endregion

        // The callbacks are kept in fields so they live as long as the radio may call them.
        private static readonly RILRESULTCALLBACK resultCallback = OnResult;
        private static readonly RILNOTIFYCALLBACK notifyCallback = OnNotify;
        /// <summary>
        /// resultReady is both the wake-up signal and the lock that guards pendingCmd, resultCode,
        /// resultData and resultType across Call and OnResult. callLock keeps a single request in
        /// flight, because there is only one set of result fields.
        /// </summary>
        private static readonly AutoResetEvent resultReady = new AutoResetEvent(false);
        private static readonly object callLock = new object();
        private static IntPtr hRil;
        private static int pendingCmd;
        private static uint resultCode;
        private static object resultData;
        private static Type resultType;

        /// <summary>
        /// Set only after RIL_Initialize returns 0; a nonzero code is thrown as an
        /// ExternalException that carries it.
        /// </summary>
        public static bool isInitialized;

        public static void Initialize()
        {
            int hr = RIL_Initialize(1, resultCallback, notifyCallback, 0, 0, out hRil);
            if (hr != 0)
            {
                throw new ExternalException("RIL_Initialize failed", hr);
            }
            isInitialized = true;
        }

        /// <summary>
        /// The serving cell, or null when the radio answers with an error or not at all.
        /// </summary>
        public static CELLINFO GetCellTowerInfo()
        {
            object data = Call(typeof(RILCELLTOWERINFO), delegate { return RIL_GetCellTowerInfo(hRil); });
            return data == null ? null : new CELLINFO((RILCELLTOWERINFO)data);
        }

        /// <summary>
        /// The current operator's names, or null when the radio gives no numeric name.
        /// </summary>
        public static OPERATORNAMES GetCurrentOperator(RIL_OPFORMAT format)
        {
            object data = Call(typeof(RILOPERATORNAMES), delegate { return RIL_GetCurrentOperator(hRil, (uint)format); });
            // Only the numeric name is kept, so an answer without the numeric-name bit gives null
            // whatever format was asked for.
            if (data == null || (((RILOPERATORNAMES)data).dwParams & RIL_PARAM_ON_NUMNAME) == 0)
            {
                return null;
            }
            return new OPERATORNAMES(((RILOPERATORNAMES)data).szNumName);
        }

        private delegate int RilCall();

        /// <summary>
        /// Issues one call and waits for its result, which the radio may deliver before the call
        /// returns or later on its own thread.
        /// </summary>
        private static object Call(Type type, RilCall call)
        {
            lock (callLock)
            {
                lock (resultReady)
                {
                    // These fields are reset before the native call because the result can arrive
                    // before call() returns. While pendingCmd is 0, OnResult accepts a result for
                    // any id, and Reset clears a signal left over from an earlier call.
                    resultType = type;
                    resultData = null;
                    resultReady.Reset();
                    pendingCmd = 0;
                }
                int cmd = call();
                // A negative return is a failed HRESULT, so no result is coming and there is
                // nothing to wait for.
                if (cmd < 0)
                {
                    return null;
                }
                lock (resultReady)
                {
                    // From here on, OnResult ignores results whose id differs from cmd. If the
                    // result came during call(), the event is already set and WaitOne returns at
                    // once.
                    pendingCmd = cmd;
                }
                if (!resultReady.WaitOne(ResultTimeout, false))
                {
                    return null;
                }
                return resultCode == RIL_RESULT_OK ? resultData : null;
            }
        }

        private static void OnResult(uint dwCode, int hrCmdID, IntPtr lpData, uint cbData, uint dwParam)
        {
            lock (resultReady)
            {
                // A nonzero pendingCmd that differs from hrCmdID marks a result for another
                // command, which must neither change the fields nor wake Call.
                if (pendingCmd != 0 && hrCmdID != pendingCmd)
                {
                    return;
                }
                resultCode = dwCode;
                // The struct is copied out inside the callback, using the type that Call stored.
                resultData = (dwCode == RIL_RESULT_OK && lpData != IntPtr.Zero) ? Marshal.PtrToStructure(lpData, resultType) : null;
                resultReady.Set();
            }
        }

        private static void OnNotify(uint dwCode, IntPtr lpData, uint cbData, uint dwParam)
        {
        }
    }
}
