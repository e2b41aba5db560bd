/*
 * Stand-in for the logger device reached through kernel32's CreateFile/DeviceIoControl, for running the
 * program's Device/ScsiDevice code under Mono on Linux. Mono maps kernel32.dll to its own process, so this
 * library is reached by LD_PRELOAD=<absolute path>/libkernel32.so. One logger is kept in memory; Set commands
 * change a pending config that WriteToEeprom stores, and GetCurrentConfig reports the stored one.
 * LOGGER_SERIAL and LOGGER_NAME override the initial serial number and name.
 * Build: gcc -shared -fPIC -o libkernel32.so kernel32.c
 */
#include <errno.h>
#include <pthread.h>
#include <stddef.h>
#include <stdint.h>
#include <stdlib.h>
#include <string.h>
#include <time.h>

#define HANDLE ((intptr_t)0x4c4f4700) /* never an fd, so Mono's own close of it is a harmless no-op */

typedef struct {
    uint16_t Length;
    uint8_t ScsiStatus, PathId, TargetId, Lun, CdbLength, SenseInfoLength, DataIn;
    uint32_t DataTransferLength, TimeOutValue;
    intptr_t DataBuffer; /* offset of the data from the start of the buffer */
    uint32_t SenseInfoOffset;
    uint8_t Cdb[16];
} Spt;

typedef struct __attribute__((packed)) {
    uint8_t ErrorCode;
    char DeviceName[32], SerialNumber[9];
    uint32_t FirmwareVersionMajor, FirmwareVersionMinor;
    char FirmwareVersionSvnRevision[16], BuildDateTime[24];
    int32_t BatteryUpdateInterval, MeasurementInterval, MenuInactivityTimeout, AlarmDelay, AlarmInsensitiveDelay,
        IrSampleInterval, AlarmTemperatureMin, AlarmTemperatureMax, AlarmHumidityMin, AlarmHumidityMax, LcdContrast;
    uint32_t TemperatureUnit;
} Config;

typedef struct __attribute__((packed)) {
    uint8_t ErrorCode;
    uint32_t BatteryState;
    uint16_t Year;
    uint8_t Month, Day, Hour, Minutes, Seconds;
} State;

_Static_assert(sizeof(Spt) == 56 && sizeof(Config) == 138 && sizeof(State) == 12, "layout of the C# structs");

/* Int32 setters 0x03..0x0e, in operation order. */
static const size_t int_field[] = {
    offsetof(Config, BatteryUpdateInterval), offsetof(Config, MeasurementInterval),
    offsetof(Config, MenuInactivityTimeout), offsetof(Config, AlarmInsensitiveDelay), offsetof(Config, AlarmDelay),
    offsetof(Config, IrSampleInterval), offsetof(Config, AlarmTemperatureMin), offsetof(Config, AlarmTemperatureMax),
    offsetof(Config, AlarmHumidityMin), offsetof(Config, AlarmHumidityMax), offsetof(Config, LcdContrast),
    offsetof(Config, TemperatureUnit)};

static Config stored = {
    0, "Logger", "10000001", 1, 4, "1234", "2014-03-01 12:00:00",
    3600, 300, 30, 0, 0, INT32_MAX, 0, 999, 0, 999, 0, 0};
static Config pending;
static time_t clock_offset; /* device clock minus system clock, in seconds */
static int ready;
static pthread_mutex_t lock = PTHREAD_MUTEX_INITIALIZER;

