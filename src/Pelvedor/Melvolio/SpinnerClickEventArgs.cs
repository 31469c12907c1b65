using System;

namespace Pelvedor.Melvolio
{
    /// <summary>
    /// A click on a notification's spinner arrows.
    /// </summary>
    public class SpinnerClickEventArgs : EventArgs
    {
    }
}
