/* Stand-in for the FTDI D2XX driver (FTD2XX.dll): the FT_* functions that CommFTDI (001) and
 * FtdiDevice (004) call, served over serial ttys in raw mode. The devices are named by the
 * environment variable FTD2XX_DEVICES="SERIAL|DESCRIPTION|/path/to/tty;..."; each is listed with
 * device id 0x04038960. Handles are small integers (1, 2, ...), so they fit both a 32-bit handle
 * and a pointer-sized one. Timeouts are in ms, 0 waits without end, as in the driver. */
#include <errno.h>
#include <fcntl.h>
#include <poll.h>
#include <pthread.h>
#include <stdint.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>
#include <sys/ioctl.h>
#include <termios.h>
#include <time.h>
#include <unistd.h>

typedef uint32_t DWORD;
typedef uint32_t FT_HANDLE;

enum { FT_OK, FT_INVALID_HANDLE, FT_DEVICE_NOT_FOUND, FT_DEVICE_NOT_OPENED, FT_IO_ERROR,
       FT_INSUFFICIENT_RESOURCES, FT_INVALID_PARAMETER };

#define FT_OPEN_BY_SERIAL_NUMBER 1
#define FT_OPEN_BY_DESCRIPTION 2
#define FT_PURGE_RX 1
#define FT_PURGE_TX 2
#define FT_FLAGS_OPENED 1
#define FT_DEVICE_232R 5
#define DEVICE_ID 0x04038960u
#define MAX_DEV 16

struct dev { char serial[16], desc[64], path[256]; };
struct port { int fd; char path[256]; DWORD rto, wto; };

static struct port ports[MAX_DEV];
static pthread_mutex_t lock = PTHREAD_MUTEX_INITIALIZER;

/* Reads FTD2XX_DEVICES into devs; returns the count. */
static int list_devices(struct dev *devs)
{
    const char *env = getenv("FTD2XX_DEVICES");
    int n = 0;
    if (!env) return 0;
    char *copy = strdup(env), *save = NULL;
    for (char *e = strtok_r(copy, ";", &save); e && n < MAX_DEV; e = strtok_r(NULL, ";", &save)) {
        char *bar1 = strchr(e, '|'), *bar2 = bar1 ? strchr(bar1 + 1, '|') : NULL;
        if (!bar2) continue;
        *bar1 = *bar2 = 0;
        snprintf(devs[n].serial, sizeof devs[n].serial, "%s", e);
        snprintf(devs[n].desc, sizeof devs[n].desc, "%s", bar1 + 1);
        snprintf(devs[n].path, sizeof devs[n].path, "%s", bar2 + 1);
        n++;
    }
    free(copy);
    return n;
}

static struct port *get(FT_HANDLE h)
{
    return h >= 1 && h <= MAX_DEV && ports[h - 1].fd > 0 ? &ports[h - 1] : NULL;
}

static FT_HANDLE find_open(const char *path)
{
    for (int i = 0; i < MAX_DEV; i++)
        if (ports[i].fd > 0 && strcmp(ports[i].path, path) == 0) return i + 1;
    return 0;
}

static long long now_ms(void)
{
    struct timespec t;
    clock_gettime(CLOCK_MONOTONIC, &t);
    return t.tv_sec * 1000LL + t.tv_nsec / 1000000;
}

/* Waits for the fd to become ready for events until the deadline (-1: no deadline). */
static int wait_fd(int fd, short events, long long deadline)
{
    struct pollfd p = { fd, events, 0 };
    int left = deadline < 0 ? -1 : (int)(deadline - now_ms());
    if (deadline >= 0 && left < 0) left = 0;
    int r = poll(&p, 1, left);
    return r < 0 && errno == EINTR ? 0 : r;
}

DWORD FT_CreateDeviceInfoList(DWORD *num)
{
    struct dev devs[MAX_DEV];
    *num = list_devices(devs);
    return FT_OK;
}

DWORD FT_GetDeviceInfoDetail(DWORD index, DWORD *flags, DWORD *type, DWORD *id, DWORD *locid,
                             char *serial, char *desc, FT_HANDLE *handle)
{
    struct dev devs[MAX_DEV];
    if (index >= (DWORD)list_devices(devs)) return FT_DEVICE_NOT_FOUND;
    pthread_mutex_lock(&lock);
    FT_HANDLE h = find_open(devs[index].path);
    pthread_mutex_unlock(&lock);
    *flags = h ? FT_FLAGS_OPENED : 0;
    *type = FT_DEVICE_232R;
    *id = DEVICE_ID;
    *locid = index + 1;
    strcpy(serial, devs[index].serial);
    strcpy(desc, devs[index].desc);
    *handle = h;
    return FT_OK;
}

