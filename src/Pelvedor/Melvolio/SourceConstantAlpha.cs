/*
 * Constant alpha extremes: 0xff is fully opaque and 0 is fully transparent.
 */
namespace Pelvedor.Melvolio
{
    public enum SourceConstantAlpha : byte
    {
        Opaque = 0xff,
        Transparent = 0
    }
}
