/*
 * Blend flags byte. Zero is the only value defined.
 */
namespace Pelvedor.Melvolio
{
    public enum BlendFlags : byte
    {
        Zero = 0
    }
}