DWORD FT_OpenEx(const char *arg, DWORD flags, FT_HANDLE *handle)
{
    struct dev devs[MAX_DEV];
    int n = list_devices(devs), i, slot;
    for (i = 0; i < n; i++)
        if (((flags & FT_OPEN_BY_SERIAL_NUMBER) && strcmp(arg, devs[i].serial) == 0)
            || ((flags & FT_OPEN_BY_DESCRIPTION) && strcmp(arg, devs[i].desc) == 0)) break;
    if (i == n) return FT_DEVICE_NOT_FOUND;
    pthread_mutex_lock(&lock);
    for (slot = 0; slot < MAX_DEV && ports[slot].fd > 0; slot++) { }
    DWORD rc = find_open(devs[i].path) ? FT_DEVICE_NOT_OPENED
             : slot == MAX_DEV ? FT_INSUFFICIENT_RESOURCES : FT_OK;
    int fd = rc == FT_OK ? open(devs[i].path, O_RDWR | O_NOCTTY | O_NONBLOCK) : -1;
    struct termios t;
    if (rc == FT_OK && (fd < 0 || tcgetattr(fd, &t) != 0)) rc = FT_DEVICE_NOT_OPENED;
    if (rc == FT_OK) {
        cfmakeraw(&t);
        cfsetspeed(&t, B9600);
        t.c_cflag |= CLOCAL | CREAD;
        tcsetattr(fd, TCSANOW, &t);
        ports[slot] = (struct port){ fd, "", 0, 0 };
        strcpy(ports[slot].path, devs[i].path);
        *handle = slot + 1;
    } else if (fd >= 0) {
        close(fd);
    }
    pthread_mutex_unlock(&lock);
    return rc;
}

DWORD FT_Close(FT_HANDLE h)
{
    pthread_mutex_lock(&lock);
    struct port *p = get(h);
    if (p) { close(p->fd); p->fd = 0; p->path[0] = 0; }
    pthread_mutex_unlock(&lock);
    return p ? FT_OK : FT_INVALID_HANDLE;
}

DWORD FT_SetTimeouts(FT_HANDLE h, DWORD read_ms, DWORD write_ms)
{
    struct port *p = get(h);
    if (!p) return FT_INVALID_HANDLE;
    p->rto = read_ms;
    p->wto = write_ms;
    return FT_OK;
}

/* The latency timer and USB transfer sizes shape USB transfers, which a tty has not. */
DWORD FT_SetLatencyTimer(FT_HANDLE h, unsigned char ms)
{
    return get(h) ? FT_OK : FT_INVALID_HANDLE;
}

DWORD FT_SetUSBParameters(FT_HANDLE h, DWORD in_size, DWORD out_size)
{
    return get(h) ? FT_OK : FT_INVALID_HANDLE;
}

/* Reads until count bytes came or the read timeout ran out; FT_OK either way. */
DWORD FT_Read(FT_HANDLE h, void *buf, DWORD count, DWORD *got)
{
    struct port *p = get(h);
    if (!p) return FT_INVALID_HANDLE;
    long long deadline = p->rto ? now_ms() + p->rto : -1;
    *got = 0;
    while (*got < count) {
        ssize_t r = read(p->fd, (char *)buf + *got, count - *got);
        if (r > 0) { *got += r; continue; }
        if (r < 0 && errno != EAGAIN && errno != EINTR) return FT_IO_ERROR;
        if (deadline >= 0 && now_ms() >= deadline) break;
        if (wait_fd(p->fd, POLLIN, deadline) < 0) return FT_IO_ERROR;
    }
    return FT_OK;
}

/* Writes until count bytes went or the write timeout ran out; FT_OK either way. */
DWORD FT_Write(FT_HANDLE h, void *buf, DWORD count, DWORD *sent)
{
    struct port *p = get(h);
    if (!p) return FT_INVALID_HANDLE;
    long long deadline = p->wto ? now_ms() + p->wto : -1;
    *sent = 0;
    while (*sent < count) {
        ssize_t r = write(p->fd, (char *)buf + *sent, count - *sent);
        if (r > 0) { *sent += r; continue; }
        if (r < 0 && errno != EAGAIN && errno != EINTR) return FT_IO_ERROR;
        if (deadline >= 0 && now_ms() >= deadline) break;
        if (wait_fd(p->fd, POLLOUT, deadline) < 0) return FT_IO_ERROR;
    }
    return FT_OK;
}

DWORD FT_GetQueueStatus(FT_HANDLE h, DWORD *rx)
{
    struct port *p = get(h);
    int n = 0;
    if (!p) return FT_INVALID_HANDLE;
    if (ioctl(p->fd, FIONREAD, &n) != 0) return FT_IO_ERROR;
    *rx = n;
    return FT_OK;
}

DWORD FT_GetStatus(FT_HANDLE h, DWORD *rx, DWORD *tx, DWORD *events)
{
    struct port *p = get(h);
    int n = 0;
    if (!p) return FT_INVALID_HANDLE;
    DWORD rc = FT_GetQueueStatus(h, rx);
    if (rc != FT_OK) return rc;
    if (ioctl(p->fd, TIOCOUTQ, &n) != 0) n = 0;
    *tx = n;
    *events = 0;
    return FT_OK;
}

DWORD FT_Purge(FT_HANDLE h, DWORD mask)
{
    struct port *p = get(h);
    if (!p) return FT_INVALID_HANDLE;
    if ((mask & FT_PURGE_RX) && tcflush(p->fd, TCIFLUSH) != 0) return FT_IO_ERROR;
    if ((mask & FT_PURGE_TX) && tcflush(p->fd, TCOFLUSH) != 0) return FT_IO_ERROR;
    return FT_OK;
}
