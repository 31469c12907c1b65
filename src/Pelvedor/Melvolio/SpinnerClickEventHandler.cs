/*
 * Delegate for spinner click events, taking the sender and a SpinnerClickEventArgs.
 */
namespace Pelvedor.Melvolio
{
    using System.Runtime.CompilerServices;

    public delegate void SpinnerClickEventHandler(object sender, SpinnerClickEventArgs e);
}
