/*
 * Stand-in for Windows' kernel32 drive calls (CreateFile, DeviceIoControl with the SMART and
 * IDE pass-through IOCTLs, CloseHandle, GetLastError). Mono loads it for kernel32.dll off Windows
 * through the dllmap in AlarmDiskShared.dll.config.
 *
 * It emulates the ATA drives listed one a line in the file that ALARMDISK_DRIVES names:
 *   model|serial|firmware|powerCycleCount|maxLba|nativeMaxLba|dcoMaxLba|health
 * (health: the normalised value of attribute 5, whose threshold is 36). The file is read afresh
 * at each CreateFile of \\.\PhysicalDriveN; the handle keeps line N as it was then.
 */
#include <stdio.h>
#include <stdlib.h>
#include <string.h>
#include <stdint.h>

#define MAX_HANDLES 64
#define HANDLE_BASE 0x100

typedef struct {
    char model[41], serial[21], firmware[9];
    unsigned long long pcc, maxLba, nativeMax, dcoMax;
    unsigned health;
} drive_t;

static drive_t drives[MAX_HANDLES];
static volatile int used[MAX_HANDLES];
static __thread int last_error;

/* Reads line n of the drives file into d; returns 0 when there is no such drive. */
static int load_drive(int n, drive_t *d)
{
    const char *path = getenv("ALARMDISK_DRIVES");
    FILE *f = path ? fopen(path, "r") : NULL;
    char line[512];
    int found = 0;

    while (f && !found && fgets(line, sizeof line, f)) {
        memset(d, 0, sizeof *d);
        if (sscanf(line, "%40[^|]|%20[^|]|%8[^|]|%llu|%llu|%llu|%llu|%u", d->model, d->serial,
                   d->firmware, &d->pcc, &d->maxLba, &d->nativeMax, &d->dcoMax, &d->health) == 8)
            found = (n-- == 0);
    }
    if (f)
        fclose(f);
    return found;
}

intptr_t CreateFile(const char *name, uint32_t access, uint32_t share, void *sec,
                    uint32_t disposition, uint32_t flags, void *templ)
{
    const char *prefix = "\\\\.\\PhysicalDrive";
    drive_t d;
    int i;

    if (strncmp(name, prefix, strlen(prefix)) != 0 || !load_drive(atoi(name + strlen(prefix)), &d)) {
        last_error = 2;     /* ERROR_FILE_NOT_FOUND */
        return -1;
    }
    for (i = 0; i < MAX_HANDLES; i++) {
        if (__sync_bool_compare_and_swap(&used[i], 0, 1)) {
            drives[i] = d;
            return HANDLE_BASE + i;
        }
    }
    last_error = 4;         /* ERROR_TOO_MANY_OPEN_FILES */
    return -1;
}

static drive_t *lookup(intptr_t h)
{
    intptr_t i = h - HANDLE_BASE;
    return (i >= 0 && i < MAX_HANDLES && used[i]) ? &drives[i] : NULL;
}

int CloseHandle(intptr_t h)
{
    if (!lookup(h)) {
        last_error = 6;     /* ERROR_INVALID_HANDLE */
        return 0;
    }
    used[h - HANDLE_BASE] = 0;
    return 1;
}

int GetLastError(void)
{
    return last_error;
}

/* ATA strings: two characters a word, the first in the high byte, space padded. */
static void put_string(uint8_t *p, const char *s, int len)
{
    int i, n = strlen(s);
    for (i = 0; i < len; i++)
        p[i ^ 1] = i < n ? s[i] : ' ';
}

static void put_le(uint8_t *p, unsigned long long v, int bytes)
{
    while (bytes--) {
        *p++ = (uint8_t)v;
        v >>= 8;
    }
}

