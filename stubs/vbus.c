/*
 * Stand-in: the virtual vehicle bus (see vbus.h), shared by the adapter stand-ins in this folder.
 */
#include "vbus.h"

#include <dirent.h>
#include <errno.h>
#include <poll.h>
#include <pthread.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>
#include <sys/socket.h>
#include <sys/stat.h>
#include <sys/time.h>
#include <sys/un.h>
#include <unistd.h>

#define VBUS_WIRE_SIZE 14
#define VBUS_MAX_CLIENTS 256
#define VBUS_WAIT_MS 500

static char names[VBUS_MAX_CLIENTS][sizeof(((struct sockaddr_un *)0)->sun_path)];
/* Receivers whose full queue made a send wait VBUS_WAIT_MS in vain (they have stopped reading), guarded by lock. */
static char stalled[VBUS_MAX_CLIENTS][sizeof(((struct sockaddr_un *)0)->sun_path)];
static pthread_mutex_t lock = PTHREAD_MUTEX_INITIALIZER;

static const char *bus_dir(void)
{
    const char *dir = getenv("VBUS_DIR");
    return dir && *dir ? dir : "/tmp/vbus";
}

/* The index of name in stalled ("": of a free entry), or VBUS_MAX_CLIENTS; called with lock held. */
static int find_stalled(const char *name)
{
    int i;
    for (i = 0; i < VBUS_MAX_CLIENTS && strcmp(stalled[i], name) != 0; i++)
        ;
    return i;
}

int vbus_open(void)
{
    static int counter;
    struct sockaddr_un addr;
    struct timeval wait = { 0, VBUS_WAIT_MS * 1000 };
    int fd = socket(AF_UNIX, SOCK_DGRAM, 0);
    if (fd < 0)
        return -1;
    if (fd >= VBUS_MAX_CLIENTS)
    {
        close(fd);
        return -1;
    }
    mkdir(bus_dir(), 0777);
    memset(&addr, 0, sizeof(addr));
    addr.sun_family = AF_UNIX;
    snprintf(addr.sun_path, sizeof(addr.sun_path), "%s/%d.%d", bus_dir(), (int)getpid(), __sync_fetch_and_add(&counter, 1));
    unlink(addr.sun_path);
    if (bind(fd, (struct sockaddr *)&addr, sizeof(addr)) < 0)
    {
        close(fd);
        return -1;
    }
    strcpy(names[fd], addr.sun_path);
    setsockopt(fd, SOL_SOCKET, SO_SNDTIMEO, &wait, sizeof(wait));
    return fd;
}

int vbus_send(int client, const vbus_frame *frame)
{
    unsigned char wire[VBUS_WIRE_SIZE] = { 0 };
    struct sockaddr_un addr;
    struct dirent *entry;
    int i, full, sent;
    DIR *dir = opendir(bus_dir());
    if (!dir)
        return -1;
    wire[0] = frame->id & 0xFF;
    wire[1] = (frame->id >> 8) & 0xFF;
    wire[2] = (frame->id >> 16) & 0xFF;
    wire[3] = (frame->id >> 24) & 0xFF;
    wire[4] = frame->extended ? 1 : 0;
    wire[5] = frame->len > 8 ? 8 : frame->len;
    memcpy(wire + 6, frame->data, wire[5]);
    memset(&addr, 0, sizeof(addr));
    addr.sun_family = AF_UNIX;
    while ((entry = readdir(dir)) != NULL)
    {
        if (entry->d_name[0] == '.')
            continue;
        snprintf(addr.sun_path, sizeof(addr.sun_path), "%s/%s", bus_dir(), entry->d_name);
        if (strcmp(addr.sun_path, names[client]) == 0)
            continue;
        /* While a receiver's queue is full the sender waits, up to VBUS_WAIT_MS (SO_SNDTIMEO); a receiver that
           let that time pass loses frames, the sender not waiting, until it takes one again. A client that is
           gone leaves its name. */
        pthread_mutex_lock(&lock);
        i = find_stalled(addr.sun_path);
        pthread_mutex_unlock(&lock);
        while ((sent = sendto(client, wire, sizeof(wire), i < VBUS_MAX_CLIENTS ? MSG_DONTWAIT : 0,
                              (struct sockaddr *)&addr, sizeof(addr))) < 0 && errno == EINTR)
            ;
        full = sent < 0 && errno == EAGAIN;
        if (sent < 0 && (errno == ECONNREFUSED || errno == ENOENT))
            unlink(addr.sun_path);
        pthread_mutex_lock(&lock);
        if ((i = find_stalled(addr.sun_path)) < VBUS_MAX_CLIENTS && !full)
            stalled[i][0] = 0;
        else if (i == VBUS_MAX_CLIENTS && full && (i = find_stalled("")) < VBUS_MAX_CLIENTS)
            strcpy(stalled[i], addr.sun_path);
        pthread_mutex_unlock(&lock);
    }
    closedir(dir);
    return 0;
}

int vbus_recv(int client, vbus_frame *frame, int timeout_ms)
{
    unsigned char wire[VBUS_WIRE_SIZE];
    struct pollfd pfd = { client, POLLIN, 0 };
    int ready = poll(&pfd, 1, timeout_ms);
    if (ready <= 0)
        return ready < 0 && errno != EINTR ? -1 : 0;
    if (recv(client, wire, sizeof(wire), 0) != VBUS_WIRE_SIZE)
        return 0;
    frame->id = wire[0] | (wire[1] << 8) | (wire[2] << 16) | ((uint32_t)wire[3] << 24);
    frame->extended = wire[4];
    frame->len = wire[5];
    memcpy(frame->data, wire + 6, 8);
    return 1;
}

void vbus_close(int client)
{
    if (client < 0 || client >= VBUS_MAX_CLIENTS)
        return;
    unlink(names[client]);
    names[client][0] = 0;
    close(client);
}
