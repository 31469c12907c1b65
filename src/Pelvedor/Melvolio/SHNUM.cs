/*
 * Notification field selectors. Each value is a distinct bit, so several can be OR-ed together.
 */
namespace Pelvedor.Melvolio
{
    internal enum SHNUM
    {
        DURATION = 2,
        FLAGS = 0x200,
        HTML = 8,
        ICON = 4,
        PRIORITY = 1,
        SOFTKEYCMDS = 0x100,
        SOFTKEYS = 0x20,
        TITLE = 0x10,
        TODAYEXEC = 0x80,
        TODAYKEY = 0x40
    }
}
