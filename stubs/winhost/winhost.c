/*
 * Stand-in for the parts of Windows that SystemMonitoring calls, for Linux under Mono: the
 * Service Control Manager (advapi32), the Filter Manager's user-mode library (fltlib), kernel32's
 * QueryDosDeviceW and CloseHandle, and the two kernel drivers behind their ports:
 *  - msigfsm, the file system driver: watches the folders named in MSIGFSM_WATCH (':'-separated)
 *    with inotify and reports their changes as ../../../shared/driver-protocol.md lays them out;
 *  - msigrsm, the registry driver: takes its commands and has no events.
 * One library, placed under the names libadvapi32.so, libfltlib.so and libkernel32.so (links to one
 * file, so they share this state). Strings come from Mono as UTF-16; Win32 errors go back through
 * errno, which Mono hands to Marshal.GetLastWin32Error.
 */
#define _GNU_SOURCE
#include <dirent.h>
#include <errno.h>
#include <fcntl.h>
#include <poll.h>
#include <pthread.h>
#include <stdint.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>
#include <sys/inotify.h>
#include <sys/stat.h>
#include <unistd.h>

#define EXPORT __attribute__((visibility("default")))

#define ERROR_FILE_NOT_FOUND 2
#define ERROR_INVALID_HANDLE 6
#define ERROR_INSUFFICIENT_BUFFER 122
#define ERROR_SERVICE_ALREADY_RUNNING 1056
#define ERROR_SERVICE_DOES_NOT_EXIST 1060
#define ERROR_SERVICE_NOT_ACTIVE 1062
#define ERROR_SERVICE_MARKED_FOR_DELETE 1072
#define ERROR_SERVICE_EXISTS 1073

#define S_OK 0u
#define MORE_DATA 0x800700EAu
#define HRESULT_FILE_NOT_FOUND 0x80070002u
#define HRESULT_INVALID_HANDLE 0x80070006u

#define SERVICE_STOPPED 1
#define SERVICE_RUNNING 4
#define SERVICE_CONTROL_STOP 1

enum { CMD_START, CMD_STOP, CMD_GET_EVENTS };
enum { CREATED, OVERWRITTEN, SUPERSEDED, WRITTEN, SECURITYSET, DELETED, MOVED };

static pthread_mutex_t lock = PTHREAD_MUTEX_INITIALIZER;

/* ---- strings ---- */

static void from_utf16(const uint16_t *s, char *out, size_t size)
{
    size_t n = 0;
    for (; s && *s && n + 4 < size; s++) {
        uint32_t c = *s;
        if (c >= 0xD800 && c < 0xDC00 && s[1] >= 0xDC00 && s[1] < 0xE000)
            c = 0x10000 + ((c - 0xD800) << 10) + (*++s - 0xDC00);
        if (c < 0x80) out[n++] = (char)c;
        else if (c < 0x800) { out[n++] = 0xC0 | (c >> 6); out[n++] = 0x80 | (c & 0x3F); }
        else if (c < 0x10000) { out[n++] = 0xE0 | (c >> 12); out[n++] = 0x80 | ((c >> 6) & 0x3F); out[n++] = 0x80 | (c & 0x3F); }
        else { out[n++] = 0xF0 | (c >> 18); out[n++] = 0x80 | ((c >> 12) & 0x3F); out[n++] = 0x80 | ((c >> 6) & 0x3F); out[n++] = 0x80 | (c & 0x3F); }
    }
    out[n] = 0;
}

/* UTF-8 to UTF-16 units (out may be NULL to count them). */
static size_t to_utf16(const char *s, uint16_t *out)
{
    size_t n = 0;
    const unsigned char *p = (const unsigned char *)s;
    while (*p) {
        uint32_t c;
        if (*p < 0x80) c = *p++;
        else if ((*p & 0xE0) == 0xC0 && p[1]) { c = ((p[0] & 0x1F) << 6) | (p[1] & 0x3F); p += 2; }
        else if ((*p & 0xF0) == 0xE0 && p[1] && p[2]) { c = ((p[0] & 0x0F) << 12) | ((p[1] & 0x3F) << 6) | (p[2] & 0x3F); p += 3; }
        else if (p[1] && p[2] && p[3]) { c = ((p[0] & 0x07) << 18) | ((p[1] & 0x3F) << 12) | ((p[2] & 0x3F) << 6) | (p[3] & 0x3F); p += 4; }
        else break;
        if (c >= 0x10000) {
            if (out) { out[n] = 0xD800 + ((c - 0x10000) >> 10); out[n + 1] = 0xDC00 + ((c - 0x10000) & 0x3FF); }
            n += 2;
        } else {
            if (out) out[n] = (uint16_t)c;
            n++;
        }
    }
    return n;
}

