namespace Pelvedor.Melvolio
{
    /// <summary>
    /// Notification codes the shell sends a notification's sink window; int-sized, as NMSHN needs.
    /// </summary>
    internal enum SHNN
    {
        LINKSEL = -1000,
        DISMISS = -1001,
        SHOW = -1002,
        NAVPREV = -1003,
        NAVNEXT = -1004,
        ACTIVATE = -1005,
        ICONCLICKED = -1006,
        HOTKEY = -1007
    }
}
