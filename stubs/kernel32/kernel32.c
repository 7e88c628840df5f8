/*
 * Stand-in for kernel32 on Linux: the functions that Valtatia.Serial's NativeMethods declares,
 * and only those, over a tty with termios. The handle is the file descriptor. Every failure
 * sets errno to the Windows error code, which the runtime reads as the last Win32 error.
 */
#include <errno.h>
#include <fcntl.h>
#include <poll.h>
#include <pthread.h>
#include <stdint.h>
#include <stdio.h>
#include <string.h>
#include <sys/file.h>
#include <sys/ioctl.h>
#include <sys/stat.h>
#include <sys/sysmacros.h>
#include <termios.h>
#include <unistd.h>

typedef int32_t BOOL;
#define MAXDWORD 0xFFFFFFFFu
#define MAX_HANDLES 65536
#define FILE_FLAG_OVERLAPPED 0x40000000u

typedef struct
{
    uint32_t DCBlength, BaudRate, Flags;
    uint16_t wReserved, XonLim, XoffLim;
    uint8_t ByteSize, Parity, StopBits;
    char XonChar, XoffChar, ErrorChar, EofChar, EvtChar;
    uint16_t wReserved1;
} DCB;

typedef struct
{
    uint16_t wPacketLength, wPacketVersion;
    uint32_t dwServiceMask, dwReserved1, dwMaxTxQueue, dwMaxRxQueue, dwMaxBaud, dwProvSubType,
        dwProvCapabilities, dwSettableParams, dwSettableBaud;
    uint16_t wSettableData, wSettableStopParity;
    uint32_t dwCurrentTxQueue, dwCurrentRxQueue, dwProvSpec1, dwProvSpec2;
    uint16_t wcProvChar[1];
} COMMPROP;

typedef struct
{
    uint32_t ReadIntervalTimeout, ReadTotalTimeoutMultiplier, ReadTotalTimeoutConstant,
        WriteTotalTimeoutMultiplier, WriteTotalTimeoutConstant;
} COMMTIMEOUTS;

typedef struct
{
    uint32_t Flags, cbInQue, cbOutQue;
} COMSTAT;

typedef struct
{
    uintptr_t Internal, InternalHigh;
    uint32_t Offset, OffsetHigh;
    void *hEvent;
} OVERLAPPED;

/* DCB flag bits: fBinary, fParity, fOutxCtsFlow, fDtrControl (2 bits), fOutX, fInX, fRtsControl (2 bits). */
#define F_BINARY 0
#define F_PARITY 1
#define F_OUTX_CTS 2
#define F_DTR 4
#define F_OUTX 8
#define F_INX 9
#define F_RTS 12

/* The Windows code for each errno; the first row of a code is the errno FormatMessage describes. */
static const int errors[][2] = { { 2, ENOENT }, { 5, EACCES }, { 5, EBUSY }, { 6, EBADF }, { 87, EINVAL }, { 31, EIO } };
#define ERROR_COUNT (sizeof(errors) / sizeof(errors[0]))

/* The termios rates, the highest last. */
static const struct { uint32_t rate; speed_t speed; } rates[] = {
    { 50, B50 }, { 75, B75 }, { 110, B110 }, { 134, B134 }, { 150, B150 }, { 200, B200 },
    { 300, B300 }, { 600, B600 }, { 1200, B1200 }, { 1800, B1800 }, { 2400, B2400 },
    { 4800, B4800 }, { 9600, B9600 }, { 19200, B19200 }, { 38400, B38400 }, { 57600, B57600 },
    { 115200, B115200 }, { 230400, B230400 }, { 460800, B460800 }, { 500000, B500000 },
    { 576000, B576000 }, { 921600, B921600 }, { 1000000, B1000000 }, { 1152000, B1152000 },
    { 1500000, B1500000 }, { 2000000, B2000000 }, { 2500000, B2500000 }, { 3000000, B3000000 },
    { 3500000, B3500000 }, { 4000000, B4000000 }
};
#define RATE_COUNT (sizeof(rates) / sizeof(rates[0]))

