/*
 * Stand-in for the Windows CE Bluetooth stack library btdrt.dll (only the entry points the app
 * imports). The local radio is running, with the address from MELVOLIO_BT_ADDRESS (12 hex
 * digits, default "0022FD000001"). No remote device ever connects: PINs are only kept in a
 * table, and every call that needs the remote device fails.
 * Addresses are 6 bytes, least significant first.
 */
#include <stdlib.h>
#include <string.h>

#define HCI_HARDWARE_RUNNING 4

#define ERROR_INVALID_PARAMETER 87
#define ERROR_OUTOFMEMORY 14
#define ERROR_DEVICE_NOT_CONNECTED 1167
#define ERROR_NOT_FOUND 1168

#define MAX_PINS 16
#define MAX_PIN_LENGTH 16

struct pin_entry {
    int used;
    unsigned char ba[6];
    int len;
    unsigned char pin[MAX_PIN_LENGTH];
};

static struct pin_entry pins[MAX_PINS];

static struct pin_entry *find_pin(const unsigned char *ba)
{
    int i;

    for (i = 0; i < MAX_PINS; i++) {
        if (pins[i].used && memcmp(pins[i].ba, ba, 6) == 0)
            return &pins[i];
    }
    return NULL;
}

int BthGetHardwareStatus(int *status)
{
    *status = HCI_HARDWARE_RUNNING;
    return 0;
}

/* "0022FD000001" gives 01 00 00 FD 22 00. */
int BthReadLocalAddr(unsigned char *ba)
{
    const char *text = getenv("MELVOLIO_BT_ADDRESS");
    unsigned long long value;
    int i;

    if (text == NULL || text[0] == '\0')
        text = "0022FD000001";
    value = strtoull(text, NULL, 16);
    for (i = 0; i < 6; i++)
        ba[i] = (unsigned char)(value >> (8 * i));
    return 0;
}

/* Keeps the PIN for the device, replacing any earlier one. */
int BthSetPIN(unsigned char *ba, int len, unsigned char *pin)
{
    struct pin_entry *entry;
    int i;

    if (len < 1 || len > MAX_PIN_LENGTH)
        return ERROR_INVALID_PARAMETER;
    entry = find_pin(ba);
    for (i = 0; entry == NULL && i < MAX_PINS; i++) {
        if (!pins[i].used)
            entry = &pins[i];
    }
    if (entry == NULL)
        return ERROR_OUTOFMEMORY;
    entry->used = 1;
    memcpy(entry->ba, ba, 6);
    entry->len = len;
    memcpy(entry->pin, pin, len);
    return 0;
}

/* Forgets the device's PIN, if there is one. */
int BthRevokePIN(unsigned char *ba)
{
    struct pin_entry *entry = find_pin(ba);

    if (entry != NULL)
        entry->used = 0;
    return 0;
}

/* Accepted and ignored: the link key would only be used to connect. */
int BthSetLinkKey(unsigned char *ba, void *key)
{
    (void)ba;
    (void)key;
    return 0;
}

int BthCloseConnection(unsigned short h)
{
    (void)h;
    return 0;
}

int BthPairRequest(unsigned char *ba, int len, unsigned char *pin)
{
    (void)ba;
    (void)len;
    (void)pin;
    return ERROR_DEVICE_NOT_CONNECTED;
}

int BthCreateACLConnection(unsigned char *ba, unsigned short *h)
{
    (void)ba;
    (void)h;
    return ERROR_DEVICE_NOT_CONNECTED;
}

int BthAuthenticate(unsigned char *ba)
{
    (void)ba;
    return ERROR_DEVICE_NOT_CONNECTED;
}

/* No device ever asks for a PIN. */
int BthGetPINRequest(unsigned char *ba)
{
    (void)ba;
    return ERROR_NOT_FOUND;
}

int BthRefusePINRequest(unsigned char *ba)
{
    (void)ba;
    return ERROR_NOT_FOUND;
}
