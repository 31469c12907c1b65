/*
 * Stand-in for the Windows CE Bluetooth utility library bthutil.dll (only the entry points the
 * app imports). The radio mode is kept in memory and starts discoverable.
 */

#define BTH_DISCOVERABLE 2

static int radio_mode = BTH_DISCOVERABLE;

/* 0 power off, 1 connectable, 2 discoverable. Returns 0 (ERROR_SUCCESS). */
int BthSetMode(int mode)
{
    radio_mode = mode;
    return 0;
}

int BthGetMode(int *mode)
{
    *mode = radio_mode;
    return 0;
}
