/*
 * Stand-in: an RP1210 vendor library (J1939 adapter) on the virtual vehicle bus (vbus.h). No adapter
 * exists on these machines; this library takes its place for RP1210API (001 src/API/RP1210), found
 * through the INI files in rp1210/ (README.md, "Stand-ins"). Each client is one node on the bus: a
 * J1939 message of up to 8 bytes goes out as one CAN frame with a 29-bit id, and the frames of the
 * other nodes come back as J1939 messages. Longer messages are the application's own transport
 * (application packetizing); without it the library reassembles broadcast transfers (TP.CM BAM and
 * TP.DT to the global address) and returns each as one message; it sends no transport itself.
 */
#include "vbus.h"

#include <pthread.h>
#include <stdio.h>
#include <string.h>
#include <time.h>

#define DEVICE_ID 1
#define MAX_CLIENTS 128
#define MAX_FILTERS 16
#define HEADER 6    /* PGN[3] LE, priority, SA, DA */
#define MAX_TRANSPORT 1785

enum
{
    ERR_INVALID_CLIENT = 129, ERR_CLIENT_AREA_FULL = 131, ERR_INVALID_DEVICE = 134, ERR_INVALID_PROTOCOL = 136,
    ERR_MESSAGE_TOO_LONG = 141, ERR_HARDWARE_NOT_RESPONDING = 142, ERR_COMMAND_NOT_SUPPORTED = 143,
    ERR_INVALID_COMMAND = 144, ERR_MESSAGE_NOT_SENT = 159, ERR_MAX_FILTERS = 161, ERR_CODE_NOT_FOUND = 154
};

static const struct { int code; const char *text; } errors[] = {
    { ERR_INVALID_CLIENT, "Invalid client id" },
    { ERR_CLIENT_AREA_FULL, "No more clients can connect" },
    { ERR_INVALID_DEVICE, "Invalid device id" },
    { ERR_INVALID_PROTOCOL, "Protocol or baud rate not supported (J1939, Baud=125, 250, 500, 1000 or Auto)" },
    { ERR_MESSAGE_TOO_LONG, "Message too long or too short" },
    { ERR_HARDWARE_NOT_RESPONDING, "Virtual vehicle bus not available" },
    { ERR_COMMAND_NOT_SUPPORTED, "Command not supported" },
    { ERR_INVALID_COMMAND, "Invalid command data" },
    { ERR_MESSAGE_NOT_SENT, "Message not sent" },
    { ERR_MAX_FILTERS, "Too many filters" },
};

typedef struct
{
    int used;
    int bus;
    int pass_all;       /* after connect all filters discard, as RP1210 has it */
    int exclusive;      /* J1939 filter type: 0 inclusive, 1 exclusive */
    int filters;
    uint8_t filter[MAX_FILTERS][7];    /* flags (1 PGN, 2 priority, 4 source, 8 destination), PGN[3], priority, SA, DA */
    int transport;      /* no application packetizing: BAM transfers are reassembled */
    int bam_sa, bam_priority, bam_size;    /* the transfer being reassembled: source (-1 none), priority, size */
    uint32_t bam_pgn;
    uint8_t bam[MAX_TRANSPORT];
} client;

static client clients[MAX_CLIENTS];
static pthread_mutex_t lock = PTHREAD_MUTEX_INITIALIZER;

static client *get(int16_t id)
{
    return id >= 0 && id < MAX_CLIENTS && clients[id].used ? &clients[id] : NULL;
}

