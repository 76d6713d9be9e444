/*
 * Stand-in: a SAE J2534 PassThru library (the nine functions J2534API binds) for the framework's J2534
 * path (J2534EndPoint, J2534Link). No J2534 adapter exists on these machines. The device has CAN
 * channels only; each connected channel is a client of the virtual vehicle bus (vbus.h), so a frame
 * written on one channel is read on every other client of the bus, of this stand-in or another.
 * A message holds the CAN id in its first 4 data bytes (big endian), then 0 to 8 data bytes; TxFlags /
 * RxStatus CAN_29BIT_ID marks a 29-bit id. A channel receives what its connect flags allow (CAN_ID_BOTH,
 * else only the kind CAN_29BIT_ID names) and, as J2534 channels do, only frames that match a pass filter
 * and no block filter: none is set at connect. A filter applies to 29-bit frames when its TxFlags has
 * CAN_29BIT_ID, else to 11-bit frames. ReadMsgs with timeout 0 returns at once with what is there.
 * Integers are 32 bits where the C# declares int/uint; PASSTHRU_MSG is laid out as the C# struct.
 * Found through the registry entry stubs/Makefile writes (README, "Stand-ins").
 */
#include "vbus.h"

#include <pthread.h>
#include <stddef.h>
#include <sched.h>
#include <stdio.h>
#include <string.h>
#include <time.h>

#define STATUS_NOERROR 0x00
#define ERR_NOT_SUPPORTED 0x01
#define ERR_INVALID_CHANNEL_ID 0x02
#define ERR_INVALID_PROTOCOL_ID 0x03
#define ERR_NULL_PARAMETER 0x04
#define ERR_FAILED 0x07
#define ERR_TIMEOUT 0x09
#define ERR_INVALID_MSG 0x0A
#define ERR_EXCEEDED_LIMIT 0x0C
#define ERR_DEVICE_IN_USE 0x0E
#define ERR_BUFFER_EMPTY 0x10
#define ERR_MSG_PROTOCOL_ID 0x15
#define ERR_INVALID_DEVICE_ID 0x1A

#define PROTOCOL_CAN 5
#define CAN_29BIT_ID 0x100
#define CAN_ID_BOTH 0x800
#define PASS_FILTER 1
#define BLOCK_FILTER 2
#define CLEAR_RX_BUFFER 0x08
#define CLEAR_MSG_FILTERS 0x0A

#define DEVICE_ID 1
#define MAX_CHANNELS 16
#define MAX_FILTERS 10

typedef struct
{
    uint32_t ProtocolID;
    uint32_t RxStatus;
    uint32_t TxFlags;
    uint32_t Timestamp;
    uint32_t DataSize;
    uint32_t ExtraDataIndex;
    unsigned char Data[4128];
} PASSTHRU_MSG;

typedef struct
{
    uint32_t type, extended, size;
    unsigned char mask[12], pattern[12];
} filter;

typedef struct
{
    int used, client;
    uint32_t flags, nfilters;
    filter filters[MAX_FILTERS];
} channel;

static pthread_mutex_t lock = PTHREAD_MUTEX_INITIALIZER;
static int opened;
static channel channels[MAX_CHANNELS]; /* channel id = index + 1 */
static __thread char last_error[80];

static int fail(int code, const char *text)
{
    snprintf(last_error, sizeof(last_error), "%s", text);
    return code;
}

static channel *get_channel(uint32_t id)
{
    return id >= 1 && id <= MAX_CHANNELS && channels[id - 1].used ? &channels[id - 1] : NULL;
}

static long long now_us(void)
{
    struct timespec ts;
    clock_gettime(CLOCK_MONOTONIC, &ts);
    return ts.tv_sec * 1000000LL + ts.tv_nsec / 1000;
}

/* The message bytes of a frame: id (4 bytes, big endian), then the data; returns their count. */
static uint32_t frame_bytes(const vbus_frame *f, unsigned char *bytes)
{
    bytes[0] = f->id >> 24;
    bytes[1] = f->id >> 16;
    bytes[2] = f->id >> 8;
    bytes[3] = f->id;
    memcpy(bytes + 4, f->data, f->len);
    return 4 + f->len;
}

