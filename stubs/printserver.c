/*
 * A stand-in for the print server, which these machines lack: printserver PORT STATION...
 * It listens on 127.0.0.1:PORT and keeps the set of registered stations named on its command line.
 * Operation 1, unregister, takes a station's name (an NDR conformant varying wide string), removes
 * that station and answers Success (0), or Failed (3) when the station is not registered. Any other
 * operation is answered with the fault RPC_S_PROCNUM_OUT_OF_RANGE (1745). It prints one line a call.
 *
 * Framing, as in win32.c, all numbers 4-byte little-endian:
 *   request: operation number, length of the NDR data, the NDR data
 *   reply:   status (0, or the fault), length of the NDR data, the NDR data
 */
#include <arpa/inet.h>
#include <stdint.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>
#include <sys/socket.h>
#include <unistd.h>
#include "transfer.h"

/* The station's name from the NDR string: maximum count, offset, actual count, UTF-16 characters
   with their terminator. Characters outside ASCII are kept as '?'. */
static int readStation(const unsigned char *data, uint32_t length, char *name, size_t size)
{
    uint32_t count;
    if (length < 12) return 0;
    memcpy(&count, data + 8, 4);
    if (count == 0 || count > (length - 12) / 2 || count > size) return 0;
    for (uint32_t i = 0; i < count; i++) {
        uint16_t c;
        memcpy(&c, data + 12 + 2 * i, 2);
        name[i] = c < 0x80 ? (char)c : '?';
    }
    name[count - 1] = 0;
    return 1;
}

int main(int argc, char **argv)
{
    if (argc < 2) {
        fprintf(stderr, "usage: printserver PORT STATION...\n");
        return 2;
    }
    setvbuf(stdout, NULL, _IOLBF, 0);
    int listener = socket(AF_INET, SOCK_STREAM, 0), on = 1;
    struct sockaddr_in address = { .sin_family = AF_INET, .sin_port = htons(atoi(argv[1])) };
    address.sin_addr.s_addr = htonl(INADDR_LOOPBACK);
    setsockopt(listener, SOL_SOCKET, SO_REUSEADDR, &on, sizeof on);
    if (bind(listener, (struct sockaddr *)&address, sizeof address) || listen(listener, 8)) {
        perror("printserver");
        return 1;
    }
    printf("listening on 127.0.0.1:%s with %d stations registered\n", argv[1], argc - 2);
    for (;;) {
        int s = accept(listener, NULL, NULL);
        uint32_t header[2];
        while (s >= 0 && transfer(s, header, 8, 0)) {
            unsigned char *data = malloc(header[1] ? header[1] : 1);
            char station[256];
            uint32_t reply[3] = { 0, 4, 0 };
            if (!data || !transfer(s, data, header[1], 0)) {
                free(data);
                break;
            }
            if (header[0] != 1) {
                printf("operation %u: not supported\n", header[0]);
                reply[0] = 1745;
                reply[1] = 0;
            } else if (!readStation(data, header[1], station, sizeof station)) {
                printf("unregister: bad data\n");
                reply[0] = 1783; /* RPC_X_BAD_STUB_DATA */
                reply[1] = 0;
            } else {
                int i = 2;
                while (i < argc && (!argv[i] || strcmp(argv[i], station))) i++;
                if (i < argc) {
                    argv[i] = NULL;
                    printf("unregister %s: done\n", station);
                } else {
                    printf("unregister %s: not registered\n", station);
                    reply[2] = 3;
                }
            }
            free(data);
            if (!transfer(s, reply, 8 + reply[1], 1)) break;
        }
        if (s >= 0) close(s);
    }
}