int16_t RP1210_ClientConnect(void *hwnd, int16_t device, const char *protocol, int32_t tx_size, int32_t rx_size, int16_t packetizing)
{
    const char *baud = protocol + 5;
    int16_t id, ret = ERR_CLIENT_AREA_FULL;
    if (device != DEVICE_ID)
        return ERR_INVALID_DEVICE;
    if (strncmp(protocol, "J1939", 5) != 0
        || (*baud && strcmp(baud, ":Baud=125") && strcmp(baud, ":Baud=250") && strcmp(baud, ":Baud=500")
            && strcmp(baud, ":Baud=1000") && strcmp(baud, ":Baud=Auto")))
        return ERR_INVALID_PROTOCOL;
    pthread_mutex_lock(&lock);
    for (id = 0; id < MAX_CLIENTS && clients[id].used; id++)
        ;
    if (id < MAX_CLIENTS)
    {
        memset(&clients[id], 0, sizeof(client));
        clients[id].bus = vbus_open();
        clients[id].used = clients[id].bus >= 0;
        clients[id].transport = !packetizing;
        clients[id].bam_sa = -1;
        ret = clients[id].used ? id : ERR_HARDWARE_NOT_RESPONDING;
    }
    pthread_mutex_unlock(&lock);
    return ret;
}

int16_t RP1210_ClientDisconnect(int16_t id)
{
    client *c = get(id);
    if (!c)
        return ERR_INVALID_CLIENT;
    pthread_mutex_lock(&lock);
    c->used = 0;
    vbus_close(c->bus);
    pthread_mutex_unlock(&lock);
    return 0;
}

static int16_t send_frame(client *c, uint32_t pgn, int priority, int sa, int da, const uint8_t *data, int len)
{
    vbus_frame f;
    if (((pgn >> 8) & 0xFF) < 240)
        pgn = (pgn & 0x3FF00) | da;
    f.id = (uint32_t)(priority & 7) << 26 | (pgn & 0x3FFFF) << 8 | sa;
    f.extended = 1;
    f.len = len;
    memcpy(f.data, data, len);
    return vbus_send(c->bus, &f) == 0 ? 0 : ERR_MESSAGE_NOT_SENT;
}

int16_t RP1210_SendMessage(int16_t id, const uint8_t *msg, int16_t size, int16_t notify, int16_t block)
{
    client *c = get(id);
    if (!c)
        return ERR_INVALID_CLIENT;
    if (size < HEADER || size > HEADER + 8)
        return ERR_MESSAGE_TOO_LONG;
    return send_frame(c, msg[0] | msg[1] << 8 | msg[2] << 16, msg[3], msg[4], msg[5], msg + HEADER, size - HEADER);
}

static int passes(client *c, uint32_t pgn, int priority, int sa, int da)
{
    int i, match = 0;
    for (i = 0; i < c->filters && !match; i++)
    {
        const uint8_t *f = c->filter[i];
        match = (!(f[0] & 1) || (uint32_t)(f[1] | f[2] << 8 | f[3] << 16) == pgn) && (!(f[0] & 2) || f[4] == priority)
            && (!(f[0] & 4) || f[5] == sa) && (!(f[0] & 8) || f[6] == da);
    }
    return c->pass_all || match != c->exclusive;
}

/* Takes a frame of a broadcast transfer (PGN 0xEC00 or 0xEB00 to global); 1 when its message is complete. */
static int take_bam(client *c, uint32_t pgn, int priority, int sa, const vbus_frame *f)
{
    int offset = (f->data[0] - 1) * 7;
    if (pgn == 0xEC00 && f->len == 8 && f->data[0] == 0x20 && (f->data[1] | f->data[2] << 8) <= MAX_TRANSPORT)
    {
        c->bam_sa = sa;
        c->bam_priority = priority;
        c->bam_size = f->data[1] | f->data[2] << 8;
        c->bam_pgn = f->data[5] | f->data[6] << 8 | f->data[7] << 16;
        return 0;
    }
    if (pgn != 0xEB00 || sa != c->bam_sa || f->len != 8 || offset < 0 || offset >= c->bam_size)
        return 0;
    memcpy(c->bam + offset, f->data + 1, c->bam_size - offset < 7 ? c->bam_size - offset : 7);
    if (offset + 7 < c->bam_size)
        return 0;
    c->bam_sa = -1;
    return 1;
}

