/*
 * Blend operation byte. AC_SRC_OVER (0) is the only member.
 */
namespace Pelvedor.Melvolio
{
    public enum BlendOperation : byte
    {
        AC_SRC_OVER = 0
    }
}
