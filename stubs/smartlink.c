/*
 * Stand-in: the SmartLink serial adapter, played on a pseudo-terminal. No adapter exists on these
 * machines; this program is the device at the other end of SerialEndPoint/SmartLink. It links a
 * port name that SerialPort.GetPortNames lists to its terminal, answers the framed commands (header
 * F0|length high, length low, flag, command; body; CRC-16 big endian, as SmartLinkData checks) and
 * carries CAN frames between the serial side (0x21 out, 0x31 in) and the virtual vehicle bus
 * (vbus.h), through the receive masks and filters the link sets. After a serial baud command it takes
 * frames only at the port speed that command set, as the device does.
 *
 * Use: bin/smartlink [/dev/ttyUSB-name]   (default /dev/ttyUSB-smartlink-<pid>; writing /dev needs root)
 * It prints the port name once the port is ready, and ends, removing the name, on SIGTERM/SIGINT or
 * when its standard input, if a pipe, closes. The process that opens the port under Mono needs the preload
 * library bin/libptyioctl.so (ptyioctl.c). The bus folder is VBUS_DIR, as for the other stand-ins.
 */
#define _GNU_SOURCE
#include "vbus.h"

#include <fcntl.h>
#include <poll.h>
#include <pthread.h>
#include <signal.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>
#include <sys/stat.h>
#include <termios.h>
#include <unistd.h>

static int master, bus;
static char name[256];
static pthread_mutex_t out_lock = PTHREAD_MUTEX_INITIALIZER;
/* The two receive buffers: a frame passes when its id bytes match a buffer's filter under its mask. */
static uint32_t masks[2], filters[2];
/* The port speed the device takes frames at (0: any, until a serial baud command): a frame sent at
   another speed is noise to it. Mono sets 576000, which termios has no constant for, as B38400. */
static speed_t rate;

static unsigned crc16(const uint8_t *p, int n)
{
    unsigned crc = 0;
    while (n--)
    {
        crc ^= *p++ << 8;
        for (int i = 0; i < 8; i++)
            crc = (crc & 0x8000 ? crc << 1 ^ 0x9945 : crc << 1) & 0xFFFF;
    }
    return crc;
}

static void reply(uint8_t command, const uint8_t *body, int len)
{
    uint8_t p[4 + 4096 + 2] = { 0xF0 | len >> 8, len & 0xFF, 0, command };
    int n = 4 + len, done = 0, w;
    if (len)
        memcpy(p + 4, body, len);
    unsigned crc = crc16(p, n);
    p[n++] = crc >> 8;
    p[n++] = crc & 0xFF;
    pthread_mutex_lock(&out_lock);
    while (done < n && (w = write(master, p + done, n - done)) > 0)
        done += w;
    pthread_mutex_unlock(&out_lock);
}

/* Id bytes as the link writes them: extended SIDH, SIDL (bits 20-18, 0x08 extended, bits 17-16), EID8, EID0;
   standard id >> 3, id & 7, 0, 0. */
static uint32_t id_bytes(const vbus_frame *f)
{
    if (f->extended)
        return (f->id >> 21 & 0xFF) << 24 | ((f->id >> 13 & 0xE0) | 0x08 | (f->id >> 16 & 0x03)) << 16 | (f->id & 0xFFFF);
    return (f->id >> 3 & 0xFF) << 24 | (f->id & 0x07) << 16;
}

/* Frames from the bus go to the link as 0x31: id bytes, length, data. */
static void *from_bus(void *unused)
{
    vbus_frame f;
    uint8_t body[13];
    (void)unused;
    for (;;)
    {
        if (vbus_recv(bus, &f, 200) != 1)
            continue;
        uint32_t id = id_bytes(&f);
        if (((id ^ filters[0]) & masks[0]) && ((id ^ filters[1]) & masks[1]))
            continue;
        for (int i = 0; i < 4; i++)
            body[i] = id >> (24 - 8 * i);
        body[4] = f.len;
        memcpy(body + 5, f.data, f.len);
        reply(0x31, body, 5 + f.len);
    }
    return NULL;
}