/* ---- Service Control Manager ---- */

typedef struct {
    int used;
    char name[256];
    char path[4096];
    uint32_t type;
    int running;
    int deleted;
    int handles;
} service_t;

enum { H_SCM = 0x5C3A, H_SERVICE, H_PORT };
typedef struct { int kind; int index; } handle_t;

#define MAX_SERVICES 32
static service_t services[MAX_SERVICES];

typedef struct {
    const char *service;
    const char *port;
    void (*command)(int cmd);
} driver_t;

static void fs_command(int cmd);
static void no_events(int cmd) { (void)cmd; }

static const driver_t drivers[] = {
    { "msigfsm", "\\msigfsm_port", fs_command },
    { "msigrsm", "\\msigrsm_port", no_events },
};
#define DRIVER_COUNT (int)(sizeof(drivers) / sizeof(drivers[0]))

static handle_t *new_handle(int kind, int index)
{
    handle_t *h = malloc(sizeof *h);
    h->kind = kind;
    h->index = index;
    if (kind == H_SERVICE) services[index].handles++;
    return h;
}

static int find_service(const char *name)
{
    for (int i = 0; i < MAX_SERVICES; i++)
        if (services[i].used && strcasecmp(services[i].name, name) == 0)
            return i;
    return -1;
}

static int find_driver(const char *service)
{
    for (int i = 0; i < DRIVER_COUNT; i++)
        if (strcasecmp(drivers[i].service, service) == 0)
            return i;
    return -1;
}

static int fail(int error)
{
    pthread_mutex_unlock(&lock);
    errno = error;
    return 0;
}

static service_t *service_of(void *handle)
{
    handle_t *h = handle;
    return (h && h->kind == H_SERVICE) ? &services[h->index] : NULL;
}

EXPORT void *OpenSCManagerW(const uint16_t *machine, const uint16_t *database, uint32_t access)
{
    (void)machine; (void)database; (void)access;
    return new_handle(H_SCM, 0);
}

EXPORT int CloseServiceHandle(void *handle)
{
    handle_t *h = handle;
    if (!h || (h->kind != H_SCM && h->kind != H_SERVICE)) { errno = ERROR_INVALID_HANDLE; return 0; }
    pthread_mutex_lock(&lock);
    if (h->kind == H_SERVICE) {
        service_t *s = &services[h->index];
        /* A deleted service goes once its last handle closes. */
        if (--s->handles == 0 && s->deleted)
            memset(s, 0, sizeof *s);
    }
    h->kind = 0;
    free(h);
    pthread_mutex_unlock(&lock);
    return 1;
}

EXPORT void *CreateServiceW(void *scm, const uint16_t *name, const uint16_t *display, uint32_t access,
    uint32_t type, uint32_t start, uint32_t error_control, const uint16_t *binary_path, const uint16_t *group,
    uint32_t *tag, const uint16_t *dependencies, const uint16_t *start_name, const uint16_t *password)
{
    (void)scm; (void)display; (void)access; (void)start; (void)error_control; (void)group; (void)tag;
    (void)dependencies; (void)start_name; (void)password;
    char service_name[256];
    from_utf16(name, service_name, sizeof service_name);

    pthread_mutex_lock(&lock);
    int i = find_service(service_name);
    if (i >= 0) return fail(services[i].deleted ? ERROR_SERVICE_MARKED_FOR_DELETE : ERROR_SERVICE_EXISTS), NULL;
    for (i = 0; i < MAX_SERVICES && services[i].used; i++) {}
    service_t *s = &services[i];
    s->used = 1;
    strcpy(s->name, service_name);
    from_utf16(binary_path, s->path, sizeof s->path);
    s->type = type;
    void *h = new_handle(H_SERVICE, i);
    pthread_mutex_unlock(&lock);
    return h;
}

