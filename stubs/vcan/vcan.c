/*
 * Stand-in for the SocketCAN adapters can_com3 and can_com4: this machine's kernel has no
 * CAN support (socket(PF_CAN, ...) fails with EAFNOSUPPORT), so the benchmark's own
 * SocketCanChannel and CanTxBatch run over this library instead of a real bus.
 *
 * Built as stubs/vcan/libc.so and found through LD_LIBRARY_PATH, it takes the calls that
 * .NET's DllImport("libc") makes. A CAN socket is a UDP socket on 127.0.0.1, bound to one of
 * the ports CANSTUB_PORT..CANSTUB_PORT+7 (default 29500): together they are the one bus that
 * every stand-in interface shares. A frame goes to every other port, no faster than the bit
 * rate lets it. Every call on any other fd goes to the kernel with syscall(2).
 *
 *   gcc -shared -fPIC -o stubs/vcan/libc.so stubs/vcan/vcan.c
 */
#define _GNU_SOURCE
#include <errno.h>
#include <netinet/in.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>
#include <sys/socket.h>
#include <sys/syscall.h>
#include <time.h>
#include <unistd.h>

#define PF_CAN_ 29
#define SOL_CAN_RAW_ 101
#define SIOCGIFINDEX_ 0x8933
#define BUS_PORTS 8
#define MAX_FD 1024

/* What a CAN socket knows: its port on the bus, its interface's bit rate and when the bus is
   free for its next frame. */
struct can_sock {
    int is_can;
    int port;
    long bitrate;
    struct timespec next;
};

static struct can_sock socks[MAX_FD];

static int is_can(int fd) { return fd >= 0 && fd < MAX_FD && socks[fd].is_can; }

static int base_port(void)
{
    const char *p = getenv("CANSTUB_PORT");
    return p ? atoi(p) : 29500;
}

/* Copies the name at 1-based position `index` of CANSTUB_IFACES into `name`; returns the
   position of `want` when it is given instead, 0 when there is none. */
static int iface(const char *want, int index, char name[16])
{
    const char *list = getenv("CANSTUB_IFACES");
    char buf[512];
    snprintf(buf, sizeof buf, "%s", list ? list : "can_com3 can_com4");
    int pos = 0;
    for (char *save, *tok = strtok_r(buf, " ", &save); tok; tok = strtok_r(NULL, " ", &save)) {
        pos++;
        if (want ? strcmp(tok, want) == 0 : pos == index) {
            if (name) snprintf(name, 16, "%s", tok);
            return pos;
        }
    }
    return 0;
}

/* The bit rate that the ip stand-in recorded for the interface, else 500000. */
static long recorded_bitrate(const char *name)
{
    const char *dir = getenv("CANSTUB_DIR");
    char path[512];
    snprintf(path, sizeof path, "%s/%s", dir ? dir : "/tmp/canstub", name);
    long rate = 0;
    FILE *f = fopen(path, "r");
    if (f) {
        if (fscanf(f, "%ld", &rate) != 1) rate = 0;
        fclose(f);
    }
    return rate > 0 ? rate : 500000;
}

int socket(int domain, int type, int protocol)
{
    if (domain != PF_CAN_) return syscall(SYS_socket, domain, type, protocol);
    int fd = syscall(SYS_socket, AF_INET, SOCK_DGRAM, 0);
    if (fd >= 0 && fd < MAX_FD) socks[fd] = (struct can_sock){ .is_can = 1 };
    /* A queue of some ten thousand frames (the default holds 256, about 50 ms at 500 kbit/s), so
       that a reader held up for a moment on a busy machine loses none. Only root may go
       above rmem_max; anyone else gets it capped there. */
    int queue = 1 << 22;
    if (fd >= 0 && syscall(SYS_setsockopt, fd, SOL_SOCKET, SO_RCVBUFFORCE, &queue, sizeof queue) < 0)
        syscall(SYS_setsockopt, fd, SOL_SOCKET, SO_RCVBUF, &queue, sizeof queue);
    return fd;
}

int ioctl(int fd, unsigned long request, void *arg)
{
    if (!is_can(fd) || (unsigned int)request != SIOCGIFINDEX_)
        return syscall(SYS_ioctl, fd, request, arg);
    int index = iface((const char *)arg, 0, NULL);
    if (index == 0) {
        errno = ENODEV;
        return -1;
    }
    memcpy((char *)arg + 16, &index, sizeof index);
    return 0;
}

int bind(int fd, const struct sockaddr *addr, socklen_t len)
{
    if (!is_can(fd)) return syscall(SYS_bind, fd, addr, len);
    int index;
    char name[16];
    memcpy(&index, (const char *)addr + 4, sizeof index);
    if (!iface(NULL, index, name)) {
        errno = ENODEV;
        return -1;
    }
    socks[fd].bitrate = recorded_bitrate(name);
    struct sockaddr_in in = { .sin_family = AF_INET, .sin_addr.s_addr = htonl(INADDR_LOOPBACK) };
    int base = base_port();
    for (int port = base; port < base + BUS_PORTS; port++) {
        in.sin_port = htons(port);
        if (syscall(SYS_bind, fd, &in, sizeof in) == 0) {
            socks[fd].port = port;
            return 0;
        }
    }
    return -1;
}

int setsockopt(int fd, int level, int name, const void *value, socklen_t len)
{
    /* The stand-in bus raises no error frames, so the CAN_RAW filters have nothing to do. */
    if (is_can(fd) && level == SOL_CAN_RAW_) return 0;
    return syscall(SYS_setsockopt, fd, level, name, value, len);
}

/* Waits for the frame's slot on the bus (47 + 8 x DLC bits at the bit rate), then hands it to
   every other port. */
static void put_on_bus(int fd, const unsigned char *frame, size_t len)
{
    struct can_sock *s = &socks[fd];
    struct timespec now;
    clock_gettime(CLOCK_MONOTONIC, &now);
    if (now.tv_sec > s->next.tv_sec || (now.tv_sec == s->next.tv_sec && now.tv_nsec > s->next.tv_nsec))
        s->next = now;
    else
        while (clock_nanosleep(CLOCK_MONOTONIC, TIMER_ABSTIME, &s->next, NULL) == EINTR) {}

    struct sockaddr_in to = { .sin_family = AF_INET, .sin_addr.s_addr = htonl(INADDR_LOOPBACK) };
    int base = base_port();
    for (int port = base; port < base + BUS_PORTS; port++) {
        if (port == s->port) continue;
        to.sin_port = htons(port);
        syscall(SYS_sendto, fd, frame, len, 0, &to, sizeof to);
    }

    long bits = 47 + 8L * frame[4];
    s->next.tv_nsec += bits * 1000000000L / s->bitrate;
    s->next.tv_sec += s->next.tv_nsec / 1000000000L;
    s->next.tv_nsec %= 1000000000L;
}

ssize_t write(int fd, const void *buf, size_t count)
{
    if (!is_can(fd)) return syscall(SYS_write, fd, buf, count);
    put_on_bus(fd, buf, count);
    return count;
}

int sendmmsg(int fd, struct mmsghdr *vec, unsigned int n, int flags)
{
    if (!is_can(fd)) return syscall(SYS_sendmmsg, fd, vec, n, flags);
    for (unsigned int i = 0; i < n; i++) {
        put_on_bus(fd, vec[i].msg_hdr.msg_iov[0].iov_base, 16);
        vec[i].msg_len = 16;
    }
    return n;
}

int close(int fd)
{
    if (is_can(fd)) socks[fd].is_can = 0;
    return syscall(SYS_close, fd);
}