int16_t RP1210_ReadMessage(int16_t id, uint8_t *buf, int16_t size, int16_t block)
{
    client *c = get(id);
    vbus_frame f;
    struct timespec now;
    int wait = block ? 100 : 0, got;
    if (!c)
        return -ERR_INVALID_CLIENT;
    while ((got = vbus_recv(c->bus, &f, wait)) == 1)
    {
        uint32_t pgn = (f.id >> 8) & 0x3FFFF, ms;
        int da = 0xFF, priority = (f.id >> 26) & 7, sa = f.id & 0xFF, len = f.len;
        const uint8_t *data = f.data;
        wait = 0;   /* a frame that does not pass ends the wait */
        if (((pgn >> 8) & 0xFF) < 240)
        {
            da = pgn & 0xFF;
            pgn &= 0x3FF00;
        }
        if (f.extended && c->transport && da == 0xFF && (pgn == 0xEC00 || pgn == 0xEB00))
        {
            if (!take_bam(c, pgn, priority, sa, &f))
                continue;
            pgn = c->bam_pgn;
            priority = c->bam_priority;
            data = c->bam;
            len = c->bam_size;
        }
        if (!f.extended || !passes(c, pgn, priority, sa, da))
            continue;
        if (size < 4 + HEADER + len)
            return -ERR_MESSAGE_TOO_LONG;
        clock_gettime(CLOCK_MONOTONIC, &now);
        ms = (uint32_t)(now.tv_sec * 1000 + now.tv_nsec / 1000000);    /* TimestampWeight=1000 */
        buf[0] = ms >> 24; buf[1] = ms >> 16; buf[2] = ms >> 8; buf[3] = ms;
        buf[4] = pgn; buf[5] = pgn >> 8; buf[6] = pgn >> 16;
        buf[7] = priority; buf[8] = sa; buf[9] = da;
        memcpy(buf + 4 + HEADER, data, len);
        return 4 + HEADER + len;
    }
    return got < 0 ? -ERR_HARDWARE_NOT_RESPONDING : 0;
}

int16_t RP1210_SendCommand(int16_t command, int16_t id, const uint8_t *data, int16_t size)
{
    client *c = get(id);
    int i;
    if (!c)
        return ERR_INVALID_CLIENT;
    switch (command)
    {
    case 3:     /* set all filter states to pass */
        c->pass_all = 1;
        return 0;
    case 4:     /* J1939 filters, 7 bytes each */
        if (size <= 0 || size % 7)
            return ERR_INVALID_COMMAND;
        if (c->filters + size / 7 > MAX_FILTERS)
            return ERR_MAX_FILTERS;
        for (i = 0; i < size; i += 7)
            memcpy(c->filter[c->filters++], data + i, 7);
        c->pass_all = 0;
        return 0;
    case 16:    /* echo transmitted messages: the bus never returns a node's own frames */
        return size >= 1 && data[0] == 0 ? 0 : ERR_COMMAND_NOT_SUPPORTED;
    case 17:    /* set all filter states to discard */
        c->pass_all = c->filters = 0;
        return 0;
    case 19:    /* protect J1939 address: address, NAME[8], flags; claims it on the bus */
        if (size < 9)
            return ERR_INVALID_COMMAND;
        return send_frame(c, 0xEE00, 6, data[0], 0xFF, data + 1, 8);
    case 25:    /* J1939 filter type */
        if (size < 1 || data[0] > 1)
            return ERR_INVALID_COMMAND;
        c->exclusive = data[0];
        return 0;
    }
    return ERR_COMMAND_NOT_SUPPORTED;
}

void RP1210_ReadVersion(char *dll_major, char *dll_minor, char *api_major, char *api_minor)
{
    *dll_major = '1';
    *dll_minor = '0';
    *api_major = '3';
    *api_minor = '0';
}

int16_t RP1210_GetErrorMsg(int16_t code, char *text)
{
    unsigned i;
    for (i = 0; i < sizeof(errors) / sizeof(errors[0]); i++)
        if (errors[i].code == code)
        {
            snprintf(text, 80, "%s", errors[i].text);
            return 0;
        }
    return ERR_CODE_NOT_FOUND;
}

int16_t RP1210_GetHardwareStatus(int16_t id, uint8_t *info, int16_t size, int16_t block)
{
    if (!get(id))
        return ERR_INVALID_CLIENT;
    memset(info, 0, size);
    if (size > 0)
        info[0] = 1;    /* hardware initialized */
    return 0;
}