EXPORT void *OpenServiceW(void *scm, const uint16_t *name, uint32_t access)
{
    (void)scm; (void)access;
    char service_name[256];
    from_utf16(name, service_name, sizeof service_name);

    pthread_mutex_lock(&lock);
    int i = find_service(service_name);
    if (i < 0) return fail(ERROR_SERVICE_DOES_NOT_EXIST), NULL;
    void *h = new_handle(H_SERVICE, i);
    pthread_mutex_unlock(&lock);
    return h;
}

/* Loading a driver needs its file, with the path read the Unix way. */
EXPORT int StartServiceW(void *handle, uint32_t argc, const uint16_t **argv)
{
    (void)argc; (void)argv;
    pthread_mutex_lock(&lock);
    service_t *s = service_of(handle);
    if (!s) return fail(ERROR_INVALID_HANDLE);
    if (s->deleted) return fail(ERROR_SERVICE_MARKED_FOR_DELETE);
    if (s->running) return fail(ERROR_SERVICE_ALREADY_RUNNING);

    char path[4096];
    strcpy(path, s->path);
    for (char *p = path; *p; p++)
        if (*p == '\\') *p = '/';
    if (access(path, F_OK) != 0) return fail(ERROR_FILE_NOT_FOUND);

    s->running = 1;
    pthread_mutex_unlock(&lock);
    return 1;
}

typedef struct {
    uint32_t type, current_state, controls_accepted, exit_code, specific_exit_code, check_point, wait_hint;
} service_status_t;

static void fill_status(service_t *s, service_status_t *status)
{
    memset(status, 0, sizeof *status);
    status->type = s->type;
    status->current_state = s->running ? SERVICE_RUNNING : SERVICE_STOPPED;
}

EXPORT int ControlService(void *handle, uint32_t control, service_status_t *status)
{
    pthread_mutex_lock(&lock);
    service_t *s = service_of(handle);
    if (!s) return fail(ERROR_INVALID_HANDLE);
    if (control == SERVICE_CONTROL_STOP) {
        if (!s->running) return fail(ERROR_SERVICE_NOT_ACTIVE);
        s->running = 0;
        int d = find_driver(s->name);
        pthread_mutex_unlock(&lock);
        /* An unloaded driver stops whatever it was doing. */
        if (d >= 0) drivers[d].command(CMD_STOP);
        pthread_mutex_lock(&lock);
    }
    fill_status(s, status);
    pthread_mutex_unlock(&lock);
    return 1;
}

EXPORT int DeleteService(void *handle)
{
    pthread_mutex_lock(&lock);
    service_t *s = service_of(handle);
    if (!s) return fail(ERROR_INVALID_HANDLE);
    if (s->deleted) return fail(ERROR_SERVICE_MARKED_FOR_DELETE);
    s->deleted = 1;
    pthread_mutex_unlock(&lock);
    return 1;
}

EXPORT int QueryServiceStatus(void *handle, service_status_t *status)
{
    pthread_mutex_lock(&lock);
    service_t *s = service_of(handle);
    if (!s) return fail(ERROR_INVALID_HANDLE);
    fill_status(s, status);
    pthread_mutex_unlock(&lock);
    return 1;
}

/* ---- Filter Manager ports ---- */

static int driver_running(int d)
{
    int i = find_service(drivers[d].service);
    return i >= 0 && services[i].running;
}

EXPORT uint32_t FilterConnectCommunicationPort(const uint16_t *port_name, uint32_t options, void *context,
    uint16_t context_size, void *security, void **port)
{
    (void)options; (void)context; (void)context_size; (void)security;
    char name[256];
    from_utf16(port_name, name, sizeof name);

    pthread_mutex_lock(&lock);
    for (int d = 0; d < DRIVER_COUNT; d++) {
        if (strcmp(drivers[d].port, name) == 0 && driver_running(d)) {
            *port = new_handle(H_PORT, d);
            pthread_mutex_unlock(&lock);
            return S_OK;
        }
    }
    pthread_mutex_unlock(&lock);
    return HRESULT_FILE_NOT_FOUND;
}

static uint32_t fs_get_events(uint8_t *out, uint32_t out_size, uint32_t *returned);

EXPORT uint32_t FilterSendMessage(void *port, const int32_t *in, uint32_t in_size, void *out, uint32_t out_size,
    uint32_t *returned)
{
    handle_t *h = port;
    if (!h || h->kind != H_PORT || !in || in_size < sizeof(int32_t)) return HRESULT_INVALID_HANDLE;
    *returned = 0;
    if (*in == CMD_GET_EVENTS)
        return h->index == 0 ? fs_get_events(out, out_size, returned) : S_OK;
    drivers[h->index].command(*in);
    return S_OK;
}

