/*
 * Stand-in for the Windows CE Winsock 2 library ws2.dll (only the entry points the app imports).
 * A Bluetooth device inquiry finds the phones in range named by MELVOLIO_BT_DEVICES: ADDRESS=Name
 * pairs separated by commas, the address as 12 hex digits like MELVOLIO_BT_ADDRESS (for example
 * "0022FD000002=Bob's phone,0022FD000003=Carol's phone"); unset or empty means none. Every one is
 * a phone (class of device 0x5A020C). An inquiry takes its length x 1.28 s, as a radio's does.
 */
#define _GNU_SOURCE
#include <errno.h>
#include <stddef.h>
#include <stdint.h>
#include <stdlib.h>
#include <string.h>
#include <sys/mman.h>
#include <time.h>

#define SOCKET_ERROR (-1)
#define WSA_E_NO_MORE 10110
#define WSA_NOT_ENOUGH_MEMORY 8

#define LUP_RETURN_NAME 0x10
#define AF_BTH 32
#define PHONE_CLASS 0x5A020C
#define MAX_DEVICES 32
#define MAX_NAME 248

/*
 * BluetoothNative declares the query set's lpcsaBuffer at offset 48 and lpBlob at 52, their 32-bit
 * offsets, and reads each pointer-sized, so on this 64-bit runtime the high half of the one is the
 * low half of the other. The CSADDR_INFO and the BLOB therefore sit on two pages mapped where
 * those halves agree (0x1000); what they point to is in the caller's buffer.
 */
#define CSADDR_PAGE ((uintptr_t)0x100000000000ull)
#define BLOB_PAGE ((uintptr_t)0x000100001000ull)

struct device {
    unsigned long long address;
    char name[MAX_NAME];
};

struct blob {
    unsigned int cbSize;
    unsigned char *pBlobData;
};

static int last_error;
static struct device devices[MAX_DEVICES];
static int device_count;
static int next_device;
static unsigned char *csaddr_page;
static unsigned char *blob_page;

/* Fills wVersion and wHighVersion of the WSADATA with the requested version. */
int WSAStartup(unsigned short v, unsigned char *data)
{
    data[0] = (unsigned char)v;
    data[1] = (unsigned char)(v >> 8);
    data[2] = (unsigned char)v;
    data[3] = (unsigned char)(v >> 8);
    return 0;
}

static void put_pointer(unsigned char *at, const void *p)
{
    memcpy(at, &p, sizeof p);
}

/* Reads MELVOLIO_BT_DEVICES into the device table. */
static void read_devices(void)
{
    const char *text = getenv("MELVOLIO_BT_DEVICES");
    char *end;

    device_count = 0;
    while (text != NULL && *text != '\0' && device_count < MAX_DEVICES) {
        struct device *d = &devices[device_count];
        size_t len = strcspn(text, ",");

        d->address = strtoull(text, &end, 16);
        d->name[0] = '\0';
        if (*end == '=' && end < text + len) {
            size_t n = text + len - end - 1;
            if (n >= MAX_NAME)
                n = MAX_NAME - 1;
            memcpy(d->name, end + 1, n);
            d->name[n] = '\0';
        }
        if (end > text)
            device_count++;
        text += len;
        if (*text == ',')
            text++;
    }
}

/*
 * Starts an inquiry: the query set's blob holds the inquiry request, whose length byte (offset 4)
 * says how many 1.28 s units the radio listens for. Returns when the inquiry is over.
 */
int WSALookupServiceBegin(unsigned char *qs, unsigned flags, void **h)
{
    struct blob *request;
    struct timespec wait;
    long ms = 0;

    (void)flags;
    memcpy(&request, qs + 52, sizeof request);
    if (request != NULL && request->pBlobData != NULL)
        ms = request->pBlobData[4] * 1280L;
    wait.tv_sec = ms / 1000;
    wait.tv_nsec = ms % 1000 * 1000000L;
    /* The runtime's signals (its collector stops threads with them) cut a sleep short. */
    while (nanosleep(&wait, &wait) == -1 && errno == EINTR)
        ;
    read_devices();
    next_device = 0;
    *h = (void *)1;
    return 0;
}