static COMMTIMEOUTS timeouts[MAX_HANDLES];
/* Whether each handle was opened with FILE_FLAG_OVERLAPPED. */
static uint8_t overlapped[MAX_HANDLES];
/* As on Windows, ReadFile and WriteFile on a handle opened without FILE_FLAG_OVERLAPPED run one at
 * a time: a read that waits holds up a write on the same handle. */
static pthread_mutex_t io_locks[MAX_HANDLES] = { [0 ... MAX_HANDLES - 1] = PTHREAD_MUTEX_INITIALIZER };

/* Sets errno to the Windows code for the errno e, 31 where it has none, and returns FALSE. */
static BOOL fail(int e)
{
    errno = 31;
    for (size_t i = 0; i < ERROR_COUNT; i++)
    {
        if (errors[i][1] == e)
        {
            errno = errors[i][0];
            break;
        }
    }
    return 0;
}

/* Checks that the handle is an open descriptor that the table of timeouts can hold. */
static BOOL valid(intptr_t h)
{
    return h >= 0 && h < MAX_HANDLES && fcntl((int)h, F_GETFD) != -1;
}

static uint32_t get_flag(const DCB *dcb, int bit, uint32_t mask)
{
    return (dcb->Flags >> bit) & mask;
}

intptr_t CreateFile(const char *name, uint32_t access, uint32_t share, void *security, uint32_t creation, uint32_t flags, void *template_file)
{
    char path[4096];
    if (strncmp(name, "\\\\.\\", 4) == 0)
    {
        name += 4;
    }
    snprintf(path, sizeof(path), strchr(name, '/') ? "%s" : "/dev/%s", name);
    int fd = open(path, O_RDWR | O_NOCTTY);
    if (fd < 0)
    {
        fail(errno);
        return -1;
    }
    if (fd >= MAX_HANDLES)
    {
        close(fd);
        fail(EBADF);
        return -1;
    }
    /* Share mode 0 keeps the port to this handle: another open fails with access denied. */
    if (share == 0 && flock(fd, LOCK_EX | LOCK_NB) != 0)
    {
        close(fd);
        fail(EACCES);
        return -1;
    }
    overlapped[fd] = (flags & FILE_FLAG_OVERLAPPED) != 0;
    return fd;
}

BOOL SetCommTimeouts(intptr_t h, const COMMTIMEOUTS *t)
{
    if (!valid(h))
    {
        return fail(EBADF);
    }
    timeouts[h] = *t;
    return 1;
}

BOOL GetCommProperties(intptr_t h, COMMPROP *p)
{
    if (!valid(h))
    {
        return fail(EBADF);
    }
    memset(p, 0, sizeof(*p));
    p->wPacketLength = sizeof(*p);
    p->dwMaxBaud = rates[RATE_COUNT - 1].rate;
    p->dwCurrentRxQueue = 4096;
    return 1;
}

BOOL GetCommState(intptr_t h, DCB *dcb)
{
    struct termios tio;
    if (tcgetattr((int)h, &tio) != 0)
    {
        return fail(errno);
    }
    memset(dcb, 0, sizeof(*dcb));
    dcb->DCBlength = sizeof(*dcb);
    speed_t speed = cfgetospeed(&tio);
    for (size_t i = 0; i < RATE_COUNT; i++)
    {
        if (rates[i].speed == speed)
        {
            dcb->BaudRate = rates[i].rate;
        }
    }
    tcflag_t size = tio.c_cflag & CSIZE;
    dcb->ByteSize = size == CS5 ? 5 : size == CS6 ? 6 : size == CS7 ? 7 : 8;
    if (tio.c_cflag & PARENB)
    {
        dcb->Parity = (tio.c_cflag & CMSPAR) ? ((tio.c_cflag & PARODD) ? 3 : 4) : ((tio.c_cflag & PARODD) ? 1 : 2);
    }
    dcb->StopBits = (tio.c_cflag & CSTOPB) ? 2 : 0;
    /* CRTSCTS reads back as RTS handshake (2) with CTS output flow. */
    dcb->Flags = 1u << F_BINARY
        | ((tio.c_iflag & INPCK) ? 1u << F_PARITY : 0)
        | ((tio.c_iflag & IXON) ? 1u << F_OUTX : 0)
        | ((tio.c_iflag & IXOFF) ? 1u << F_INX : 0)
        | ((tio.c_cflag & CRTSCTS) ? (2u << F_RTS) | (1u << F_OUTX_CTS) : 0);
    dcb->XonChar = tio.c_cc[VSTART];
    dcb->XoffChar = tio.c_cc[VSTOP];
    return 1;
}

