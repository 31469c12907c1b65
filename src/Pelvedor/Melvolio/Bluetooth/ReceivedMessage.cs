namespace Pelvedor.Melvolio.Bluetooth
{
    /// <summary>
    /// A message received over Bluetooth, as carried by BluetoothMessageEventArgs.
    /// </summary>
    public class ReceivedMessage
    {
    }
}
