/*
 * Soft key command pair: a command value and its flags.
 */
namespace Pelvedor.Melvolio
{
    internal struct SOFTKEYCMD
    {
        public uint wpCmd;
        public uint grfFlags;
    }
}
