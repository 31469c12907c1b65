/*
 * Four-byte blend settings. The fields are plain bytes, so enum values must be cast when filling
 * them.
 */
namespace Pelvedor.Melvolio
{
    public struct BlendFunction
    {
        public byte BlendOp;
        public byte BlendFlags;
        public byte SourceConstantAlpha;
        public byte AlphaFormat;
    }
}