/* The 512-byte sector of IDENTIFY, SMART values (0xD0) or thresholds (0xD1). */
static int fill_sector(drive_t *d, const uint8_t *regs, uint8_t *s)
{
    /* id, flags, value, worst, raw, threshold */
    unsigned long long attrs[4][6] = {
        { 1, 0x0F, 100, 100, 0, 6 },
        { 5, 0x33, d->health, d->health, 0, 36 },
        { 12, 0x32, 100, 100, d->pcc, 0 },
        { 194, 0x22, 65, 50, 35, 0 },
    };
    unsigned long long count = d->maxLba + 1;
    int i, sum = 0;

    memset(s, 0, 512);
    if (regs[6] == 0xEC) {
        put_string(s + 20, d->serial, 20);
        put_string(s + 46, d->firmware, 8);
        put_string(s + 54, d->model, 40);
        put_le(s + 120, count > 0x0FFFFFFF ? 0x0FFFFFFF : count, 4);
        put_le(s + 164, 1 << 10, 2);                    /* word 82: HPA feature set */
        put_le(s + 166, (1 << 10) | (1 << 11), 2);      /* word 83: 48-bit, DCO */
        put_le(s + 200, count, 8);
        return 1;
    }
    if (regs[6] != 0xB0 || (regs[0] != 0xD0 && regs[0] != 0xD1))
        return 0;
    s[0] = 0x10;
    for (i = 0; i < 4; i++) {
        uint8_t *a = s + 2 + 12 * i;
        a[0] = (uint8_t)attrs[i][0];
        if (regs[0] == 0xD0) {
            put_le(a + 1, attrs[i][1], 2);
            a[3] = (uint8_t)attrs[i][2];
            a[4] = (uint8_t)attrs[i][3];
            put_le(a + 5, attrs[i][4], 6);
        } else {
            a[1] = (uint8_t)attrs[i][5];
        }
    }
    for (i = 0; i < 511; i++)
        sum += s[i];
    s[511] = (uint8_t)-sum;
    return 1;
}

/* IDE pass-through: the 8 task-file registers, the data size, then the data, all in place. */
static void pass_through(drive_t *d, uint8_t *buf, uint32_t size)
{
    uint8_t *regs = buf;
    uint32_t dataSize = buf[8] | buf[9] << 8 | buf[10] << 16 | (uint32_t)buf[11] << 24;
    unsigned long long v = d->nativeMax;

    if (regs[6] == 0xF8) {                              /* READ NATIVE MAX ADDRESS */
        if (v > 0x0FFFFFFF)
            v = 0x0FFFFFFF;
        regs[2] = (uint8_t)v;
        regs[3] = (uint8_t)(v >> 8);
        regs[4] = (uint8_t)(v >> 16);
        regs[5] = (uint8_t)(0x40 | ((v >> 24) & 0x0F));
    } else if (regs[6] == 0x27) {                       /* READ NATIVE MAX ADDRESS EXT */
        int shift = (regs[7] & 0x80) ? 24 : 0;          /* HOB set: bits 24-47, else bits 0-23 */
        regs[2] = (uint8_t)(v >> shift);
        regs[3] = (uint8_t)(v >> (shift + 8));
        regs[4] = (uint8_t)(v >> (shift + 16));
    } else if (regs[6] == 0xB1 && regs[0] == 0xC2 && dataSize >= 512 && size >= 12 + 512) {
        memset(buf + 12, 0, 512);                       /* DEVICE CONFIGURATION IDENTIFY */
        put_le(buf + 12, 2, 2);
        put_le(buf + 12 + 6, d->dcoMax, 8);
    } else {
        regs[0] = 0x04;                                 /* ABRT */
        regs[6] = 0x51;
        return;
    }
    regs[0] = 0;
    regs[6] = 0x50;                                     /* DRDY, seek complete */
}

int DeviceIoControl(intptr_t h, uint32_t code, uint8_t *in, uint32_t inSize, uint8_t *out,
                    uint32_t outSize, int *returned, void *overlapped)
{
    drive_t *d = lookup(h);

    *returned = 0;
    if (!d) {
        last_error = 6;     /* ERROR_INVALID_HANDLE */
        return 0;
    }
    if (code == 0x7C088 && inSize >= 11 && outSize >= 16 + 512 && fill_sector(d, in + 4, out + 16)) {
        memset(out, 0, 16);
        put_le(out, 512, 4);
        *returned = 16 + 512;
        return 1;
    }
    if (code == 0x7C084 && inSize >= 11 && outSize >= 16 && in[10] == 0xB0 && (in[4] == 0xD8 || in[4] == 0xD9)) {
        memset(out, 0, 16);
        *returned = 16;
        return 1;
    }
    if (code == 0x4D028 && inSize >= 12 && outSize >= inSize) {
        memmove(out, in, inSize);
        pass_through(d, out, outSize);
        *returned = outSize;
        return 1;
    }
    last_error = 1;         /* ERROR_INVALID_FUNCTION */
    return 0;
}