EXPORT int CloseHandle(void *handle)
{
    handle_t *h = handle;
    if (!h || h->kind != H_PORT) { errno = ERROR_INVALID_HANDLE; return 0; }
    h->kind = 0;
    free(h);
    return 1;
}

/* ---- kernel32: drive names ---- */

/* "/" is \Device\HarddiskVolume1, the other mount points 2, 3, ... in the order of /proc/mounts. */
EXPORT uint32_t QueryDosDeviceW(const uint16_t *device_name, uint16_t *target, uint32_t max)
{
    char name[4096], line[8192], mount_point[4096], device[64];
    from_utf16(device_name, name, sizeof name);

    int number = 0, volume = 0;
    if (strcmp(name, "/") == 0) {
        volume = 1;
    } else {
        FILE *mounts = fopen("/proc/mounts", "r");
        while (mounts && !volume && fgets(line, sizeof line, mounts)) {
            if (sscanf(line, "%*s %4095s", mount_point) != 1 || strcmp(mount_point, "/") == 0)
                continue;
            number++;
            if (strcmp(mount_point, name) == 0)
                volume = number + 1;
        }
        if (mounts) fclose(mounts);
    }
    if (!volume) { errno = ERROR_FILE_NOT_FOUND; return 0; }

    snprintf(device, sizeof device, "\\Device\\HarddiskVolume%d", volume);
    size_t length = to_utf16(device, NULL);
    if (length + 2 > max) { errno = ERROR_INSUFFICIENT_BUFFER; return 0; }
    to_utf16(device, target);
    target[length] = target[length + 1] = 0;
    return (uint32_t)(length + 2);
}

/* ---- the file system driver ---- */

typedef struct {
    char *path;
    int is_dir;
    int64_t size, time;
    mode_t mode;
    uid_t uid;
    gid_t gid;
} seen_t;

typedef struct { int wd; char *path; } watch_t;

static pthread_mutex_t fs_lock = PTHREAD_MUTEX_INITIALIZER;    /* the pending records */
static uint8_t *pending;
static size_t pending_length, pending_capacity;

/* Only the watching thread uses these, and Start and Stop around it. */
static int inotify_fd = -1, stop_pipe[2];
static pthread_t watcher;
static int watching;
static seen_t *seen;
static size_t seen_count;
static watch_t *watches;
static size_t watch_count;
static struct { int active; uint32_t cookie; char *path; int is_dir; } move;

#define WATCH_MASK (IN_CREATE | IN_DELETE | IN_CLOSE_WRITE | IN_MOVED_FROM | IN_MOVED_TO | IN_ATTRIB)

static int64_t file_time(const struct stat *st)
{
    return ((int64_t)st->st_mtim.tv_sec + 11644473600LL) * 10000000LL + st->st_mtim.tv_nsec / 100;
}

static void put32(uint8_t *p, uint32_t v) { memcpy(p, &v, 4); }
static void put64(uint8_t *p, int64_t v) { memcpy(p, &v, 8); }

/* The path the driver reports: the volume, then the absolute path with '\' separators. */
static size_t nt_path(const char *path, uint16_t *out)
{
    char nt[8192];
    if (!path) return 0;
    snprintf(nt, sizeof nt, "\\Device\\HarddiskVolume1%s", path);
    for (char *p = nt; *p; p++)
        if (*p == '/') *p = '\\';
    return to_utf16(nt, out) * 2;
}

static void emit(int type, const char *path, const char *new_path, int is_dir, int64_t size0, int64_t size1,
    int64_t time0, int64_t time1, const uint8_t *new_sd, uint32_t new_sd_length, const uint8_t *old_sd,
    uint32_t old_sd_length)
{
    uint32_t name_length = nt_path(path, NULL), new_name_length = nt_path(new_path, NULL);
    uint32_t length = (64 + name_length + new_name_length + new_sd_length + old_sd_length + 7) & ~7u;

    pthread_mutex_lock(&fs_lock);
    if (pending_length + length > pending_capacity) {
        pending_capacity = (pending_length + length) * 2;
        pending = realloc(pending, pending_capacity);
    }
    uint8_t *r = pending + pending_length;
    memset(r, 0, length);
    put32(r, length);
    put32(r + 4, type);
    put32(r + 8, name_length);
    put32(r + 12, new_name_length);
    put32(r + 20, new_sd_length);
    put32(r + 24, old_sd_length);
    r[28] = is_dir ? 1 : 0;
    put64(r + 32, size0);
    put64(r + 40, size1);
    put64(r + 48, time0);
    put64(r + 56, time1);
    uint8_t *data = r + 64;
    data += nt_path(path, (uint16_t *)data);
    data += nt_path(new_path, (uint16_t *)data);
    if (new_sd_length) memcpy(data, new_sd, new_sd_length);
    data += new_sd_length;
    if (old_sd_length) memcpy(data, old_sd, old_sd_length);
    pending_length += length;
    pthread_mutex_unlock(&fs_lock);
}