static int passes(channel *c, const vbus_frame *f)
{
    unsigned char bytes[12];
    uint32_t size = frame_bytes(f, bytes), i, j;
    int pass = 0;
    if (!(c->flags & CAN_ID_BOTH) && !f->extended != !(c->flags & CAN_29BIT_ID))
        return 0;
    pthread_mutex_lock(&lock);
    for (i = 0; i < c->nfilters; i++)
    {
        const filter *flt = &c->filters[i];
        if (flt->extended != !!f->extended || flt->size > size)
            continue;
        for (j = 0; j < flt->size && (bytes[j] & flt->mask[j]) == (flt->pattern[j] & flt->mask[j]); j++)
            ;
        if (j == flt->size)
        {
            if (flt->type == BLOCK_FILTER)
            {
                pass = 0;
                break;
            }
            pass = 1;
        }
    }
    pthread_mutex_unlock(&lock);
    return pass;
}

int32_t PassThruOpen(void *name, int32_t *deviceId)
{
    int32_t rc = STATUS_NOERROR;
    (void)name;
    if (!deviceId)
        return fail(ERR_NULL_PARAMETER, "no pointer for the device id");
    pthread_mutex_lock(&lock);
    if (opened)
        rc = fail(ERR_DEVICE_IN_USE, "the device is already open");
    else
        opened = 1;
    pthread_mutex_unlock(&lock);
    *deviceId = DEVICE_ID;
    return rc;
}

int32_t PassThruClose(int32_t deviceId)
{
    int i;
    if (!opened || deviceId != DEVICE_ID)
        return fail(ERR_INVALID_DEVICE_ID, "no such open device");
    pthread_mutex_lock(&lock);
    for (i = 0; i < MAX_CHANNELS; i++)
    {
        if (channels[i].used)
            vbus_close(channels[i].client);
        channels[i].used = 0;
    }
    opened = 0;
    pthread_mutex_unlock(&lock);
    return STATUS_NOERROR;
}

int32_t PassThruConnect(int32_t deviceId, int32_t protocolId, int32_t flags, int32_t baudRate, uint32_t *channelId)
{
    int32_t rc = STATUS_NOERROR;
    int i;
    (void)baudRate; /* the virtual bus has no bit rate */
    if (!channelId)
        return fail(ERR_NULL_PARAMETER, "no pointer for the channel id");
    if (!opened || deviceId != DEVICE_ID)
        return fail(ERR_INVALID_DEVICE_ID, "no such open device");
    if (protocolId != PROTOCOL_CAN)
        return fail(ERR_INVALID_PROTOCOL_ID, "this device has CAN channels only");
    pthread_mutex_lock(&lock);
    for (i = 0; i < MAX_CHANNELS && channels[i].used; i++)
        ;
    if (i == MAX_CHANNELS)
        rc = fail(ERR_EXCEEDED_LIMIT, "all channels are connected");
    else if ((channels[i].client = vbus_open()) < 0)
        rc = fail(ERR_FAILED, "cannot join the virtual vehicle bus");
    else
    {
        channels[i].used = 1;
        channels[i].flags = (uint32_t)flags;
        channels[i].nfilters = 0;
        *channelId = i + 1;
    }
    pthread_mutex_unlock(&lock);
    return rc;
}

int32_t PassThruDisconnect(uint32_t channelId)
{
    channel *c = get_channel(channelId);
    if (!c)
        return fail(ERR_INVALID_CHANNEL_ID, "no such channel");
    pthread_mutex_lock(&lock);
    vbus_close(c->client);
    c->used = 0;
    pthread_mutex_unlock(&lock);
    return STATUS_NOERROR;
}

int32_t PassThruReadMsgs(uint32_t channelId, PASSTHRU_MSG *msgs, uint32_t *numMsgs, uint32_t timeout)
{
    channel *c = get_channel(channelId);
    long long end = now_us() + timeout * 1000LL;
    uint32_t n = 0;
    vbus_frame f;
    if (!c)
        return fail(ERR_INVALID_CHANNEL_ID, "no such channel");
    if (!msgs || !numMsgs)
        return fail(ERR_NULL_PARAMETER, "no message array or count");
    while (n < *numMsgs)
    {
        long long left = (end - now_us()) / 1000;
        int got = vbus_recv(c->client, &f, left > 0 ? (int)left : 0);
        if (got < 0)
        {
            *numMsgs = n;
            return fail(ERR_FAILED, "cannot read the virtual vehicle bus");
        }
        if (got == 0)
            break;
        if (!passes(c, &f))
            continue;
        memset(&msgs[n], 0, offsetof(PASSTHRU_MSG, Data));
        msgs[n].ProtocolID = PROTOCOL_CAN;
        msgs[n].RxStatus = f.extended ? CAN_29BIT_ID : 0;
        msgs[n].Timestamp = (uint32_t)now_us();
        msgs[n].DataSize = msgs[n].ExtraDataIndex = frame_bytes(&f, msgs[n].Data);
        n++;
    }
    if (n == *numMsgs)
        return STATUS_NOERROR;
    *numMsgs = n;
    if (timeout > 0)
        return fail(ERR_TIMEOUT, "fewer messages than asked for came in time");
    if (n > 0)
        return STATUS_NOERROR;
    sched_yield(); /* callers poll with timeout 0: let their other threads run */
    return fail(ERR_BUFFER_EMPTY, "no message to read");
}

