/*
 * Notification priority values stored in SHNOTIFICATIONDATA.npPriority.
 */
namespace Pelvedor.Melvolio
{
    internal enum SHNP
    {
        ICONIC = 0,
        INFORM = 0x1b1
    }
}
