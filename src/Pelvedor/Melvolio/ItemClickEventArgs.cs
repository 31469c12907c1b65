using System;

namespace Pelvedor.Melvolio
{
    /// <summary>
    /// The list item that was clicked.
    /// </summary>
    public class ItemClickEventArgs : EventArgs
    {
        private readonly CustomListItem item;

        public ItemClickEventArgs(CustomListItem item)
        {
            this.item = item;
        }

        public CustomListItem Item
        {
            get { return item; }
        }
    }
}