static uint32_t fs_get_events(uint8_t *out, uint32_t out_size, uint32_t *returned)
{
    pthread_mutex_lock(&fs_lock);
    size_t copied = 0;
    while (copied < pending_length) {
        uint32_t length;
        memcpy(&length, pending + copied, 4);
        if (copied + length > out_size) break;
        copied += length;
    }
    memcpy(out, pending, copied);
    memmove(pending, pending + copied, pending_length - copied);
    pending_length -= copied;
    *returned = (uint32_t)copied;
    uint32_t hr = pending_length ? MORE_DATA : S_OK;
    pthread_mutex_unlock(&fs_lock);
    return hr;
}

/* A self-relative security descriptor from a mode: owner S-1-22-1-uid, group S-1-22-2-gid, and
   allow ACEs for the owner, the group and Everyone with r, w, x as FILE_GENERIC_*. */
static size_t put_sid(uint8_t *p, uint8_t authority, uint32_t sub1, int has_sub2, uint32_t sub2)
{
    memset(p, 0, 8);
    p[0] = 1;
    p[1] = has_sub2 ? 2 : 1;
    p[7] = authority;
    put32(p + 8, sub1);
    if (has_sub2) put32(p + 12, sub2);
    return has_sub2 ? 16 : 12;
}

static uint32_t generic_rights(int bits)
{
    return ((bits & 4) ? 0x120089u : 0) | ((bits & 2) ? 0x120116u : 0) | ((bits & 1) ? 0x1200A0u : 0);
}

static uint32_t make_security(uint8_t *sd, const seen_t *s)
{
    uint8_t *p = sd + 20;
    memset(sd, 0, 20);
    sd[0] = 1;
    sd[2] = 0x04;                        /* SE_DACL_PRESENT */
    sd[3] = 0x80;                        /* SE_SELF_RELATIVE */
    put32(sd + 4, (uint32_t)(p - sd));
    p += put_sid(p, 22, 1, 1, s->uid);
    put32(sd + 8, (uint32_t)(p - sd));
    p += put_sid(p, 22, 2, 1, s->gid);
    put32(sd + 16, (uint32_t)(p - sd));

    uint8_t *acl = p;
    int count = 0;
    p += 8;
    int bits[3] = { (s->mode >> 6) & 7, (s->mode >> 3) & 7, s->mode & 7 };
    for (int i = 0; i < 3; i++) {
        if (!bits[i]) continue;
        uint8_t *ace = p;
        put32(ace + 4, generic_rights(bits[i]));
        size_t sid_length = i == 0 ? put_sid(ace + 8, 22, 1, 1, s->uid)
                          : i == 1 ? put_sid(ace + 8, 22, 2, 1, s->gid)
                          : put_sid(ace + 8, 1, 0, 0, 0);
        ace[0] = 0;                      /* ACCESS_ALLOWED_ACE_TYPE */
        ace[1] = 0;
        ace[2] = (uint8_t)(8 + sid_length);
        ace[3] = 0;
        p += 8 + sid_length;
        count++;
    }
    acl[0] = 2;
    acl[1] = 0;
    acl[2] = (uint8_t)((p - acl) & 0xFF);
    acl[3] = (uint8_t)((p - acl) >> 8);
    acl[4] = (uint8_t)count;
    acl[5] = acl[6] = acl[7] = 0;
    return (uint32_t)(p - sd);
}

static seen_t *find_seen(const char *path)
{
    for (size_t i = 0; i < seen_count; i++)
        if (strcmp(seen[i].path, path) == 0)
            return &seen[i];
    return NULL;
}

