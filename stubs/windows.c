/* Stand-in for Windows' setupapi.dll, newdev.dll and cfgmgr32.dll, built as libsetupapi.so, and
 * for the host's identity when preloaded: uname reports $WINDOWS_VERSION as the release and chdir
 * takes '\' as a separator. The device tree is $WINDIR/devices, a line per device: hardware IDs
 * separated by ';', a tab, name, a tab, manufacturer, a tab, published INF (empty without a
 * driver). The driver store holds the published INFs as $WINDIR/INF/oemN.inf. A failure sets
 * its Windows error code as errno, which Mono reads as the last Win32 error. */
#define _GNU_SOURCE
#include <dirent.h>
#include <dlfcn.h>
#include <errno.h>
#include <limits.h>
#include <stdint.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>
#include <strings.h>
#include <sys/stat.h>
#include <sys/utsname.h>
#include <unistd.h>

#define ERROR_FILE_NOT_FOUND 2
#define ERROR_INVALID_DATA 13
#define ERROR_INSUFFICIENT_BUFFER 122
#define ERROR_NO_MORE_ITEMS 259
#define ERROR_INVALID_USER_BUFFER 1784
#define ERROR_NO_SUCH_DEVINST 0xE000020B
#define ERROR_INF_IN_USE_BY_DEVICES 0xE000023D
#define SPDRP_HARDWAREID 1
#define REG_MULTI_SZ 7
#define SUOI_FORCEDELETE 1
#define CR_SUCCESS 0
#define CR_INVALID_DEVNODE 5
#define CR_NO_SUCH_DEVNODE 13
#define ROOT_DEVNODE 1
#define MAX_DEVICES 64

typedef struct { uint32_t cbSize; unsigned char ClassGuid[16]; uint32_t DevInst; void *Reserved; } SP_DEVINFO_DATA;
typedef struct { char ids[512], name[256], manufacturer[256], inf[64]; } DEVICE;
typedef struct { int count; DEVICE device[MAX_DEVICES]; } DEVICE_LIST;

static int fail(int error)
{
    errno = error;
    return 0;
}

static void windir_path(char *path, const char *name)
{
    snprintf(path, PATH_MAX, "%s/%s", getenv("WINDIR"), name);
}

static void load_devices(DEVICE_LIST *list)
{
    char path[PATH_MAX], line[1200];
    windir_path(path, "devices");
    FILE *file = fopen(path, "r");
    list->count = 0;
    while (file && list->count < MAX_DEVICES && fgets(line, sizeof line, file)) {
        char *rest = line, *field[4];
        line[strcspn(line, "\r\n")] = 0;
        if (!*line) continue;
        for (int i = 0; i < 4; i++) {
            field[i] = strsep(&rest, "\t");
            if (!field[i]) field[i] = "";
        }
        DEVICE *device = &list->device[list->count++];
        snprintf(device->ids, sizeof device->ids, "%s", field[0]);
        snprintf(device->name, sizeof device->name, "%s", field[1]);
        snprintf(device->manufacturer, sizeof device->manufacturer, "%s", field[2]);
        snprintf(device->inf, sizeof device->inf, "%s", field[3]);
    }
    if (file) fclose(file);
}

static void save_devices(const DEVICE_LIST *list)
{
    char path[PATH_MAX];
    windir_path(path, "devices");
    FILE *file = fopen(path, "w");
    for (int i = 0; file && i < list->count; i++) {
        const DEVICE *device = &list->device[i];
        fprintf(file, "%s\t%s\t%s\t%s\n", device->ids, device->name, device->manufacturer, device->inf);
    }
    if (file) fclose(file);
}

/* Whether one of the device's hardware IDs is id, case-insensitively. */
static int has_id(const DEVICE *device, const char *id)
{
    char ids[sizeof device->ids], *rest = ids, *each;
    snprintf(ids, sizeof ids, "%s", device->ids);
    while ((each = strsep(&rest, ";")))
        if (!strcasecmp(each, id)) return 1;
    return 0;
}

static char *read_file(const char *path, long *size)
{
    FILE *file = fopen(path, "rb");
    if (!file) return NULL;
    fseek(file, 0, SEEK_END);
    *size = ftell(file);
    rewind(file);
    char *data = malloc(*size + 1);
    data[fread(data, 1, *size, file)] = 0;
    fclose(file);
    return data;
}

