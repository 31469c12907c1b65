/*
 * Stand-in for the Windows CE Winsock 2 library ws2.dll (only the entry points the app imports).
 * A Bluetooth device lookup starts, finds no device in range and ends.
 */
#include <stddef.h>

#define SOCKET_ERROR (-1)
#define WSA_E_NO_MORE 10110

static int last_error;

/* Fills wVersion and wHighVersion of the WSADATA with the requested version. */
int WSAStartup(unsigned short v, unsigned char *data)
{
    data[0] = (unsigned char)v;
    data[1] = (unsigned char)(v >> 8);
    data[2] = (unsigned char)v;
    data[3] = (unsigned char)(v >> 8);
    return 0;
}

/* Any query starts; the handle is never dereferenced. */
int WSALookupServiceBegin(void *qs, unsigned flags, void **h)
{
    (void)qs;
    (void)flags;
    *h = (void *)1;
    return 0;
}

/* No device is in range, so the first call already reports the end of the results. */
int WSALookupServiceNext(void *h, unsigned flags, void *len, unsigned char *buf)
{
    (void)h;
    (void)flags;
    (void)len;
    (void)buf;
    last_error = WSA_E_NO_MORE;
    return SOCKET_ERROR;
}

int WSALookupServiceEnd(void *h)
{
    (void)h;
    return 0;
}

int WSAGetLastError(void)
{
    return last_error;
}

/* No protocols are listed. */
int WSAEnumProtocols(void *a, unsigned char *b, void *c)
{
    (void)a;
    (void)b;
    (void)c;
    return SOCKET_ERROR;
}
