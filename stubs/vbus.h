/*
 * Stand-in: the virtual vehicle bus. No adapter or vehicle exists on these machines; this is the one
 * CAN bus that the adapter stand-ins (RP1210, J2534, SmartLink) share across the processes of this
 * machine. Each client is a datagram socket in one folder (VBUS_DIR, else /tmp/vbus); a frame sent by
 * a client reaches every other client, never the sender.
 *
 * A frame on the bus: CAN id (11 or 29 bit), extended flag, length and up to 8 data bytes,
 * sent as 14 bytes: id (4 bytes, little endian), extended (0/1), length, data[8].
 */
#ifndef VBUS_H
#define VBUS_H

#include <stdint.h>

typedef struct
{
    uint32_t id;
    uint8_t extended;
    uint8_t len;
    uint8_t data[8];
} vbus_frame;

/* Joins the bus; returns a client handle (>= 0), or -1. */
int vbus_open(void);
/* Sends a frame to every other client, waiting a while for room at one that is slow to read; returns 0, or -1. */
int vbus_send(int client, const vbus_frame *frame);
/* Waits up to timeout_ms (0: returns at once) for a frame; returns 1 with a frame, 0 on timeout, -1 on error. */
int vbus_recv(int client, vbus_frame *frame, int timeout_ms);
/* Leaves the bus. */
void vbus_close(int client);

#endif