/* lpFileName arrives as UTF-8 from Mono on Linux; UTF-16 is accepted too. Only \\.\<drive> opens. */
intptr_t CreateFile(const char *name, uint32_t access, int32_t share, void *sa, int32_t mode, int32_t flags, void *tmpl)
{
    int w = name && name[0] && !name[1] ? 2 : 1;
    if (!name || name[0] != '\\' || name[w] != '\\' || name[2 * w] != '.' || name[3 * w] != '\\') {
        errno = 2; /* ERROR_FILE_NOT_FOUND */
        return -1;
    }
    pthread_mutex_lock(&lock);
    if (!ready) {
        const char *s = getenv("LOGGER_SERIAL"), *n = getenv("LOGGER_NAME");
        if (s)
            strncpy(stored.SerialNumber, s, sizeof stored.SerialNumber);
        if (n)
            strncpy(stored.DeviceName, n, sizeof stored.DeviceName);
        pending = stored;
        ready = 1;
    }
    pthread_mutex_unlock(&lock);
    return HANDLE;
}

/* Device error code: 0 OK, 1 unknown command, 2 invalid value. */
static uint8_t run(const uint8_t *cdb, uint8_t *data)
{
    const uint8_t *arg = cdb + 2;
    uint8_t op = cdb[1];
    int32_t v;
    if (cdb[0] != 0x55)
        return 1;
    if (op == 0x01 || op == 0x10) {
        memcpy(pending.DeviceName + (op == 0x10 ? 14 : 0), arg, 14);
    } else if (op == 0x02) {
        memcpy(pending.SerialNumber, arg, 9);
    } else if (op >= 0x03 && op <= 0x0e) {
        memcpy(&v, arg, 4);
        if (op == 0x0e && (uint32_t)v > 1)
            return 2;
        memcpy((char *)&pending + int_field[op - 3], &v, 4);
    } else if (op == 0x0f) {
        struct tm t = {0}, u;
        uint16_t year;
        memcpy(&year, arg, 2);
        t.tm_year = year - 1900, t.tm_mon = arg[2] - 1, t.tm_mday = arg[3];
        t.tm_hour = arg[4], t.tm_min = arg[5], t.tm_sec = arg[6];
        u = t;
        time_t when = timegm(&u);
        if (u.tm_year != t.tm_year || u.tm_mon != t.tm_mon || u.tm_mday != t.tm_mday || u.tm_hour != t.tm_hour
            || u.tm_min != t.tm_min || u.tm_sec != t.tm_sec)
            return 2;
        clock_offset = when - time(NULL);
    } else if (op == 0x80) {
        stored = pending;
    } else if (op == 0xc0) {
        memcpy(data, &stored, sizeof stored);
    } else if (op == 0xc1) {
        time_t now = time(NULL) + clock_offset;
        struct tm t;
        gmtime_r(&now, &t);
        State s = {0, 2, t.tm_year + 1900, t.tm_mon + 1, t.tm_mday, t.tm_hour, t.tm_min, t.tm_sec};
        memcpy(data, &s, sizeof s);
    } else {
        return 1;
    }
    return 0;
}

/* IOCTL_SCSI_PASS_THROUGH with one buffer for input and output: Spt, sense, then the data it points at. */
int DeviceIoControl(intptr_t h, int32_t code, void *in, int32_t in_size, void *out, int32_t out_size,
                    int32_t *returned, void *overlapped)
{
    Spt *spt = out;
    if (h != HANDLE) {
        errno = 6; /* ERROR_INVALID_HANDLE */
        return 0;
    }
    if (code != 0x4d004 || in != out || in_size != out_size || out_size < (int32_t)sizeof(Spt)
        || spt->Length != sizeof(Spt) || spt->CdbLength > 16 || spt->DataBuffer < (intptr_t)sizeof(Spt)
        || spt->DataTransferLength < sizeof(Config) || spt->DataBuffer + spt->DataTransferLength > out_size) {
        errno = 87; /* ERROR_INVALID_PARAMETER */
        return 0;
    }
    uint8_t *data = (uint8_t *)out + spt->DataBuffer;
    pthread_mutex_lock(&lock);
    data[0] = run(spt->Cdb, data);
    pthread_mutex_unlock(&lock);
    spt->ScsiStatus = 0;
    *returned = out_size;
    return 1;
}