/* Maps the page at its address once; null if that address is taken. */
static unsigned char *page_at(uintptr_t at, unsigned char **page)
{
    void *p;

    if (*page == NULL) {
        p = mmap((void *)at, 4096, PROT_READ | PROT_WRITE, MAP_PRIVATE | MAP_ANONYMOUS | MAP_FIXED_NOREPLACE, -1, 0);
        if (p == (void *)at)
            *page = p;
    }
    return *page;
}

/* Writes the name as UTF-16, decoding UTF-8; returns the bytes written. */
static size_t put_utf16(unsigned char *out, const char *name)
{
    const unsigned char *s = (const unsigned char *)name;
    size_t n = 0;

    while (*s != '\0') {
        unsigned long c = *s++;
        int more = c >= 0xF0 ? 3 : c >= 0xE0 ? 2 : c >= 0xC0 ? 1 : 0;

        if (more > 0)
            c &= 0x3F >> more;
        for (; more > 0 && (*s & 0xC0) == 0x80; more--)
            c = c << 6 | (*s++ & 0x3F);
        if (c >= 0x10000) {
            unsigned long high = 0xD800 + ((c - 0x10000) >> 10);
            out[n++] = (unsigned char)high;
            out[n++] = (unsigned char)(high >> 8);
            c = 0xDC00 + ((c - 0x10000) & 0x3FF);
        }
        out[n++] = (unsigned char)c;
        out[n++] = (unsigned char)(c >> 8);
    }
    out[n++] = 0;
    out[n++] = 0;
    return n;
}

/*
 * Returns the next device found, as Windows CE lays it out: the query set at the start of the
 * buffer (the instance name only when the flags ask for it), then the name, the SOCKADDR_BTH
 * (packed: family, the address at offset 2, the service class GUID, the port) and the inquiry
 * result (the address, then the class of device). Pointers are written at their declared
 * offsets, pointer-sized, after the structures are zeroed, and nothing is written after them.
 */
int WSALookupServiceNext(void *h, unsigned flags, void *len, unsigned char *buf)
{
    unsigned char *csaddr = page_at(CSADDR_PAGE, &csaddr_page);
    struct blob *result = (struct blob *)page_at(BLOB_PAGE, &blob_page);
    unsigned char *sockaddr;
    unsigned char *inquiry;
    struct device *d;
    size_t at = 64;
    unsigned int count = 1;
    unsigned int cod = PHONE_CLASS;

    (void)h;
    (void)len;
    if (next_device >= device_count) {
        last_error = WSA_E_NO_MORE;
        return SOCKET_ERROR;
    }
    if (csaddr == NULL || result == NULL) {
        last_error = WSA_NOT_ENOUGH_MEMORY;
        return SOCKET_ERROR;
    }
    d = &devices[next_device++];
    memset(buf, 0, at);
    memset(csaddr, 0, 24);
    memset(result, 0, sizeof *result);
    if (flags & LUP_RETURN_NAME) {
        put_pointer(buf + 4, buf + at);
        at += put_utf16(buf + at, d->name);
    }

    sockaddr = buf + at;
    memset(sockaddr, 0, 30);
    sockaddr[0] = AF_BTH;
    memcpy(sockaddr + 2, &d->address, 8);
    inquiry = sockaddr + 32;
    memset(inquiry, 0, 12);
    memcpy(inquiry, &d->address, 8);
    memcpy(inquiry + 8, &cod, 4);
    result->cbSize = 12;
    result->pBlobData = inquiry;

    memcpy(buf + 44, &count, 4);
    put_pointer(buf + 48, csaddr);
    put_pointer(buf + 52, result);
    put_pointer(csaddr + 8, sockaddr);
    return 0;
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
