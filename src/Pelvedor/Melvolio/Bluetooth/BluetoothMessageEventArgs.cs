/*
 * Wraps a ReceivedMessage as event data for handlers of an EventArgs-based event.
 */
using System;

namespace Pelvedor.Melvolio.Bluetooth {
    public class BluetoothMessageEventArgs : EventArgs {
        ReceivedMessage _message;

        public BluetoothMessageEventArgs(ReceivedMessage message) {
            this.Message = message;
        }

        public ReceivedMessage Message {
            get { return _message; }
            // The public setter lets any holder of this object replace the message after
            // construction.
            set { _message = value; }
        }
    }
}
