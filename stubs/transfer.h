/* Sends or receives exactly size bytes on socket s: 1 when all went through, 0 when the connection
   failed or closed first. Shared by both ends of the RPC framing (win32.c, printserver.c). */
#include <sys/socket.h>

static int transfer(int s, void *data, size_t size, int sending)
{
    for (size_t done = 0; done < size;) {
        ssize_t n = sending ? send(s, (char *)data + done, size - done, MSG_NOSIGNAL)
                            : recv(s, (char *)data + done, size - done, 0);
        if (n <= 0) return 0;
        done += n;
    }
    return 1;
}