/* Calls visit with each published INF's full path and content until it returns nonzero. */
static int each_published_inf(int (*visit)(const char *, const char *, long, void *), void *arg)
{
    char dir[PATH_MAX], path[PATH_MAX];
    int found = 0;
    windir_path(dir, "INF");
    DIR *store = opendir(dir);
    struct dirent *entry;
    while (!found && store && (entry = readdir(store))) {
        if (strncasecmp(entry->d_name, "oem", 3)) continue;
        long size;
        snprintf(path, sizeof path, "%s/%s", dir, entry->d_name);
        char *content = read_file(path, &size);
        found = content && visit(path, content, size, arg);
        free(content);
    }
    if (store) closedir(store);
    return found;
}

typedef struct { const char *data; long size; char *published; } SAME_INF;

static int is_same_inf(const char *path, const char *content, long size, void *arg)
{
    const SAME_INF *same = arg;
    if (size != same->size || memcmp(content, same->data, size)) return 0;
    snprintf(same->published, PATH_MAX, "%s", path);
    return 1;
}

/* Puts the INF into the driver store as SetupCopyOEMInf does; published gets its full path. */
static int publish_inf(const char *source, char *published)
{
    long size;
    char *data = read_file(source, &size);
    if (!data) return fail(ERROR_FILE_NOT_FOUND);
    SAME_INF same = { data, size, published };
    int done = each_published_inf(is_same_inf, &same);
    char dir[PATH_MAX];
    windir_path(dir, "INF");
    mkdir(dir, 0755);
    for (int n = 0; !done; n++) {
        snprintf(published, PATH_MAX, "%s/oem%d.inf", dir, n);
        if (access(published, F_OK) == 0) continue;
        FILE *file = fopen(published, "wb");
        if (!file) break;
        done = fwrite(data, 1, size, file) == (size_t)size;
        fclose(file);
    }
    free(data);
    return done ? 1 : fail(errno);
}

int UpdateDriverForPlugAndPlayDevices(void *hwndParent, const char *HardwareId, const char *FullInfPath,
    uint32_t InstallFlags, int *bRebootRequired)
{
    DEVICE_LIST list;
    char published[PATH_MAX];
    int matched = 0;
    if (access(FullInfPath, F_OK)) return fail(ERROR_FILE_NOT_FOUND);
    load_devices(&list);
    for (int i = 0; i < list.count; i++) matched |= has_id(&list.device[i], HardwareId);
    if (!matched) return fail(ERROR_NO_SUCH_DEVINST);
    if (!publish_inf(FullInfPath, published)) return 0;
    for (int i = 0; i < list.count; i++)
        if (has_id(&list.device[i], HardwareId))
            snprintf(list.device[i].inf, sizeof list.device[i].inf, "%s", strrchr(published, '/') + 1);
    save_devices(&list);
    return 1;
}

void *SetupDiGetClassDevs(int ClassGuid, const char *Enumerator, void *hwndParent, uint32_t Flags)
{
    DEVICE_LIST *list = malloc(sizeof *list);
    load_devices(list);
    return list;
}

int SetupDiDestroyDeviceInfoList(void *DeviceInfoSet)
{
    free(DeviceInfoSet);
    return 1;
}

/* The devices of a list are devnodes 2, 3, ... in order; 1 is the root. */
int SetupDiEnumDeviceInfo(DEVICE_LIST *DeviceInfoSet, uint32_t MemberIndex, SP_DEVINFO_DATA *DeviceInfoData)
{
    if (DeviceInfoData->cbSize != sizeof *DeviceInfoData) return fail(ERROR_INVALID_USER_BUFFER);
    if (MemberIndex >= (uint32_t)DeviceInfoSet->count) return fail(ERROR_NO_MORE_ITEMS);
    DeviceInfoData->DevInst = ROOT_DEVNODE + 1 + MemberIndex;
    return 1;
}

int SetupDiGetDeviceRegistryProperty(DEVICE_LIST *DeviceInfoSet, SP_DEVINFO_DATA *DeviceInfoData, uint32_t Property,
    uint32_t *PropertyRegDataType, unsigned char *PropertyBuffer, int PropertyBufferSize, int *RequiredSize)
{
    if (Property != SPDRP_HARDWAREID) return fail(ERROR_INVALID_DATA);
    const char *ids = DeviceInfoSet->device[DeviceInfoData->DevInst - ROOT_DEVNODE - 1].ids;
    int length = strlen(ids);
    *PropertyRegDataType = REG_MULTI_SZ;
    *RequiredSize = (length + 2) * 2;
    if (PropertyBufferSize < *RequiredSize) return fail(ERROR_INSUFFICIENT_BUFFER);
    /* Hardware IDs are ASCII, so each UTF-16LE unit is the byte and a zero. */
    memset(PropertyBuffer, 0, *RequiredSize);
    for (int i = 0; i < length; i++) PropertyBuffer[2 * i] = ids[i] == ';' ? 0 : ids[i];
    return 1;
}