/* A pseudo-terminal, such as each end of the null modem, carries bytes, not bits: the kernel keeps
 * it at 8 data bits without parity, and glibc's tcsetattr reports that as EINVAL. */
static BOOL pseudo_terminal(intptr_t h)
{
    struct stat st;
    return fstat((int)h, &st) == 0 && major(st.st_rdev) >= 136 && major(st.st_rdev) <= 143;
}

BOOL SetCommState(intptr_t h, const DCB *dcb)
{
    static const tcflag_t sizes[] = { CS5, CS6, CS7, CS8 };
    static const tcflag_t parities[] = { 0, PARENB | PARODD, PARENB, PARENB | PARODD | CMSPAR, PARENB | CMSPAR };
    struct termios tio;
    size_t i = 0;
    while (i < RATE_COUNT && rates[i].rate != dcb->BaudRate)
    {
        i++;
    }
    if (i == RATE_COUNT || dcb->ByteSize < 5 || dcb->ByteSize > 8 || dcb->Parity > 4 || dcb->StopBits > 2)
    {
        return fail(EINVAL);
    }
    if (tcgetattr((int)h, &tio) != 0)
    {
        return fail(errno);
    }
    cfmakeraw(&tio);
    tio.c_cflag &= ~(CSIZE | PARENB | PARODD | CMSPAR | CSTOPB | CRTSCTS);
    tio.c_cflag |= CLOCAL | CREAD | sizes[dcb->ByteSize - 5] | parities[dcb->Parity];
    tio.c_cflag |= dcb->StopBits != 0 ? CSTOPB : 0;
    tio.c_cflag |= get_flag(dcb, F_RTS, 3) == 2 ? CRTSCTS : 0;
    tio.c_iflag &= ~(INPCK | IXON | IXOFF);
    tio.c_iflag |= (get_flag(dcb, F_PARITY, 1) ? INPCK : 0) | (get_flag(dcb, F_OUTX, 1) ? IXON : 0) | (get_flag(dcb, F_INX, 1) ? IXOFF : 0);
    tio.c_cc[VSTART] = dcb->XonChar;
    tio.c_cc[VSTOP] = dcb->XoffChar;
    tio.c_cc[VMIN] = 1;
    tio.c_cc[VTIME] = 0;
    cfsetispeed(&tio, rates[i].speed);
    cfsetospeed(&tio, rates[i].speed);
    if (tcsetattr((int)h, TCSANOW, &tio) != 0 && !(errno == EINVAL && pseudo_terminal(h)))
    {
        return fail(errno);
    }
    /* DTR follows fDtrControl where the tty has modem lines; a pty has none. */
    int dtr = TIOCM_DTR;
    ioctl((int)h, get_flag(dcb, F_DTR, 3) ? TIOCMBIS : TIOCMBIC, &dtr);
    return 1;
}

BOOL ClearCommError(intptr_t h, uint32_t errors_word, COMSTAT *stat)
{
    int in = 0, out = 0;
    if (ioctl((int)h, FIONREAD, &in) != 0 || ioctl((int)h, TIOCOUTQ, &out) != 0)
    {
        return fail(errno);
    }
    stat->Flags = 0;
    stat->cbInQue = in;
    stat->cbOutQue = out;
    return 1;
}

