/*
 * Soft key entry: a title marshalled as LPTStr plus its command.
 */
namespace Pelvedor.Melvolio
{
    using System.Runtime.InteropServices;

    internal struct SOFTKEYNOTIFY
    {
        [MarshalAs(UnmanagedType.LPTStr)]
        public string pszTitle;
        public SOFTKEYCMD skc;
    }
}
