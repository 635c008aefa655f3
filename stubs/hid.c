/*
 * Stand-in for Windows' hid.dll, setupapi.dll and the two kernel32.dll calls that
 * BusylightController imports, so its own code runs on machines without a Busylight. Not the
 * real device: it presents the HID devices listed in BUSYLIGHT_DEVICES, entries separated by ';',
 * each "VID,PID,path[,product[,manufacturer]]" with VID and PID in hex and path a file, e.g.
 *   BUSYLIGHT_DEVICES="27BB,3BCD,/tmp/light,Busylight Omega,Kuando"
 * CreateFile fails where that file cannot be opened; WriteFile appends each report it is given as
 * one line of hex to the file. Handles are device numbers above any file descriptor, since Mono
 * closes a released SafeFileHandle as one.
 */
#include <errno.h>
#include <fcntl.h>
#include <stdint.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>
#include <unistd.h>

#define MAX_DEVICES 16
#define HANDLE_BASE ((intptr_t)0x7FFF0000)
#define INVALID_HANDLE ((intptr_t)-1)

typedef struct { unsigned vid, pid; char path[512], product[128], manufacturer[128]; } device;
typedef struct { int count; device dev[MAX_DEVICES]; } device_set;
typedef struct { uint32_t size; uint16_t vid, pid, version; } hidd_attributes;
typedef struct { uint32_t cb_size; uint8_t class_guid[16]; uint32_t flags; intptr_t reserved; } sp_dev_iface_data;

static const uint8_t hid_guid[16] = { 0xB2, 0x55, 0x1E, 0x4D, 0x6F, 0xF1, 0xCF, 0x11,
                                      0x88, 0xCB, 0x00, 0x11, 0x11, 0x00, 0x00, 0x30 };

static void load_devices(device_set *set)
{
    const char *env = getenv("BUSYLIGHT_DEVICES");
    char *list = strdup(env ? env : ""), *save = NULL;
    set->count = 0;
    for (char *entry = strtok_r(list, ";", &save); entry && set->count < MAX_DEVICES;
         entry = strtok_r(NULL, ";", &save)) {
        device *d = &set->dev[set->count];
        char *field[5] = { 0 }, *rest = entry;
        for (int i = 0; i < 5 && rest; i++) {
            field[i] = rest;
            rest = i < 4 ? strchr(rest, ',') : NULL;
            if (rest) *rest++ = '\0';
        }
        if (!field[2] || !*field[2]) continue;
        d->vid = (unsigned)strtoul(field[0], NULL, 16);
        d->pid = (unsigned)strtoul(field[1], NULL, 16);
        snprintf(d->path, sizeof d->path, "%s", field[2]);
        snprintf(d->product, sizeof d->product, "%s", field[3] ? field[3] : "");
        snprintf(d->manufacturer, sizeof d->manufacturer, "%s", field[4] ? field[4] : "");
        set->count++;
    }
    free(list);
}

/* The device a handle stands for, read into *out; 0 when the handle is none of ours. */
static int device_of(intptr_t handle, device *out)
{
    device_set set;
    load_devices(&set);
    intptr_t idx = handle - HANDLE_BASE;
    if (idx < 0 || idx >= set.count) return 0;
    *out = set.dev[idx];
    return 1;
}

static void put_utf16(uint16_t *dst, size_t units, const char *src)
{
    size_t i = 0;
    for (; src[i] && i + 1 < units; i++) dst[i] = (unsigned char)src[i];
    if (units) dst[i] = 0;
}

void HidD_GetHidGuid(uint8_t *guid) { memcpy(guid, hid_guid, 16); }

int HidD_GetAttributes(intptr_t handle, hidd_attributes *attrs)
{
    device d;
    if (!device_of(handle, &d)) return 0;
    attrs->vid = (uint16_t)d.vid;
    attrs->pid = (uint16_t)d.pid;
    attrs->version = 1;
    return 1;
}

int HidD_GetManufacturerString(intptr_t handle, uint16_t *buf, uint32_t bytes)
{
    device d;
    if (!device_of(handle, &d) || !d.manufacturer[0]) return 0;
    put_utf16(buf, bytes / 2, d.manufacturer);
    return 1;
}

int HidD_GetProductString(intptr_t handle, uint16_t *buf, uint32_t bytes)
{
    device d;
    if (!device_of(handle, &d) || !d.product[0]) return 0;
    put_utf16(buf, bytes / 2, d.product);
    return 1;
}

intptr_t SetupDiGetClassDevs(const uint8_t *guid, intptr_t enumerator, intptr_t parent, uint32_t flags)
{
    if (memcmp(guid, hid_guid, 16) != 0) return INVALID_HANDLE;
    device_set *set = malloc(sizeof *set);
    load_devices(set);
    return (intptr_t)set;
}

int SetupDiEnumDeviceInterfaces(device_set *set, intptr_t dev_info, const uint8_t *guid, uint32_t idx,
                                sp_dev_iface_data *data)
{
    if (idx >= (uint32_t)set->count) { errno = 259; return 0; } /* ERROR_NO_MORE_ITEMS */
    memcpy(data->class_guid, guid, 16);
    data->flags = 1;
    data->reserved = idx;
    return 1;
}

/* The detail is cbSize followed by the device path in UTF-16; too small a buffer only sets needed. */
int SetupDiGetDeviceInterfaceDetail(device_set *set, sp_dev_iface_data *iface, uint8_t *detail,
                                    uint32_t detail_size, uint32_t *needed, intptr_t dev_info)
{
    const char *path = set->dev[iface->reserved].path;
    uint32_t size = 4 + 2 * (uint32_t)(strlen(path) + 1);
    if (needed) *needed = size;
    if (!detail || detail_size < size) { errno = 122; return 0; } /* ERROR_INSUFFICIENT_BUFFER */
    put_utf16((uint16_t *)(detail + 4), strlen(path) + 1, path);
    return 1;
}

int SetupDiDestroyDeviceInfoList(device_set *set) { free(set); return 1; }

intptr_t CreateFile(const uint16_t *path, uint32_t access, uint32_t share, intptr_t security,
                    uint32_t disposition, uint32_t flags, intptr_t template_file)
{
    char name[512];
    size_t n = 0;
    for (; path[n] && n + 1 < sizeof name; n++) name[n] = (char)path[n];
    name[n] = '\0';

    device_set set;
    load_devices(&set);
    for (int i = 0; i < set.count; i++) {
        if (strcmp(set.dev[i].path, name) != 0) continue;
        int fd = open(name, (access & 0x40000000) ? O_WRONLY | O_APPEND : O_RDONLY); /* GENERIC_WRITE */
        if (fd < 0) return INVALID_HANDLE;
        close(fd);
        return HANDLE_BASE + i;
    }
    errno = ENOENT;
    return INVALID_HANDLE;
}

int WriteFile(intptr_t handle, const uint8_t *buf, uint32_t count, uint32_t *written, intptr_t overlapped)
{
    device d;
    if (!device_of(handle, &d)) { errno = EBADF; return 0; }
    char *line = malloc(2 * (size_t)count + 2);
    for (uint32_t i = 0; i < count; i++) sprintf(line + 2 * i, "%02X", buf[i]);
    strcpy(line + 2 * (size_t)count, "\n");
    int fd = open(d.path, O_WRONLY | O_APPEND);
    int ok = fd >= 0 && write(fd, line, 2 * (size_t)count + 1) == (ssize_t)(2 * count + 1);
    if (fd >= 0) close(fd);
    free(line);
    if (ok && written) *written = count;
    return ok;
}