/* What it sees now at path, kept for later events; NULL when the path is gone. */
static seen_t *look(const char *path)
{
    struct stat st;
    if (lstat(path, &st) != 0) return NULL;
    seen_t *s = find_seen(path);
    if (!s) {
        seen = realloc(seen, (seen_count + 1) * sizeof *seen);
        s = &seen[seen_count++];
        s->path = strdup(path);
    }
    s->is_dir = S_ISDIR(st.st_mode);
    s->size = st.st_size;
    s->time = file_time(&st);
    s->mode = st.st_mode & 0777;
    s->uid = st.st_uid;
    s->gid = st.st_gid;
    return s;
}

static int under(const char *path, const char *dir)
{
    size_t n = strlen(dir);
    return strncmp(path, dir, n) == 0 && (path[n] == 0 || path[n] == '/');
}

/* Forgets path and everything under it. */
static void forget(const char *path)
{
    for (size_t i = 0; i < seen_count;) {
        if (under(seen[i].path, path)) { free(seen[i].path); seen[i] = seen[--seen_count]; }
        else i++;
    }
    for (size_t i = 0; i < watch_count;) {
        if (under(watches[i].path, path)) {
            inotify_rm_watch(inotify_fd, watches[i].wd);
            free(watches[i].path);
            watches[i] = watches[--watch_count];
        }
        else i++;
    }
}

static char *renamed(const char *path, const char *from, const char *to)
{
    char *result = malloc(strlen(to) + strlen(path) - strlen(from) + 1);
    sprintf(result, "%s%s", to, path + strlen(from));
    return result;
}

static void rename_under(const char *from, const char *to)
{
    for (size_t i = 0; i < seen_count; i++)
        if (under(seen[i].path, from)) { char *p = renamed(seen[i].path, from, to); free(seen[i].path); seen[i].path = p; }
    for (size_t i = 0; i < watch_count; i++)
        if (under(watches[i].path, from)) { char *p = renamed(watches[i].path, from, to); free(watches[i].path); watches[i].path = p; }
}

static void created(const char *path);

/* Watches dir and the folders under it; with report, what it holds and was not seen yet counts
   as created. */
static void watch_tree(const char *dir, int report)
{
    int wd = inotify_add_watch(inotify_fd, dir, WATCH_MASK);
    if (wd >= 0) {
        watches = realloc(watches, (watch_count + 1) * sizeof *watches);
        watches[watch_count].wd = wd;
        watches[watch_count++].path = strdup(dir);
    }
    DIR *d = opendir(dir);
    struct dirent *entry;
    char path[4096];
    while (d && (entry = readdir(d))) {
        if (strcmp(entry->d_name, ".") == 0 || strcmp(entry->d_name, "..") == 0) continue;
        snprintf(path, sizeof path, "%s/%s", dir, entry->d_name);
        if (report) {
            created(path);
        } else {
            seen_t *s = look(path);
            if (s && s->is_dir) watch_tree(path, 0);
        }
    }
    if (d) closedir(d);
}

static void created(const char *path)
{
    if (find_seen(path)) return;
    seen_t *s = look(path);
    if (!s) return;
    emit(CREATED, path, NULL, s->is_dir, s->size, -1, s->time, 0, NULL, 0, NULL, 0);
    if (s->is_dir) watch_tree(path, 1);
}

static void deleted(const char *path, int is_dir)
{
    seen_t *s = find_seen(path);
    emit(DELETED, path, NULL, is_dir, s ? s->size : -1, -1, s ? s->time : 0, 0, NULL, 0, NULL, 0);
    forget(path);
}

/* A move out of the watched folders. */
static void flush_move(void)
{
    if (!move.active) return;
    deleted(move.path, move.is_dir);
    free(move.path);
    move.active = 0;
}