int DiUninstallDevice(void *hwndParent, DEVICE_LIST *DeviceInfoSet, SP_DEVINFO_DATA *DeviceInfoData, uint32_t Flags,
    int *pbNeedReboot)
{
    DEVICE_LIST list;
    const char *ids = DeviceInfoSet->device[DeviceInfoData->DevInst - ROOT_DEVNODE - 1].ids;
    load_devices(&list);
    for (int i = 0; i < list.count; i++)
        if (!strcmp(list.device[i].ids, ids)) list.device[i].inf[0] = 0;
    save_devices(&list);
    return 1;
}

int SetupCopyOEMInf(const char *SourceInfFileName, const char *OEMSourceMediaLocation, int OEMSourceMediaType,
    int CopyStyle, char *DestinationInfFileName, int DestinationInfFileNameSize, int *RequiredSize,
    char **DestinationInfFileNameComponent)
{
    char published[PATH_MAX];
    if (!publish_inf(SourceInfFileName, published)) return 0;
    int size = strlen(published) + 1;
    if (RequiredSize) *RequiredSize = size;
    if (DestinationInfFileNameSize < size) return fail(ERROR_INSUFFICIENT_BUFFER);
    strcpy(DestinationInfFileName, published);
    return 1;
}

int SetupUninstallOEMInf(const char *InfFileName, uint32_t Flags, void *Reserved)
{
    DEVICE_LIST list;
    char name[PATH_MAX], path[PATH_MAX];
    int used = 0;
    snprintf(name, sizeof name, "INF/%s", InfFileName);
    windir_path(path, name);
    if (access(path, F_OK)) return fail(ERROR_FILE_NOT_FOUND);
    load_devices(&list);
    for (int i = 0; i < list.count; i++) used |= !strcasecmp(list.device[i].inf, InfFileName);
    if (used && !(Flags & SUOI_FORCEDELETE)) return fail(ERROR_INF_IN_USE_BY_DEVICES);
    unlink(path);
    for (int i = 0; i < list.count; i++)
        if (!strcasecmp(list.device[i].inf, InfFileName)) list.device[i].inf[0] = 0;
    save_devices(&list);
    return 1;
}

uint32_t CM_Locate_DevNode(uint32_t *DevInst, const char *pDeviceID, uint32_t Flags)
{
    if (pDeviceID && *pDeviceID) return CR_NO_SUCH_DEVNODE;
    *DevInst = ROOT_DEVNODE;
    return CR_SUCCESS;
}

static int names_hardware_id(const char *path, const char *content, long size, void *arg)
{
    DEVICE *device = arg;
    char ids[sizeof device->ids], *rest = ids, *each;
    snprintf(ids, sizeof ids, "%s", device->ids);
    while ((each = strsep(&rest, ";")))
        if (*each && strcasestr(content, each)) {
            snprintf(device->inf, sizeof device->inf, "%s", strrchr(path, '/') + 1);
            return 1;
        }
    return 0;
}

/* A rescan from the root gives each device without a driver a published INF that names it. */
uint32_t CM_Reenumerate_DevNode(uint32_t DevInst, uint32_t Flags)
{
    DEVICE_LIST list;
    if (DevInst != ROOT_DEVNODE) return CR_INVALID_DEVNODE;
    load_devices(&list);
    for (int i = 0; i < list.count; i++)
        if (!list.device[i].inf[0]) each_published_inf(names_hardware_id, &list.device[i]);
    save_devices(&list);
    return CR_SUCCESS;
}

int uname(struct utsname *name)
{
    int (*real_uname)(struct utsname *) = (int (*)(struct utsname *))dlsym(RTLD_NEXT, "uname");
    const char *version = getenv("WINDOWS_VERSION");
    int result = real_uname(name);
    if (result == 0 && version) snprintf(name->release, sizeof name->release, "%s", version);
    return result;
}

int chdir(const char *path)
{
    int (*real_chdir)(const char *) = (int (*)(const char *))dlsym(RTLD_NEXT, "chdir");
    char unix_path[PATH_MAX];
    snprintf(unix_path, sizeof unix_path, "%s", path);
    for (char *c = unix_path; *c; c++)
        if (*c == '\\') *c = '/';
    return real_chdir(unix_path);
}