static void command(uint8_t cmd, const uint8_t *b, int len)
{
    /* 0x11: application id, version 1.4.2, J1939 | ISO 15765, no ECU families; 0x12: date, part number */
    static const uint8_t status[12] = { 7, 1, 4, 2, 0, 0, 0, 3, 0, 0, 0, 0 };
    static const char ident[] = "2024-05-17SL-STANDIN-00001";
    vbus_frame f = { 0 };

    switch (cmd)
    {
    case 0x21:   /* send CAN: id bytes, length, data; no answer */
        if (len < 5)
            return;
        f.extended = (b[1] & 0x08) != 0;
        f.id = f.extended ? (uint32_t)b[0] << 21 | (b[1] & 0xE0) << 13 | (b[1] & 0x03) << 16 | b[2] << 8 | b[3]
                          : (uint32_t)b[0] << 3 | (b[1] & 0x07);
        f.len = len - 5 > 8 ? 8 : len - 5;
        memcpy(f.data, b + 5, f.len);
        vbus_send(bus, &f);
        return;
    case 0x11:
        reply(0x51, status, sizeof(status));
        return;
    case 0x12:
        reply(0x52, (const uint8_t *)ident, sizeof(ident) - 1);
        return;
    case 0x25:   /* mask / filter: buffer, value (4 bytes, big endian, id byte layout) */
    case 0x26:
        if (len < 5)
            break;
        (cmd == 0x25 ? masks : filters)[b[0] & 1] = (uint32_t)b[1] << 24 | b[2] << 16 | b[3] << 8 | b[4];
        break;
    case 0x1D:   /* serial baud: 240 4800, 10 115200, 2 576000, from the next frame on */
        if (len >= 1)
            rate = b[0] == 240 ? B4800 : b[0] == 10 ? B115200 : B38400;
        break;
    case 0x1F:   /* reboot: receive everything again, at 115200 */
        memset(masks, 0, sizeof(masks));
        rate = B115200;
        break;
    }
    /* every other command (0x1D serial baud, 0x1E protocol, ...) is acknowledged: command + 0x40 */
    reply(cmd + 0x40, NULL, 0);
}

static void finish(int sig)
{
    unlink(name);
    vbus_close(bus);
    _exit(sig ? 128 + sig : 0);
}

int main(int argc, char **argv)
{
    static uint8_t in[8192];
    int have = 0, slave;
    pthread_t thread;
    struct termios raw;
    struct stat input;

    if (argc > 1)
        snprintf(name, sizeof(name), "%s", argv[1]);
    else
        snprintf(name, sizeof(name), "/dev/ttyUSB-smartlink-%d", (int)getpid());
    master = posix_openpt(O_RDWR | O_NOCTTY);
    if (master < 0 || grantpt(master) || unlockpt(master) || (bus = vbus_open()) < 0)
    {
        perror("smartlink");
        return 1;
    }
    /* held open so that the terminal stays when the link closes and opens the port (baud change) */
    slave = open(ptsname(master), O_RDWR | O_NOCTTY);
    tcgetattr(slave, &raw);
    cfmakeraw(&raw);
    tcsetattr(slave, TCSANOW, &raw);
    unlink(name);
    if (symlink(ptsname(master), name))
    {
        perror(name);
        return 1;
    }
    signal(SIGTERM, finish);
    signal(SIGINT, finish);
    pthread_create(&thread, NULL, from_bus, NULL);
    printf("%s\n", name);
    fflush(stdout);

    for (;;)
    {
        /* standard input is watched when it is a pipe (a test's), not a terminal or /dev/null */
        struct pollfd fds[2] = { { master, POLLIN, 0 }, { fstat(0, &input) == 0 && S_ISFIFO(input.st_mode) ? 0 : -1, POLLIN, 0 } };
        poll(fds, 2, -1);
        if (fds[1].revents)
        {
            char c;
            if (read(0, &c, 1) <= 0)
                finish(0);
        }
        if (!(fds[0].revents & POLLIN))
            continue;
        int n = read(master, in + have, sizeof(in) - have);
        if (n <= 0)
            continue;
        have += n;
        /* frames: resynchronise on the header's F0 nibble and on a bad CRC */
        while (have >= 6)
        {
            int len = (in[0] & 0x0F) << 8 | in[1], drop = 1;
            if ((in[0] & 0xF0) == 0xF0)
            {
                if (have < 4 + len + 2)
                    break;
                if (crc16(in, 4 + len) == (unsigned)(in[4 + len] << 8 | in[5 + len]))
                {
                    if (!rate || (tcgetattr(slave, &raw) == 0 && cfgetospeed(&raw) == rate))
                        command(in[3], in + 4, len);
                    drop = 4 + len + 2;
                }
            }
            memmove(in, in + drop, have - drop);
            have -= drop;
        }
    }
}