int32_t PassThruWriteMsgs(uint32_t channelId, const PASSTHRU_MSG *msgs, uint32_t *numMsgs, uint32_t timeout)
{
    channel *c = get_channel(channelId);
    const unsigned char *d;
    uint32_t n;
    vbus_frame f;
    (void)timeout; /* the bus never makes a sender wait */
    if (!c)
        return fail(ERR_INVALID_CHANNEL_ID, "no such channel");
    if (!msgs || !numMsgs)
        return fail(ERR_NULL_PARAMETER, "no message array or count");
    for (n = 0; n < *numMsgs; n++)
    {
        d = msgs[n].Data;
        if (msgs[n].ProtocolID != PROTOCOL_CAN || msgs[n].DataSize < 4 || msgs[n].DataSize > 12)
        {
            *numMsgs = n;
            return msgs[n].ProtocolID != PROTOCOL_CAN
                ? fail(ERR_MSG_PROTOCOL_ID, "the message's protocol is not the channel's (CAN)")
                : fail(ERR_INVALID_MSG, "a CAN message is 4 id bytes and 0 to 8 data bytes");
        }
        f.extended = (msgs[n].TxFlags & CAN_29BIT_ID) != 0;
        f.id = ((uint32_t)d[0] << 24 | d[1] << 16 | d[2] << 8 | d[3]) & (f.extended ? 0x1FFFFFFF : 0x7FF);
        f.len = msgs[n].DataSize - 4;
        memcpy(f.data, d + 4, f.len);
        if (vbus_send(c->client, &f) < 0)
        {
            *numMsgs = n;
            return fail(ERR_FAILED, "cannot write to the virtual vehicle bus");
        }
    }
    return STATUS_NOERROR;
}

int32_t PassThruStartMsgFilter(uint32_t channelId, uint32_t filterType, const PASSTHRU_MSG *mask,
                               const PASSTHRU_MSG *pattern, const PASSTHRU_MSG *flowControl, uint32_t *msgId)
{
    channel *c = get_channel(channelId);
    int32_t rc = STATUS_NOERROR;
    filter *flt;
    if (!c)
        return fail(ERR_INVALID_CHANNEL_ID, "no such channel");
    if (!mask || !pattern || !msgId)
        return fail(ERR_NULL_PARAMETER, "no mask, pattern or filter id pointer");
    if ((filterType != PASS_FILTER && filterType != BLOCK_FILTER) || flowControl)
        return fail(ERR_NOT_SUPPORTED, "CAN channels have pass and block filters only");
    if (mask->DataSize != pattern->DataSize || mask->DataSize < 1 || mask->DataSize > 12)
        return fail(ERR_INVALID_MSG, "mask and pattern must have the same size, 1 to 12 bytes");
    pthread_mutex_lock(&lock);
    if (c->nfilters == MAX_FILTERS)
        rc = fail(ERR_EXCEEDED_LIMIT, "all filters of the channel are in use");
    else
    {
        flt = &c->filters[c->nfilters];
        flt->type = filterType;
        flt->extended = (mask->TxFlags & CAN_29BIT_ID) != 0;
        flt->size = mask->DataSize;
        memcpy(flt->mask, mask->Data, flt->size);
        memcpy(flt->pattern, pattern->Data, flt->size);
        *msgId = c->nfilters++;
    }
    pthread_mutex_unlock(&lock);
    return rc;
}

int32_t PassThruIoctl(uint32_t channelId, uint32_t ioctlId, void *input, void *output)
{
    channel *c = get_channel(channelId);
    vbus_frame f;
    (void)input;
    (void)output;
    if (!c)
        return fail(ERR_INVALID_CHANNEL_ID, "no such channel");
    if (ioctlId == CLEAR_RX_BUFFER)
        while (vbus_recv(c->client, &f, 0) == 1)
            ;
    else if (ioctlId == CLEAR_MSG_FILTERS)
        c->nfilters = 0;
    else
        return fail(ERR_NOT_SUPPORTED, "only CLEAR_RX_BUFFER and CLEAR_MSG_FILTERS");
    return STATUS_NOERROR;
}

int32_t PassThruGetLastError(char *errorDescription)
{
    if (!errorDescription)
        return ERR_NULL_PARAMETER;
    strcpy(errorDescription, last_error);
    return STATUS_NOERROR;
}
