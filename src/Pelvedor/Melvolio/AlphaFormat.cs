/*
 * Alpha format byte for blending. AC_SRC_ALPHA marks per-pixel source alpha.
 */
namespace Pelvedor.Melvolio
{
    public enum AlphaFormat : byte
    {
        AC_SRC_ALPHA = 1
    }
}