static void handle(const struct inotify_event *ev)
{
    const char *dir = NULL;
    for (size_t i = 0; i < watch_count; i++)
        if (watches[i].wd == ev->wd) dir = watches[i].path;
    if (ev->mask & IN_IGNORED) {
        for (size_t i = 0; i < watch_count; i++)
            if (watches[i].wd == ev->wd) { free(watches[i].path); watches[i] = watches[--watch_count]; break; }
        return;
    }
    if (!dir || !ev->len) return;

    char path[4096];
    snprintf(path, sizeof path, "%s/%s", dir, ev->name);
    int is_dir = (ev->mask & IN_ISDIR) != 0;

    if (move.active && !((ev->mask & IN_MOVED_TO) && ev->cookie == move.cookie))
        flush_move();

    if (ev->mask & IN_CREATE) {
        created(path);
    } else if (ev->mask & IN_CLOSE_WRITE) {
        seen_t *s = find_seen(path);
        int64_t old_size = s ? s->size : -1, old_time = s ? s->time : 0;
        if ((s = look(path)))
            emit(WRITTEN, path, NULL, 0, s->size, old_size, s->time, old_time, NULL, 0, NULL, 0);
    } else if (ev->mask & IN_DELETE) {
        deleted(path, is_dir);
    } else if (ev->mask & IN_MOVED_FROM) {
        move.active = 1;
        move.cookie = ev->cookie;
        move.path = strdup(path);
        move.is_dir = is_dir;
    } else if (ev->mask & IN_MOVED_TO) {
        if (move.active) {
            emit(MOVED, move.path, path, is_dir, -1, -1, 0, 0, NULL, 0, NULL, 0);
            forget(path);
            rename_under(move.path, path);
            free(move.path);
            move.active = 0;
        } else {
            created(path);
        }
    } else if (ev->mask & IN_ATTRIB) {
        seen_t *s = find_seen(path);
        if (!s) return;
        seen_t old = *s;
        s = look(path);
        if (s && (s->mode != old.mode || s->uid != old.uid || s->gid != old.gid)) {
            uint8_t new_sd[256], old_sd[256];
            uint32_t new_length = make_security(new_sd, s), old_length = make_security(old_sd, &old);
            emit(SECURITYSET, path, NULL, s->is_dir, s->size, old.size, s->time, old.time,
                new_sd, new_length, old_sd, old_length);
        }
    }
}

/* Reads inotify until Stop; what the kernel had queued by then is still read. */
static void *watch_proc(void *unused)
{
    (void)unused;
    char buffer[64 * 1024] __attribute__((aligned(__alignof__(struct inotify_event))));
    for (;;) {
        struct pollfd fds[2] = { { inotify_fd, POLLIN, 0 }, { stop_pipe[0], POLLIN, 0 } };
        /* A move out shows as a lone IN_MOVED_FROM: it is taken as one when nothing follows. */
        int n = poll(fds, 2, move.active ? 50 : -1);
        if (n == 0) { flush_move(); continue; }
        if (fds[0].revents & POLLIN) {
            ssize_t length;
            while ((length = read(inotify_fd, buffer, sizeof buffer)) > 0) {
                for (char *p = buffer; p < buffer + length;) {
                    struct inotify_event *ev = (struct inotify_event *)p;
                    handle(ev);
                    p += sizeof *ev + ev->len;
                }
            }
            continue;
        }
        if (fds[1].revents) break;
    }
    flush_move();
    return NULL;
}

static void fs_stop(void)
{
    if (!watching) return;
    write(stop_pipe[1], "", 1);
    pthread_join(watcher, NULL);
    close(stop_pipe[0]);
    close(stop_pipe[1]);
    close(inotify_fd);
    inotify_fd = -1;
    for (size_t i = 0; i < seen_count; i++) free(seen[i].path);
    for (size_t i = 0; i < watch_count; i++) free(watches[i].path);
    seen_count = watch_count = 0;
    watching = 0;
}

static void fs_command(int cmd)
{
    static pthread_mutex_t command_lock = PTHREAD_MUTEX_INITIALIZER;
    pthread_mutex_lock(&command_lock);
    if (cmd == CMD_START && !watching) {
        pthread_mutex_lock(&fs_lock);
        pending_length = 0;
        pthread_mutex_unlock(&fs_lock);
        inotify_fd = inotify_init1(IN_NONBLOCK | IN_CLOEXEC);
        pipe(stop_pipe);
        const char *folders = getenv("MSIGFSM_WATCH");
        char *list = strdup(folders ? folders : "");
        for (char *save = NULL, *folder = strtok_r(list, ":", &save); folder; folder = strtok_r(NULL, ":", &save)) {
            char full[4096];
            if (realpath(folder, full)) {
                look(full);
                watch_tree(full, 0);
            }
        }
        free(list);
        watching = 1;
        pthread_create(&watcher, NULL, watch_proc, NULL);
    } else if (cmd == CMD_STOP) {
        fs_stop();
    }
    pthread_mutex_unlock(&command_lock);
}
