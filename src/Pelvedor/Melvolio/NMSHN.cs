/*
 * Notification message payload holding the sender window, sender ID, SHNN code and return fields.
 */
namespace Pelvedor.Melvolio
{
    using System;

    internal struct NMSHN
    {
        public IntPtr hwndFrom;
        public int idFrom;
        public SHNN code;
        public int lParam;
        public int dwReturn;
        public int union1;
        public int union2;
    }
}
