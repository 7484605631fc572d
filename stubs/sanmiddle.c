/*
 * STAND-IN for the drive vendor's native middleware library (SanMiddle), which talks to real
 * drives and can't be had here. Built with gcc into libSanMiddle.so, it exports the functions
 * that src/EvnoNor/NativeMethods.cs declares and answers them from a plain text file of drives
 * named by the environment variable SANMIDDLE_DRIVES (format: see drives.txt beside this file).
 * Scan() reads the file anew; the per-drive calls answer for the drive last selected.
 */
#define _DEFAULT_SOURCE
#include <stdio.h>
#include <stdlib.h>
#include <string.h>

#define MAX_DRIVES 32
#define MAX_VOLUMES 16
#define MAX_SMART_ATTRIBUTES 30

typedef struct { char Serial_Num[64]; char Model_Name[64]; char FW_Rev[16]; } ID_INFO;
typedef struct { int devType; int portId; int supported; ID_INFO idInfo; } device_list;
typedef struct { int type; unsigned long long TotalNumberOfBytes; unsigned long long TotalNumberOfFreeBytes; } VolumeInfo;
typedef struct { int VolumeCount; VolumeInfo VolumeInfos[MAX_VOLUMES]; } DiskInfo;
typedef struct { unsigned char id; char attr_name[64]; int threshold; int flags; } SMARTAttribute;
typedef struct { int filtered; int result; SMARTAttribute attribute; } SMARTAttributeItem;
typedef struct { int count; SMARTAttributeItem items[MAX_SMART_ATTRIBUTES]; } SMARTAttributeInfo;

typedef struct {
    device_list device;
    double life;
    double temperature;
    DiskInfo disk;
    SMARTAttributeInfo smart;
    char new_firmware[64];
} drive;

static drive drives[MAX_DRIVES];
static int drive_count;
static int selected = -1;

/* VDS_VOLUME_TYPE values by name; an unknown name is VDS_VT_UNKNOWN (0). */
static int volume_type(const char *name)
{
    static const char *names[] = { "simple", "span", "stripe", "mirror", "parity" };
    for (int i = 0; i < 5; i++)
        if (strcmp(name, names[i]) == 0)
            return 10 + i;
    return 0;
}

static void copy(char *to, const char *from, size_t size)
{
    strncpy(to, from ? from : "", size - 1);
    to[size - 1] = '\0';
}

/* "type:total:free,..." */
static void parse_volumes(char *text, DiskInfo *disk)
{
    char *item;
    while ((item = strsep(&text, ",")) != NULL && disk->VolumeCount < MAX_VOLUMES) {
        if (*item == '\0')
            continue;
        VolumeInfo *v = &disk->VolumeInfos[disk->VolumeCount++];
        v->type = volume_type(strsep(&item, ":"));
        v->TotalNumberOfBytes = strtoull(item ? strsep(&item, ":") : "0", NULL, 10);
        v->TotalNumberOfFreeBytes = strtoull(item ? item : "0", NULL, 10);
    }
}

/* "id:name:threshold:flags:filtered:result,...", result "poor" or "good" */
static void parse_smart(char *text, SMARTAttributeInfo *smart)
{
    char *item;
    while ((item = strsep(&text, ",")) != NULL && smart->count < MAX_SMART_ATTRIBUTES) {
        if (*item == '\0')
            continue;
        SMARTAttributeItem *a = &smart->items[smart->count++];
        char *field[6] = { 0 };
        for (int i = 0; i < 6 && item; i++)
            field[i] = strsep(&item, ":");
        a->attribute.id = (unsigned char)atoi(field[0] ? field[0] : "0");
        copy(a->attribute.attr_name, field[1], sizeof a->attribute.attr_name);
        a->attribute.threshold = atoi(field[2] ? field[2] : "0");
        a->attribute.flags = (int)strtol(field[3] ? field[3] : "0", NULL, 0);
        a->filtered = atoi(field[4] ? field[4] : "0");
        a->result = field[5] && strcmp(field[5], "poor") == 0 ? 1 : 0;
    }
}

int Scan(void)
{
    const char *path = getenv("SANMIDDLE_DRIVES");
    FILE *f = path ? fopen(path, "r") : NULL;
    char line[4096];

    drive_count = 0;
    selected = -1;
    memset(drives, 0, sizeof drives);
    if (!f)
        return 0;
    while (drive_count < MAX_DRIVES && fgets(line, sizeof line, f)) {
        line[strcspn(line, "\r\n")] = '\0';
        if (line[0] == '\0' || line[0] == '#')
            continue;
        char *rest = line, *field[11] = { 0 };
        for (int i = 0; i < 11 && rest; i++)
            field[i] = strsep(&rest, "|");
        drive *d = &drives[drive_count++];
        d->device.devType = atoi(field[0]);
        d->device.portId = atoi(field[1] ? field[1] : "0");
        d->device.supported = atoi(field[2] ? field[2] : "0");
        copy(d->device.idInfo.Serial_Num, field[3], sizeof d->device.idInfo.Serial_Num);
        copy(d->device.idInfo.Model_Name, field[4], sizeof d->device.idInfo.Model_Name);
        copy(d->device.idInfo.FW_Rev, field[5], sizeof d->device.idInfo.FW_Rev);
        d->life = atof(field[6] ? field[6] : "0");
        d->temperature = atof(field[7] ? field[7] : "0");
        if (field[8])
            parse_volumes(field[8], &d->disk);
        if (field[9])
            parse_smart(field[9], &d->smart);
        copy(d->new_firmware, field[10], sizeof d->new_firmware);
    }
    fclose(f);
    return drive_count;
}

int GetDeviceInfo(int index, device_list *device)
{
    if (index < 0 || index >= drive_count)
        return -1;
    *device = drives[index].device;
    return 0;
}

int SelectDevicebyDriveNum(int devType, int portId)
{
    for (int i = 0; i < drive_count; i++) {
        if (drives[i].device.devType == devType && drives[i].device.portId == portId) {
            selected = i;
            return i;
        }
    }
    return -1;
}

int GetDiskInfo(DiskInfo *disk)
{
    if (selected < 0)
        return -1;
    *disk = drives[selected].disk;
    return 0;
}

double GetLifePercentage(void)
{
    return selected < 0 ? 0.0 : drives[selected].life;
}

double GetTemperature(void)
{
    return selected < 0 ? 0.0 : drives[selected].temperature;
}

int GetSMARTInfo(SMARTAttributeInfo *smart)
{
    if (selected < 0)
        return -1;
    *smart = drives[selected].smart;
    return 0;
}

/* 1 with the newer version when the vendor has one for the selected drive, else 0. */
int FirmwareUpdateCheck(char *newVersion, int newVersionSize, char *progress, int progressSize)
{
    if (progressSize > 0)
        progress[0] = '\0';
    if (selected < 0 || drives[selected].new_firmware[0] == '\0' || newVersionSize <= 0)
        return 0;
    strncpy(newVersion, drives[selected].new_firmware, newVersionSize - 1);
    newVersion[newVersionSize - 1] = '\0';
    return 1;
}
