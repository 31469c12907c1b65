// Stand-in for the Windows Mobile 5 SDK host assembly Microsoft.WindowsMobile.Status.dll (only the
// members the app calls). Discoverability follows BluetoothRadio.PrimaryRadio.Mode, the operator
// name comes from MELVOLIO_OPERATOR_NAME (default "Example Mobile") and the battery is always
// Normal, so never charging.
using System;
using InTheHand.Net.Bluetooth;

namespace Microsoft.WindowsMobile.Status
{
    /// <summary>
    /// The system states that can be watched with a SystemState instance.
    /// </summary>
    public enum SystemProperty
    {
        BluetoothStateDiscoverable
    }

    /// <summary>
    /// Battery flags, tested bitwise.
    /// </summary>
    [Flags]
    public enum BatteryState
    {
        Normal = 0,
        NotPresent = 1,
        Charging = 2,
        Low = 4,
        Critical = 8
    }

    public delegate void ChangeEventHandler(object sender, ChangeEventArgs args);

    /// <summary>
    /// Carries the watched property's value after the change.
    /// </summary>
    public class ChangeEventArgs : EventArgs
    {
        private object newValue;

        public ChangeEventArgs(object newValue)
        {
            this.newValue = newValue;
        }

        public object NewValue
        {
            get { return this.newValue; }
        }
    }

    /// <summary>
    /// Reads system states, and watches one of them for changes.
    /// </summary>
    public class SystemState
    {
        private const string DefaultOperatorName = "Example Mobile";

        private SystemProperty property;

        /// <summary>
        /// Raised on the thread that made the change, which need not be the UI thread.
        /// </summary>
        public event ChangeEventHandler Changed;

        /// <summary>
        /// Watches property. For BluetoothStateDiscoverable, every change of the primary radio's
        /// mode raises Changed. The watch lasts as long as the process.
        /// </summary>
        public SystemState(SystemProperty property)
        {
            this.property = property;
            BluetoothRadio.ModeChanged += new EventHandler(this.OnRadioModeChanged);
        }

        private void OnRadioModeChanged(object sender, EventArgs e)
        {
            if (this.property == SystemProperty.BluetoothStateDiscoverable && this.Changed != null)
            {
                this.Changed(this, new ChangeEventArgs(BluetoothStateDiscoverable));
            }
        }

        /// <summary>
        /// True when the primary radio is in Discoverable mode.
        /// </summary>
        public static bool BluetoothStateDiscoverable
        {
            get { return BluetoothRadio.PrimaryRadio.Mode == RadioMode.Discoverable; }
        }

        /// <summary>
        /// MELVOLIO_OPERATOR_NAME, or "Example Mobile" when it is not set.
        /// </summary>
        public static string PhoneOperatorName
        {
            get
            {
                string name = Environment.GetEnvironmentVariable("MELVOLIO_OPERATOR_NAME");
                return name != null ? name : DefaultOperatorName;
            }
        }

        /// <summary>
        /// Always Normal: on battery, not charging.
        /// </summary>
        public static BatteryState PowerBatteryState
        {
            get { return BatteryState.Normal; }
        }
    }
}