BOOL FlushFileBuffers(intptr_t h)
{
    if (tcdrain((int)h) != 0)
    {
        return fail(errno);
    }
    return 1;
}

/* Waits up to ms milliseconds (-1: no limit) for the events; 1 when they came, 0 when not. */
static int wait_for(intptr_t h, short events, int ms)
{
    struct pollfd p = { (int)h, events, 0 };
    int n;
    while ((n = poll(&p, 1, ms)) < 0 && errno == EINTR)
    {
    }
    return n;
}

/* The I/O completes before the call returns, which Windows also allows on a handle opened with
 * FILE_FLAG_OVERLAPPED; with an OVERLAPPED the count also goes into its InternalHigh. Unlocks the
 * handle that ReadFile or WriteFile locked. */
static BOOL complete(intptr_t h, ssize_t n, int32_t *count, OVERLAPPED *ov)
{
    if (!overlapped[h])
    {
        pthread_mutex_unlock(&io_locks[h]);
    }
    if (n < 0)
    {
        *count = 0;
        return fail(errno);
    }
    *count = (int32_t)n;
    if (ov != NULL)
    {
        ov->InternalHigh = (uintptr_t)n;
    }
    return 1;
}

BOOL ReadFile(intptr_t h, void *buffer, int32_t size, int32_t *count, OVERLAPPED *ov)
{
    if (!valid(h))
    {
        *count = 0;
        return fail(EBADF);
    }
    /* Interval MAXDWORD with both totals 0 returns what is queued; with the multiplier MAXDWORD
     * too it waits up to the constant for the first byte, 0xFFFFFFFE meaning no limit. */
    const COMMTIMEOUTS *t = &timeouts[h];
    if (!overlapped[h])
    {
        pthread_mutex_lock(&io_locks[h]);
    }
    int ms = t->ReadTotalTimeoutMultiplier == 0 && t->ReadTotalTimeoutConstant == 0 ? 0
        : t->ReadTotalTimeoutConstant == MAXDWORD - 1 ? -1 : (int)t->ReadTotalTimeoutConstant;
    int ready = wait_for(h, POLLIN, ms);
    return complete(h, ready > 0 ? read((int)h, buffer, size) : ready, count, ov);
}

BOOL WriteFile(intptr_t h, const void *buffer, int32_t size, int32_t *count, OVERLAPPED *ov)
{
    if (!valid(h))
    {
        *count = 0;
        return fail(EBADF);
    }
    /* Waits up to WriteTotalTimeoutConstant for room, 0 meaning no limit; a timeout writes nothing. */
    int ms = timeouts[h].WriteTotalTimeoutConstant == 0 ? -1 : (int)timeouts[h].WriteTotalTimeoutConstant;
    if (!overlapped[h])
    {
        pthread_mutex_lock(&io_locks[h]);
    }
    int ready = wait_for(h, POLLOUT, ms);
    return complete(h, ready > 0 ? write((int)h, buffer, size) : ready, count, ov);
}

BOOL GetOverlappedResult(intptr_t h, const OVERLAPPED *ov, int32_t *count, BOOL wait)
{
    *count = (int32_t)ov->InternalHigh;
    return 1;
}

/* Nothing is ever pending, so there is nothing to cancel: ERROR_NOT_FOUND. */
BOOL CancelIoEx(intptr_t h, const OVERLAPPED *ov)
{
    errno = 1168;
    return 0;
}

int32_t FormatMessage(uint32_t flags, const void *source, int32_t code, int32_t language, char *buffer, int32_t size, void *arguments)
{
    for (size_t i = 0; i < ERROR_COUNT; i++)
    {
        if (errors[i][0] == code)
        {
            const char *text = strerror(errors[i][1]);
            size_t length = strlen(text);
            if (length + 1 > (size_t)size)
            {
                errno = 122;
                return 0;
            }
            memcpy(buffer, text, length + 1);
            return (int32_t)length;
        }
    }
    errno = 317;
    return 0;
}
