/*
 * Stand-in for the Windows Mobile shell library aygshell.dll (only the entry points the app
 * imports). There is no input method to switch, and a notification bubble is a line on stdout.
 * The struct layouts match the app's SHNOTIFICATIONDATA and SOFTKEYNOTIFY on x86_64, with the
 * strings as UTF-8 pointers.
 */
#include <stdio.h>

typedef struct {
    char *pszTitle;
    unsigned wpCmd;
    unsigned grfFlags;
} SOFTKEYNOTIFY;

typedef struct {
    int cbStruct;
    int dwID;
    int npPriority;
    int csDuration;
    void *hicon;
    int grfFlags;
    unsigned char clsid[16];
    void *hwndSink;
    char *pszHTML;
    char *pszTitle;
    int lParam;
    SOFTKEYNOTIFY leftSoftKey;
    SOFTKEYNOTIFY rightSoftKey;
    char *pszTodaySK;
    char *pszTodayExec;
} SHNOTIFICATIONDATA;

/* Accepted and ignored. */
int SHSetImeMode(void *hwnd, int mode)
{
    (void)hwnd;
    (void)mode;
    return 0;
}

/* Prints "notification: <title>: <html>". Returns 0 (S_OK). */
int SHNotificationAdd(SHNOTIFICATIONDATA *d)
{
    printf("notification: %s: %s\n", d->pszTitle ? d->pszTitle : "", d->pszHTML ? d->pszHTML : "");
    fflush(stdout);
    return 0;
}

/* The bubble is shown again whatever the mask says: prints "notification updated: <title>: <html>". */
int SHNotificationUpdate(unsigned mask, SHNOTIFICATIONDATA *d)
{
    (void)mask;
    printf("notification updated: %s: %s\n", d->pszTitle ? d->pszTitle : "", d->pszHTML ? d->pszHTML : "");
    fflush(stdout);
    return 0;
}

/* Returns 0 (S_OK). */
int SHNotificationRemove(const void *clsid, unsigned id)
{
    (void)clsid;
    (void)id;
    printf("notification removed\n");
    fflush(stdout);
    return 0;
}
