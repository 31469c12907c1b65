/*
 * Stand-in for the Windows CE kernel/GWES library coredll.dll (only the entry points the app
 * imports). Memory comes from the C heap, the tray icon is a line on stdout, there are no
 * buffered mouse points and no focused native window. SystemParametersInfo answers the platform
 * type from MELVOLIO_PLATFORM (default "PocketPC").
 */
#include <stdio.h>
#include <stdlib.h>
#include <string.h>

#define NIM_ADD 0
#define NIM_MODIFY 1
#define NIM_DELETE 2

#define SPI_GETPLATFORMTYPE 257

/* LMEM_ZEROINIT (0x40) needs no handling: the memory is always zeroed. */
void *LocalAlloc(unsigned flags, unsigned bytes)
{
    (void)flags;
    return calloc(1, bytes);
}

/* Returns NULL, which is success. */
void *LocalFree(void *mem)
{
    free(mem);
    return NULL;
}

/* Prints what happened to the tray icon. Returns 1 (TRUE), or 0 for an unknown message. */
int Shell_NotifyIcon(int msg, void *nid)
{
    (void)nid;
    switch (msg) {
    case NIM_ADD:
        printf("tray icon: added (message waiting)\n");
        break;
    case NIM_MODIFY:
        printf("tray icon: modified\n");
        break;
    case NIM_DELETE:
        printf("tray icon: removed\n");
        break;
    default:
        return 0;
    }
    fflush(stdout);
    return 1;
}

/* No stylus points are ever buffered. */
int GetMouseMovePoints(void *pts, int n, int *got)
{
    (void)pts;
    (void)n;
    *got = 0;
    return 0;
}

/*
 * Only SPI_GETPLATFORMTYPE is answered: the platform name is copied into buf, which holds param
 * characters including the terminator. Other actions fail with 0.
 */
int SystemParametersInfo(unsigned action, unsigned param, char *buf, unsigned winIni)
{
    const char *platform;

    (void)winIni;
    if (action != SPI_GETPLATFORMTYPE || param == 0)
        return 0;
    platform = getenv("MELVOLIO_PLATFORM");
    if (platform == NULL || platform[0] == '\0')
        platform = "PocketPC";
    strncpy(buf, platform, param - 1);
    buf[param - 1] = '\0';
    return 1;
}

/* No native window ever has the focus. */
void *GetFocus(void)
{
    return NULL;
}
