/*
 * Notification display options. Each value is a distinct bit, so they can be OR-ed into
 * SHNOTIFICATIONDATA.grfFlags.
 */
namespace Pelvedor.Melvolio
{
    internal enum SHNF
    {
        CRITICAL = 2,
        DISPLAYON = 0x10,
        FORCEMESSAGE = 8,
        SHNF_ALERTONUPDATE = 0x200,
        SILENT = 0x20,
        SPINNERS = 0x100,
        STRAIGHTTOTRAY = 1,
        TITLETIME = 0x80
    }
}
