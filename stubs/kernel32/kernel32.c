/*
 * kernel32.c: a Linux STAND-IN for the six kernel32 calls that the launcher P/Invokes. It is built
 * only for the tests and is not Windows. On Linux, .NET looks for DllImport("kernel32.dll") as
 * libkernel32.dll.so beside the test assembly, so the test build compiles this file under that name:
 *
 *   gcc -shared -fPIC -O2 -Wall -Wextra -o libkernel32.dll.so kernel32.c
 *
 * Entry points, as src/ declares them:
 *   GameIntegrity.cs: CreateFile (EntryPoint "CreateFile", CharSet.Unicode, so the path is UTF-16),
 *                     GetFileInformationByHandle, SetFileInformationByHandle (classes 0 and 3 only).
 *   Download/Net.cs:  WriteFile (with an OVERLAPPED offset), FlushFileBuffers, MoveFileEx (UTF-16).
 *   Only these exact names are exported: on Linux, .NET looks up the name as written and appends no
 *   A/W suffix (a library with only CreateFileW gives EntryPointNotFoundException). SystemInfo.cs's
 *   IsWow64Process2 and GetCurrentProcess are left out on purpose, because that code catches the
 *   failure.
 *
 * Handles: a handle is the file descriptor itself, and INVALID_HANDLE_VALUE is (intptr_t)-1. On Linux
 * .NET treats a SafeFileHandle's value as an fd. It wraps the value for new FileStream(handle, ...)
 * and releases it with close(2). CloseHandle is neither declared nor needed. Descriptors are
 * O_CLOEXEC. Handles that this file opens are recorded, with their access mask, in a table keyed by
 * fd and checked against fstat. Handles from elsewhere, such as a FileStream's, get an access mask
 * inferred from their open mode, and that mask never includes DELETE.
 *
 * Errors: with SetLastError=true on Unix, .NET reads errno as the "last Win32 error", so errno is set
 * to a Windows code (see win32_from_errno). NativeFile compares 5, 32 and 33 (IsSharingViolation) and
 * 39 and 112 (IsDiskFull). This file produces:
 *   2 FILE_NOT_FOUND, 3 PATH_NOT_FOUND (a parent directory is missing), 5 ACCESS_DENIED,
 *   32 SHARING_VIOLATION, 112 DISK_FULL (from ENOSPC and EDQUOT), 80 FILE_EXISTS (CREATE_NEW),
 *   183 ALREADY_EXISTS (MoveFileEx or a rename without replace; also set on SUCCESS of
 *   CREATE_ALWAYS/OPEN_ALWAYS over an existing file, as Windows does), 6 INVALID_HANDLE,
 *   87 INVALID_PARAMETER, 24 BAD_LENGTH, 17 NOT_SAME_DEVICE, 50 NOT_SUPPORTED, 123 INVALID_NAME.
 * On success errno is 0. 33 and 39 are never produced.
 *
 * Windows behaviour that is copied because callers depend on it:
 *   - A read-only target of a replace gives ACCESS_DENIED. ClearReadOnlyIfRegularFile and the engine
 *     exist because of this. "Read-only" uses .NET-on-Unix's rule (File.GetAttributes): the class
 *     (owner, group or other) that the effective user falls into has the read bit set and the write
 *     bit clear. It is checked by mode bits, so it also holds when running as root.
 *   - Opening a directory needs FILE_FLAG_BACKUP_SEMANTICS (0x02000000); otherwise ACCESS_DENIED.
 *   - FILE_FLAG_OPEN_REPARSE_POINT (0x00200000) opens a final symlink itself, with O_PATH|O_NOFOLLOW,
 *     and reports FILE_ATTRIBUTE_REPARSE_POINT.
 *   - Sharing uses the same advisory flock(2) scheme as .NET on Unix, so it works with FileStreams:
 *     FileShare.None takes LOCK_EX and anything else LOCK_SH, with EWOULDBLOCK giving
 *     SHARING_VIOLATION. Attribute-only opens, such as 0x80 or 0x180, take no lock, as on Windows.
 *     Replacing a target that someone holds open gives ACCESS_DENIED. Moving a source that someone
 *     holds open gives SHARING_VIOLATION. "Held open" means another descriptor holds a flock on it,
 *     which every .NET FileStream does, even one opened with FileShare.Delete; that one case is stricter
 *     than Windows. DOTNET_SYSTEM_IO_DISABLEFILELOCKING=1 or true turns off all flock use here, as it
 *     does in .NET.
 * Not emulated: finer share modes (flock knows only None versus the rest, so share=Read does not shut
 * out a writer that is already open), sharing on directories (a locked directory can still be renamed
 * or deleted),
 * FILE_FLAG_DELETE_ON_CLOSE (it gives NOT_SUPPORTED), MOVEFILE_COPY_ALLOWED across file systems
 * (NOT_SAME_DEVICE), MOVEFILE_DELAY_UNTIL_REBOOT (NOT_SUPPORTED), ACLs, and setting creation or
 * change times. Paths are taken as Linux paths. Only a leading \\?\ or \??\ is removed; a backslash
 * anywhere else is an ordinary file-name character, as it is to .NET on Unix.
 */
#define _GNU_SOURCE
#include <errno.h>
#include <fcntl.h>
#include <limits.h>
#include <pthread.h>
#include <stddef.h>
#include <stdint.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>
#include <sys/file.h>
#include <sys/stat.h>
#include <sys/types.h>
#include <time.h>
#include <unistd.h>

#define EXPORT __attribute__((visibility("default")))
typedef int32_t BOOL;
typedef uint16_t WCHAR;

/* Win32 error codes */
enum {
    ERROR_FILE_NOT_FOUND = 2, ERROR_PATH_NOT_FOUND = 3, ERROR_TOO_MANY_OPEN_FILES = 4,
    ERROR_ACCESS_DENIED = 5, ERROR_INVALID_HANDLE = 6, ERROR_NOT_ENOUGH_MEMORY = 8,
    ERROR_NOT_SAME_DEVICE = 17, ERROR_WRITE_PROTECT = 19, ERROR_BAD_LENGTH = 24,
    ERROR_GEN_FAILURE = 31, ERROR_SHARING_VIOLATION = 32, ERROR_NOT_SUPPORTED = 50,
    ERROR_FILE_EXISTS = 80, ERROR_INVALID_PARAMETER = 87, ERROR_DISK_FULL = 112,
    ERROR_INVALID_NAME = 123, ERROR_DIR_NOT_EMPTY = 145, ERROR_ALREADY_EXISTS = 183,
    ERROR_FILENAME_EXCED_RANGE = 206, ERROR_FILE_TOO_LARGE = 223, ERROR_IO_DEVICE = 1117,
    ERROR_CANT_RESOLVE_FILENAME = 1921
};

/* Access rights */
#define FILE_READ_DATA        0x00000001u
#define FILE_WRITE_DATA       0x00000002u
#define FILE_APPEND_DATA      0x00000004u
#define FILE_EXECUTE          0x00000020u
#define FILE_READ_ATTRIBUTES  0x00000080u
#define FILE_WRITE_ATTRIBUTES 0x00000100u
#define DELETE_ACCESS         0x00010000u
#define MAXIMUM_ALLOWED       0x02000000u
#define GENERIC_ALL           0x10000000u
#define GENERIC_EXECUTE       0x20000000u
#define GENERIC_WRITE         0x40000000u
#define GENERIC_READ          0x80000000u

/* Share modes (the FileShare enum) */
#define FILE_SHARE_READ   1u
#define FILE_SHARE_WRITE  2u
#define FILE_SHARE_DELETE 4u

/* Creation dispositions */
#define CREATE_NEW        1u
#define CREATE_ALWAYS     2u
#define OPEN_EXISTING     3u
#define OPEN_ALWAYS       4u
#define TRUNCATE_EXISTING 5u

/* Flags and attributes */
#define FILE_ATTRIBUTE_READONLY      0x00000001u
#define FILE_ATTRIBUTE_HIDDEN        0x00000002u
#define FILE_ATTRIBUTE_DIRECTORY     0x00000010u
#define FILE_ATTRIBUTE_NORMAL        0x00000080u
#define FILE_ATTRIBUTE_REPARSE_POINT 0x00000400u
#define FILE_FLAG_OPEN_REPARSE_POINT 0x00200000u
#define FILE_FLAG_BACKUP_SEMANTICS   0x02000000u
#define FILE_FLAG_DELETE_ON_CLOSE    0x04000000u
#define FILE_FLAG_WRITE_THROUGH      0x80000000u

/* MoveFileEx flags */
#define MOVEFILE_REPLACE_EXISTING      0x01u
#define MOVEFILE_COPY_ALLOWED          0x02u
#define MOVEFILE_DELAY_UNTIL_REBOOT    0x04u
#define MOVEFILE_WRITE_THROUGH         0x08u
#define MOVEFILE_CREATE_HARDLINK       0x10u
#define MOVEFILE_FAIL_IF_NOT_TRACKABLE 0x20u

/* FILE_INFO_BY_HANDLE_CLASS values that are implemented */
#define FileBasicInfo  0
#define FileRenameInfo 3

/* Seconds from 1601-01-01 to 1970-01-01 */
#define EPOCH_DIFF 11644473600LL

/* Layouts that match the C# declarations (x64) */
typedef struct { uint32_t dwLowDateTime, dwHighDateTime; } FILETIME;
typedef struct {                     /* GameIntegrity.FileInformation */
    uint32_t dwFileAttributes;
    FILETIME ftCreationTime, ftLastAccessTime, ftLastWriteTime;
    uint32_t dwVolumeSerialNumber, nFileSizeHigh, nFileSizeLow, nNumberOfLinks;
    uint32_t nFileIndexHigh, nFileIndexLow;
} BY_HANDLE_FILE_INFORMATION;
typedef struct {                     /* System.Threading.NativeOverlapped */
    uintptr_t Internal, InternalHigh;
    uint32_t Offset, OffsetHigh;
    intptr_t hEvent;
} OVERLAPPED;
typedef struct {                     /* FILE_BASIC_INFO: 40 bytes with padding */
    int64_t CreationTime, LastAccessTime, LastWriteTime, ChangeTime;
    uint32_t FileAttributes;
} FILE_BASIC_INFO;
/* FILE_RENAME_INFO: ReplaceIfExists at 0, RootDirectory at 8, FileNameLength at 16, FileName at 20 */
#define RENAME_ROOT_OFF 8
#define RENAME_LEN_OFF 16
#define RENAME_NAME_OFF 20

_Static_assert(sizeof(BY_HANDLE_FILE_INFORMATION) == 52, "BY_HANDLE_FILE_INFORMATION layout");
_Static_assert(sizeof(OVERLAPPED) == 32, "OVERLAPPED layout");
_Static_assert(sizeof(FILE_BASIC_INFO) == 40, "FILE_BASIC_INFO layout");
_Static_assert(sizeof(void *) == 8, "64-bit layouts only");

/* ------------------------------------------------------------------ errors */

static int path_parent_missing(const char *path)
{
    /* Windows reports PATH_NOT_FOUND instead of FILE_NOT_FOUND when a directory on the way is missing. */
    char buf[PATH_MAX];
    struct stat st;
    size_t n = strlen(path);
    if (n >= sizeof buf) return 0;
    memcpy(buf, path, n + 1);
    while (n > 1 && buf[n - 1] == '/') buf[--n] = 0;      /* trailing slashes */
    char *slash = strrchr(buf, '/');
    if (!slash) return 0;                                 /* relative name in cwd */
    if (slash == buf) return 0;                           /* parent is "/" */
    *slash = 0;
    return stat(buf, &st) != 0 || !S_ISDIR(st.st_mode);
}

static int win32_from_errno(int e, const char *path)
{
    switch (e) {
    case 0: return 0;
    case ENOENT: return path && path_parent_missing(path) ? ERROR_PATH_NOT_FOUND : ERROR_FILE_NOT_FOUND;
    case ENOTDIR: return ERROR_PATH_NOT_FOUND;
    case EACCES: case EPERM: case EISDIR: return ERROR_ACCESS_DENIED;
    case EEXIST: return ERROR_ALREADY_EXISTS;
    case ENOTEMPTY: return ERROR_DIR_NOT_EMPTY;
    case EWOULDBLOCK: case EBUSY: case ETXTBSY: return ERROR_SHARING_VIOLATION;
    case ENOSPC: case EDQUOT: return ERROR_DISK_FULL;
    case EFBIG: return ERROR_FILE_TOO_LARGE;
    case EROFS: return ERROR_WRITE_PROTECT;
    case EXDEV: return ERROR_NOT_SAME_DEVICE;
    case EBADF: return ERROR_INVALID_HANDLE;
    case EMFILE: case ENFILE: return ERROR_TOO_MANY_OPEN_FILES;
    case ENOMEM: return ERROR_NOT_ENOUGH_MEMORY;
    case ENAMETOOLONG: return ERROR_FILENAME_EXCED_RANGE;
    case ELOOP: return ERROR_CANT_RESOLVE_FILENAME;
    case EINVAL: return ERROR_INVALID_PARAMETER;
    case EIO: return ERROR_IO_DEVICE;
    case EOPNOTSUPP: return ERROR_NOT_SUPPORTED;
    default: return ERROR_GEN_FAILURE;
    }
}

static BOOL fail(int win32) { errno = win32; return 0; }
static BOOL ok(void) { errno = 0; return 1; }

/* ------------------------------------------------------------------ paths */

/* Converts UTF-16 to a malloc'ed UTF-8 string. len < 0 means NUL-terminated. Returns a Win32 code. */
static int utf16_to_utf8(const WCHAR *s, ptrdiff_t len, char **out)
{
    *out = NULL;
    if (!s) return ERROR_PATH_NOT_FOUND;
    if (len < 0) for (len = 0; s[len]; len++) { }
    /* Drops a \\?\ or \??\ prefix (a long-path or NT-namespace marker). */
    if (len >= 4 && s[0] == '\\' && (s[1] == '\\' || s[1] == '?') && s[2] == '?' && s[3] == '\\') {
        s += 4; len -= 4;
        if (len >= 2 && s[1] == ':') return ERROR_PATH_NOT_FOUND;   /* a drive letter has no Linux form */
    }
    char *buf = malloc((size_t)len * 3 + 1);
    if (!buf) return ERROR_NOT_ENOUGH_MEMORY;
    size_t o = 0;
    for (ptrdiff_t i = 0; i < len; i++) {
        uint32_t c = s[i];
        if (c == 0) { free(buf); return ERROR_INVALID_NAME; }
        if (c >= 0xD800 && c <= 0xDBFF && i + 1 < len && s[i + 1] >= 0xDC00 && s[i + 1] <= 0xDFFF) {
            c = 0x10000 + ((c - 0xD800) << 10) + (s[++i] - 0xDC00);
        } else if (c >= 0xD800 && c <= 0xDFFF) {
            free(buf); return ERROR_INVALID_NAME;                      /* unpaired surrogate */
        }
        if (c < 0x80) buf[o++] = (char)c;
        else if (c < 0x800) { buf[o++] = (char)(0xC0 | c >> 6); buf[o++] = (char)(0x80 | (c & 0x3F)); }
        else if (c < 0x10000) {
            buf[o++] = (char)(0xE0 | c >> 12); buf[o++] = (char)(0x80 | ((c >> 6) & 0x3F));
            buf[o++] = (char)(0x80 | (c & 0x3F));
        } else {
            buf[o++] = (char)(0xF0 | c >> 18); buf[o++] = (char)(0x80 | ((c >> 12) & 0x3F));
            buf[o++] = (char)(0x80 | ((c >> 6) & 0x3F)); buf[o++] = (char)(0x80 | (c & 0x3F));
        }
    }
    buf[o] = 0;
    if (o == 0) { free(buf); return ERROR_PATH_NOT_FOUND; }            /* CreateFileW(L"") does the same */
    *out = buf;
    return 0;
}

static void proc_fd_path(int fd, char *buf, size_t n) { snprintf(buf, n, "/proc/self/fd/%d", fd); }

/* Returns the current name of fd in buf (malloc'ed) if that name still leads to the same inode. */
static int fd_current_path(int fd, const struct stat *fst, char **out)
{
    char link[64], target[PATH_MAX];
    struct stat st;
    proc_fd_path(fd, link, sizeof link);
    ssize_t n = readlink(link, target, sizeof target - 1);
    if (n < 0) return win32_from_errno(errno, NULL);
    target[n] = 0;
    if (target[0] != '/' || lstat(target, &st) != 0 || st.st_dev != fst->st_dev || st.st_ino != fst->st_ino)
        return ERROR_FILE_NOT_FOUND;                                   /* unlinked, or not a path */
    *out = strdup(target);
    return *out ? 0 : ERROR_NOT_ENOUGH_MEMORY;
}

/* ------------------------------------------------------------------ file-system rules */

static int is_member_of_group(gid_t gid)
{
    if (gid == getegid()) return 1;
    gid_t groups[256];
    int n = getgroups(256, groups);
    for (int i = 0; i < n; i++) if (groups[i] == gid) return 1;
    return 0;
}

/* FileAttributes.ReadOnly as .NET on Unix derives it: the caller's class (owner, group or other) may
   read but not write. Mode 0000 is therefore not read-only. */
static int mode_read_only(const struct stat *st)
{
    if (S_ISLNK(st->st_mode)) return 0;
    int owner = st->st_uid == geteuid(), group = !owner && is_member_of_group(st->st_gid);
    mode_t r = owner ? S_IRUSR : group ? S_IRGRP : S_IROTH;
    mode_t w = owner ? S_IWUSR : group ? S_IWGRP : S_IWOTH;
    return (st->st_mode & r) != 0 && (st->st_mode & w) == 0;
}

static int locking_enabled(void)
{
    const char *v = getenv("DOTNET_SYSTEM_IO_DISABLEFILELOCKING");
    return !(v && (strcmp(v, "1") == 0 || strcasecmp(v, "true") == 0));
}

/* Does another descriptor hold a flock on this regular file? Every .NET FileStream holds one. */
static int held_open_elsewhere(const char *path)
{
    if (!locking_enabled()) return 0;
    int fd = open(path, O_RDONLY | O_NONBLOCK | O_NOFOLLOW | O_CLOEXEC | O_NOCTTY);
    if (fd < 0) return 0;
    struct stat st;
    int busy = 0;
    if (fstat(fd, &st) == 0 && S_ISREG(st.st_mode)) {
        if (flock(fd, LOCK_EX | LOCK_NB) != 0) busy = errno == EWOULDBLOCK;
        else flock(fd, LOCK_UN);
    }
    close(fd);
    return busy;
}

static void fsync_parent(const char *path)
{
    char buf[PATH_MAX];
    size_t n = strlen(path);
    if (n >= sizeof buf) return;
    memcpy(buf, path, n + 1);
    char *slash = strrchr(buf, '/');
    if (!slash) strcpy(buf, ".");
    else if (slash == buf) buf[1] = 0;
    else *slash = 0;
    int fd = open(buf, O_RDONLY | O_DIRECTORY | O_CLOEXEC);
    if (fd >= 0) { fsync(fd); close(fd); }
}

/* ------------------------------------------------------------------ handle table */

typedef struct {
    int used;
    dev_t dev;
    ino_t ino;
    int mode;          /* fcntl(F_GETFL) & (O_ACCMODE | O_PATH) when opened */
    uint32_t access;   /* normalized access mask */
} handle_info;

static handle_info *table;
static size_t table_len;
static pthread_mutex_t table_lock = PTHREAD_MUTEX_INITIALIZER;

static void table_put(int fd, const struct stat *st, int mode, uint32_t access)
{
    pthread_mutex_lock(&table_lock);
    if ((size_t)fd >= table_len) {
        size_t n = table_len ? table_len : 256;
        while (n <= (size_t)fd) n *= 2;
        handle_info *t = realloc(table, n * sizeof *t);
        if (t) { memset(t + table_len, 0, (n - table_len) * sizeof *t); table = t; table_len = n; }
    }
    if ((size_t)fd < table_len) table[fd] = (handle_info){ 1, st->st_dev, st->st_ino, mode, access };
    pthread_mutex_unlock(&table_lock);
}

/* The access mask of fd: the recorded one if this file opened it and the fd still names that file,
   otherwise one inferred from the open mode (FileStream handles, for example), which has no DELETE. */
static uint32_t handle_access(int fd, const struct stat *st, int mode)
{
    uint32_t access = 0;
    int known = 0;
    pthread_mutex_lock(&table_lock);
    if (fd >= 0 && (size_t)fd < table_len && table[fd].used) {
        if (table[fd].dev == st->st_dev && table[fd].ino == st->st_ino && table[fd].mode == mode) {
            known = 1; access = table[fd].access;
        } else table[fd].used = 0;                                     /* fd closed and reused */
    }
    pthread_mutex_unlock(&table_lock);
    if (known) return access;
    if (mode & O_PATH) return FILE_READ_ATTRIBUTES;
    switch (mode & O_ACCMODE) {
    case O_RDONLY: return FILE_READ_DATA | FILE_READ_ATTRIBUTES;
    case O_WRONLY: return FILE_WRITE_DATA | FILE_APPEND_DATA | FILE_READ_ATTRIBUTES | FILE_WRITE_ATTRIBUTES;
    default: return FILE_READ_DATA | FILE_WRITE_DATA | FILE_APPEND_DATA | FILE_READ_ATTRIBUTES | FILE_WRITE_ATTRIBUTES;
    }
}

/* fstat plus the open mode; a Win32 code on failure. */
static int inspect_fd(intptr_t h, int *fd, struct stat *st, int *mode)
{
    if (h == -1 || h < 0 || h > INT_MAX) return ERROR_INVALID_HANDLE;
    *fd = (int)h;
    int fl = fcntl(*fd, F_GETFL);
    if (fl < 0 || fstat(*fd, st) != 0) return ERROR_INVALID_HANDLE;
    *mode = fl & (O_ACCMODE | O_PATH);
    return 0;
}

static uint32_t normalize_access(uint32_t a)
{
    if (a & (GENERIC_ALL | MAXIMUM_ALLOWED))
        a |= FILE_READ_DATA | FILE_WRITE_DATA | FILE_APPEND_DATA | FILE_READ_ATTRIBUTES | FILE_WRITE_ATTRIBUTES | DELETE_ACCESS;
    if (a & GENERIC_READ) a |= FILE_READ_DATA | FILE_READ_ATTRIBUTES;
    if (a & GENERIC_WRITE) a |= FILE_WRITE_DATA | FILE_APPEND_DATA | FILE_WRITE_ATTRIBUTES;
    if (a & GENERIC_EXECUTE) a |= FILE_EXECUTE | FILE_READ_ATTRIBUTES;
    return a & ~(GENERIC_ALL | GENERIC_READ | GENERIC_WRITE | GENERIC_EXECUTE | MAXIMUM_ALLOWED);
}

/* ------------------------------------------------------------------ CreateFile */

static int open_existing(const char *path, int oflags, uint32_t flags, int *opened_path)
{
    int fd = open(path, oflags);
    *opened_path = (oflags & O_PATH) != 0;
    if (fd >= 0) return fd;
    int e = errno;
    struct stat st;
    if ((e == ELOOP || e == EMLINK) && (oflags & O_NOFOLLOW) && lstat(path, &st) == 0 && S_ISLNK(st.st_mode)) {
        /* FILE_FLAG_OPEN_REPARSE_POINT on a symlink: open the link itself. */
        fd = open(path, O_PATH | O_NOFOLLOW | O_CLOEXEC);
        if (fd >= 0) { *opened_path = 1; return fd; }
    } else if (e == EISDIR && (flags & FILE_FLAG_BACKUP_SEMANTICS)) {
        /* Windows opens directories for any access with backup semantics. */
        int base = O_DIRECTORY | O_CLOEXEC | (oflags & O_NOFOLLOW);
        fd = open(path, O_RDONLY | base);
        if (fd < 0 && errno == EACCES) { fd = open(path, O_PATH | base); if (fd >= 0) *opened_path = 1; }
        if (fd >= 0) return fd;
    }
    errno = e;
    return -1;
}

EXPORT intptr_t CreateFile(const WCHAR *lpFileName, uint32_t dwDesiredAccess, uint32_t dwShareMode,
                           void *lpSecurityAttributes, uint32_t dwCreationDisposition,
                           uint32_t dwFlagsAndAttributes, intptr_t hTemplateFile)
{
    (void)lpSecurityAttributes; (void)hTemplateFile;
    char *path;
    int err = utf16_to_utf8(lpFileName, -1, &path);
    if (err) { errno = err; return -1; }

    uint32_t access = normalize_access(dwDesiredAccess);
    uint32_t disp = dwCreationDisposition;
    int want_read = (access & (FILE_READ_DATA | FILE_EXECUTE)) != 0;
    int want_write = (access & (FILE_WRITE_DATA | FILE_APPEND_DATA)) != 0;
    int data_access = want_read || want_write || (access & DELETE_ACCESS);

    if (disp < CREATE_NEW || disp > TRUNCATE_EXISTING || (dwShareMode & ~7u)) { err = ERROR_INVALID_PARAMETER; goto out_err; }
    if (disp == TRUNCATE_EXISTING && !want_write) { err = ERROR_INVALID_PARAMETER; goto out_err; }
    if (dwFlagsAndAttributes & FILE_FLAG_DELETE_ON_CLOSE) { err = ERROR_NOT_SUPPORTED; goto out_err; }

    /* Attribute-only and DELETE-only handles need no data access, so O_PATH serves them; fchmod and
       futimens then go through /proc/self/fd. */
    int oflags = O_CLOEXEC | O_NOCTTY;
    if (want_read && want_write) oflags |= O_RDWR;
    else if (want_write) oflags |= O_WRONLY;
    else if (want_read) oflags |= O_RDONLY;
    else oflags |= O_PATH;
    if (dwFlagsAndAttributes & FILE_FLAG_OPEN_REPARSE_POINT) oflags |= O_NOFOLLOW;
    if ((dwFlagsAndAttributes & FILE_FLAG_WRITE_THROUGH) && want_write) oflags |= O_DSYNC;
    mode_t perm = (dwFlagsAndAttributes & FILE_ATTRIBUTE_READONLY) ? 0444 : 0666;

    int fd = -1, existed = 0, opened_path = 0;
    if (disp == CREATE_NEW || disp == CREATE_ALWAYS || disp == OPEN_ALWAYS) {
        int cflags = (oflags & O_PATH) ? ((oflags & ~O_PATH) | O_WRONLY) : oflags;
        fd = open(path, cflags | O_CREAT | O_EXCL, perm);
        if (fd >= 0 && (oflags & O_PATH)) { close(fd); fd = -1; }    /* created; reopened below */
        else if (fd < 0 && errno == EEXIST) {
            if (disp == CREATE_NEW) { err = ERROR_FILE_EXISTS; goto out_err; }
            existed = 1;
        } else if (fd < 0) {
            err = win32_from_errno(errno, path); goto out_err;
        }
    }
    if (fd < 0) {
        fd = open_existing(path, oflags, dwFlagsAndAttributes, &opened_path);
        if (fd < 0) { err = win32_from_errno(errno, path); goto out_err; }
    }

    struct stat st;
    if (fstat(fd, &st) != 0) { err = win32_from_errno(errno, path); goto out_close; }
    if (S_ISDIR(st.st_mode) && !(dwFlagsAndAttributes & FILE_FLAG_BACKUP_SEMANTICS)) { err = ERROR_ACCESS_DENIED; goto out_close; }
    int truncate_it = disp == TRUNCATE_EXISTING || (disp == CREATE_ALWAYS && existed);
    if (S_ISDIR(st.st_mode) && truncate_it) { err = ERROR_ACCESS_DENIED; goto out_close; }
    /* A read-only file cannot be opened for writing or truncated, even by root. */
    int preexisting = existed || disp == OPEN_EXISTING || disp == TRUNCATE_EXISTING;
    if (S_ISREG(st.st_mode) && preexisting && (want_write || truncate_it) && mode_read_only(&st)) {
        err = ERROR_ACCESS_DENIED; goto out_close;
    }

    /* Sharing, with .NET's flock scheme. It is taken before truncation, so a refused open changes nothing. */
    if (S_ISREG(st.st_mode) && !opened_path && data_access && locking_enabled()) {
        int op = (dwShareMode & (FILE_SHARE_READ | FILE_SHARE_WRITE | FILE_SHARE_DELETE)) == 0 ? LOCK_EX : LOCK_SH;
        if (flock(fd, op | LOCK_NB) != 0 && errno == EWOULDBLOCK) { err = ERROR_SHARING_VIOLATION; goto out_close; }
    }
    if (truncate_it && S_ISREG(st.st_mode)) {
        int r;
        if (opened_path) { char p[64]; proc_fd_path(fd, p, sizeof p); r = truncate(p, 0); }
        else r = ftruncate(fd, 0);
        if (r != 0) { err = win32_from_errno(errno, path); goto out_close; }
    }

    int fl = fcntl(fd, F_GETFL);
    table_put(fd, &st, fl < 0 ? 0 : fl & (O_ACCMODE | O_PATH), access);
    free(path);
    errno = (existed && (disp == CREATE_ALWAYS || disp == OPEN_ALWAYS)) ? ERROR_ALREADY_EXISTS : 0;
    return fd;

out_close:
    close(fd);
out_err:
    free(path);
    errno = err;
    return -1;
}

/* ------------------------------------------------------------------ GetFileInformationByHandle */

static FILETIME to_filetime(int64_t sec, long nsec)
{
    int64_t t = sec + EPOCH_DIFF;
    uint64_t v = t < 0 ? 0 : (uint64_t)t * 10000000u + (uint64_t)nsec / 100u;
    return (FILETIME){ (uint32_t)v, (uint32_t)(v >> 32) };
}

static uint32_t attributes_of(int fd, const struct stat *st)
{
    uint32_t a = 0;
    if (S_ISDIR(st->st_mode)) a |= FILE_ATTRIBUTE_DIRECTORY;
    if (S_ISLNK(st->st_mode)) a |= FILE_ATTRIBUTE_REPARSE_POINT;
    if (mode_read_only(st)) a |= FILE_ATTRIBUTE_READONLY;
    /* .NET on Unix reports a dot-name as Hidden. */
    char link[64], target[PATH_MAX];
    proc_fd_path(fd, link, sizeof link);
    ssize_t n = readlink(link, target, sizeof target - 1);
    if (n > 0) {
        target[n] = 0;
        const char *base = strrchr(target, '/');
        base = base ? base + 1 : target;
        if (base[0] == '.' && strcmp(base, ".") && strcmp(base, "..")) a |= FILE_ATTRIBUTE_HIDDEN;
    }
    return a ? a : FILE_ATTRIBUTE_NORMAL;
}

EXPORT BOOL GetFileInformationByHandle(intptr_t hFile, BY_HANDLE_FILE_INFORMATION *info)
{
    int fd, mode;
    struct stat st;
    int err = inspect_fd(hFile, &fd, &st, &mode);
    if (err) return fail(err);
    if (!info) return fail(ERROR_INVALID_PARAMETER);

    /* Creation time is the earlier of mtime and ctime, which is what .NET on Linux reports as
       File.GetCreationTime (it does not read the birth time). */
    struct timespec created = st.st_mtim;
    if (st.st_ctim.tv_sec < created.tv_sec || (st.st_ctim.tv_sec == created.tv_sec && st.st_ctim.tv_nsec < created.tv_nsec))
        created = st.st_ctim;

    uint64_t size = S_ISREG(st.st_mode) ? (uint64_t)st.st_size : 0;
    uint64_t dev = (uint64_t)st.st_dev, ino = (uint64_t)st.st_ino;
    memset(info, 0, sizeof *info);
    info->dwFileAttributes = attributes_of(fd, &st);
    info->ftCreationTime = to_filetime(created.tv_sec, created.tv_nsec);
    info->ftLastAccessTime = to_filetime(st.st_atim.tv_sec, st.st_atim.tv_nsec);
    info->ftLastWriteTime = to_filetime(st.st_mtim.tv_sec, st.st_mtim.tv_nsec);
    info->dwVolumeSerialNumber = (uint32_t)(dev ^ (dev >> 32));
    info->nFileSizeHigh = (uint32_t)(size >> 32);
    info->nFileSizeLow = (uint32_t)size;
    /* Windows reports one link for a directory; Linux counts "." and every subdirectory's "..". */
    info->nNumberOfLinks = S_ISDIR(st.st_mode) ? 1u : (uint32_t)st.st_nlink;
    info->nFileIndexHigh = (uint32_t)(ino >> 32);
    info->nFileIndexLow = (uint32_t)ino;
    return ok();
}

/* ------------------------------------------------------------------ SetFileInformationByHandle */

static int filetime_to_timespec(int64_t ft, struct timespec *ts)
{
    /* 0 leaves the time as it is; -1 and -2 (stop or resume automatic updates) do too. */
    if (ft == 0 || ft == -1 || ft == -2) { ts->tv_sec = 0; ts->tv_nsec = UTIME_OMIT; return 0; }
    if (ft < 0) return ERROR_INVALID_PARAMETER;
    ts->tv_sec = (time_t)(ft / 10000000 - EPOCH_DIFF);
    ts->tv_nsec = (long)(ft % 10000000) * 100;
    return 0;
}

static BOOL set_basic_info(int fd, const struct stat *st, int mode, const uint8_t *buf, uint32_t size)
{
    if (size < sizeof(FILE_BASIC_INFO)) return fail(ERROR_BAD_LENGTH);
    if (!(handle_access(fd, st, mode) & FILE_WRITE_ATTRIBUTES)) return fail(ERROR_ACCESS_DENIED);
    FILE_BASIC_INFO bi;
    memcpy(&bi, buf, sizeof bi);
    char proc[64];
    proc_fd_path(fd, proc, sizeof proc);

    struct timespec ts[2];
    int err = filetime_to_timespec(bi.LastAccessTime, &ts[0]);
    if (!err) err = filetime_to_timespec(bi.LastWriteTime, &ts[1]);
    if (err) return fail(err);
    /* CreationTime and ChangeTime cannot be set on Linux and are ignored. */

    uint32_t attrs = bi.FileAttributes;
    if (attrs != 0) {
        if ((attrs & FILE_ATTRIBUTE_DIRECTORY) && !S_ISDIR(st->st_mode)) return fail(ERROR_INVALID_PARAMETER);
        if (!S_ISLNK(st->st_mode)) {
            /* As File.SetAttributes on Unix: ReadOnly removes every write bit; clearing it gives the
               owner write permission if the owner can read. Other attributes have no Linux form. */
            mode_t m = st->st_mode & 07777;
            if (attrs & FILE_ATTRIBUTE_READONLY) m &= ~(mode_t)(S_IWUSR | S_IWGRP | S_IWOTH);
            else if (m & S_IRUSR) m |= S_IWUSR;
            if (m != (st->st_mode & 07777)) {
                int r = (mode & O_PATH) ? chmod(proc, m) : fchmod(fd, m);
                if (r != 0) return fail(win32_from_errno(errno, NULL));
            }
        }
    }
    if (ts[0].tv_nsec != UTIME_OMIT || ts[1].tv_nsec != UTIME_OMIT) {
        int r = (mode & O_PATH) ? utimensat(AT_FDCWD, proc, ts, 0) : futimens(fd, ts);
        if (r != 0) return fail(win32_from_errno(errno, NULL));
    }
    return ok();
}

static BOOL set_rename_info(int fd, const struct stat *st, int mode, const uint8_t *buf, uint32_t size)
{
    if (size < RENAME_NAME_OFF + 2) return fail(ERROR_BAD_LENGTH);
    uint32_t name_len;
    int64_t root;
    memcpy(&name_len, buf + RENAME_LEN_OFF, 4);
    memcpy(&root, buf + RENAME_ROOT_OFF, 8);
    int replace = buf[0] != 0;
    if (name_len == 0 || (name_len & 1) || name_len > size - RENAME_NAME_OFF) return fail(ERROR_INVALID_PARAMETER);
    /* Renaming goes through the handle's DELETE access, as on Windows. */
    if (!(handle_access(fd, st, mode) & DELETE_ACCESS)) return fail(ERROR_ACCESS_DENIED);

    WCHAR *wname = malloc(name_len);
    if (!wname) return fail(ERROR_NOT_ENOUGH_MEMORY);
    memcpy(wname, buf + RENAME_NAME_OFF, name_len);
    char *name, *from = NULL, *to = NULL;
    int err = utf16_to_utf8(wname, name_len / 2, &name);
    free(wname);
    if (err) return fail(err);

    /* The file's present name, checked to still lead to this very inode. */
    err = fd_current_path(fd, st, &from);
    if (err) goto done;

    int dirfd = AT_FDCWD;
    if (root != 0) {
        if (root < 0 || root > INT_MAX || name[0] == '/') { err = ERROR_INVALID_PARAMETER; goto done; }
        dirfd = (int)root;
        to = name; name = NULL;
    } else if (name[0] == '/') {
        to = name; name = NULL;
    } else if (!strchr(name, '/')) {
        /* A bare name renames within the same directory. */
        const char *slash = strrchr(from, '/');
        size_t dl = (size_t)(slash - from) + 1;
        to = malloc(dl + strlen(name) + 1);
        if (!to) { err = ERROR_NOT_ENOUGH_MEMORY; goto done; }
        memcpy(to, from, dl); strcpy(to + dl, name);
    } else { err = ERROR_INVALID_PARAMETER; goto done; }

    struct stat tst;
    if (fstatat(dirfd, to, &tst, AT_SYMLINK_NOFOLLOW) == 0) {
        if (tst.st_dev == st->st_dev && tst.st_ino == st->st_ino) { err = 0; goto done; }   /* same file */
        if (!replace) { err = ERROR_ALREADY_EXISTS; goto done; }
        if (S_ISDIR(tst.st_mode) || S_ISDIR(st->st_mode)) { err = ERROR_ACCESS_DENIED; goto done; }
        if (mode_read_only(&tst)) { err = ERROR_ACCESS_DENIED; goto done; }
        if (dirfd == AT_FDCWD && held_open_elsewhere(to)) { err = ERROR_ACCESS_DENIED; goto done; }
    }
    int r = renameat2(AT_FDCWD, from, dirfd, to, replace ? 0 : RENAME_NOREPLACE);
    if (r != 0 && !replace && (errno == EINVAL || errno == ENOSYS)) {
        /* A file system without RENAME_NOREPLACE; the check above already saw no target. */
        r = renameat(AT_FDCWD, from, dirfd, to);
    }
    if (r != 0) {
        int e = errno;
        err = e == EEXIST ? ERROR_ALREADY_EXISTS : e == ENOTEMPTY ? ERROR_ACCESS_DENIED
            : win32_from_errno(e, dirfd == AT_FDCWD ? to : NULL);
    }
done:
    free(name); free(from); free(to);
    return err ? fail(err) : ok();
}

EXPORT BOOL SetFileInformationByHandle(intptr_t hFile, int32_t FileInformationClass, const void *lpFileInformation,
                                       uint32_t dwBufferSize)
{
    int fd, mode;
    struct stat st;
    int err = inspect_fd(hFile, &fd, &st, &mode);
    if (err) return fail(err);
    if (!lpFileInformation) return fail(ERROR_INVALID_PARAMETER);
    switch (FileInformationClass) {
    case FileBasicInfo: return set_basic_info(fd, &st, mode, lpFileInformation, dwBufferSize);
    case FileRenameInfo: return set_rename_info(fd, &st, mode, lpFileInformation, dwBufferSize);
    default: return fail(ERROR_INVALID_PARAMETER);                  /* classes the launcher never uses */
    }
}

/* ------------------------------------------------------------------ WriteFile, FlushFileBuffers */

EXPORT BOOL WriteFile(intptr_t hFile, const void *lpBuffer, int32_t nNumberOfBytesToWrite,
                      int32_t *lpNumberOfBytesWritten, OVERLAPPED *lpOverlapped)
{
    if (lpNumberOfBytesWritten) *lpNumberOfBytesWritten = 0;
    if (!lpNumberOfBytesWritten && !lpOverlapped) return fail(ERROR_INVALID_PARAMETER);
    if (hFile < 0 || hFile > INT_MAX) return fail(ERROR_INVALID_HANDLE);
    if (nNumberOfBytesToWrite < 0 || (!lpBuffer && nNumberOfBytesToWrite > 0)) return fail(ERROR_INVALID_PARAMETER);
    int fd = (int)hFile;
    int fl = fcntl(fd, F_GETFL);
    if (fl < 0) return fail(ERROR_INVALID_HANDLE);
    if ((fl & O_PATH) || (fl & O_ACCMODE) == O_RDONLY) return fail(ERROR_ACCESS_DENIED);

    const char *p = lpBuffer;
    size_t want = (size_t)nNumberOfBytesToWrite, done = 0;
    int64_t off = -1;
    if (lpOverlapped) {
        /* The handle is synchronous, so the OVERLAPPED only carries the offset; 0xFFFFFFFF in both
           halves means the end of the file. */
        if (lpOverlapped->Offset == 0xFFFFFFFFu && lpOverlapped->OffsetHigh == 0xFFFFFFFFu) {
            struct stat st;
            if (fstat(fd, &st) != 0) return fail(ERROR_INVALID_HANDLE);
            off = st.st_size;
        } else {
            off = (int64_t)(((uint64_t)lpOverlapped->OffsetHigh << 32) | lpOverlapped->Offset);
            if (off < 0) return fail(ERROR_INVALID_PARAMETER);
        }
    }
    while (done < want) {
        ssize_t n = off >= 0 ? pwrite(fd, p + done, want - done, off + (int64_t)done) : write(fd, p + done, want - done);
        if (n < 0 && errno == EINTR) continue;
        if (n <= 0) {
            int e = n < 0 ? errno : ENOSPC;
            if (lpNumberOfBytesWritten) *lpNumberOfBytesWritten = (int32_t)done;
            if (lpOverlapped) { lpOverlapped->Internal = 0xC0000001u; lpOverlapped->InternalHigh = done; }
            return fail(win32_from_errno(e, NULL));
        }
        done += (size_t)n;
    }
    /* A synchronous handle's file pointer moves past the data written, as on Windows. */
    if (off >= 0) lseek(fd, off + (int64_t)done, SEEK_SET);
    if (lpNumberOfBytesWritten) *lpNumberOfBytesWritten = (int32_t)done;
    if (lpOverlapped) { lpOverlapped->Internal = 0; lpOverlapped->InternalHigh = done; }
    return ok();
}

EXPORT BOOL FlushFileBuffers(intptr_t hFile)
{
    if (hFile < 0 || hFile > INT_MAX) return fail(ERROR_INVALID_HANDLE);
    int fd = (int)hFile;
    int fl = fcntl(fd, F_GETFL);
    if (fl < 0) return fail(ERROR_INVALID_HANDLE);
    /* Windows needs write access to flush. */
    if ((fl & O_PATH) || (fl & O_ACCMODE) == O_RDONLY) return fail(ERROR_ACCESS_DENIED);
    while (fsync(fd) != 0) {
        if (errno == EINTR) continue;
        if (errno == EINVAL || errno == EROFS) break;                  /* pipes and special files */
        return fail(win32_from_errno(errno, NULL));
    }
    return ok();
}

/* ------------------------------------------------------------------ MoveFileEx */

EXPORT BOOL MoveFileEx(const WCHAR *lpExistingFileName, const WCHAR *lpNewFileName, uint32_t dwFlags)
{
    if (dwFlags & ~(MOVEFILE_REPLACE_EXISTING | MOVEFILE_COPY_ALLOWED | MOVEFILE_DELAY_UNTIL_REBOOT
                    | MOVEFILE_WRITE_THROUGH | MOVEFILE_CREATE_HARDLINK | MOVEFILE_FAIL_IF_NOT_TRACKABLE))
        return fail(ERROR_INVALID_PARAMETER);
    if (dwFlags & (MOVEFILE_DELAY_UNTIL_REBOOT | MOVEFILE_CREATE_HARDLINK)) return fail(ERROR_NOT_SUPPORTED);
    if (!lpExistingFileName || !lpNewFileName) return fail(ERROR_INVALID_PARAMETER);

    char *from = NULL, *to = NULL;
    int err = utf16_to_utf8(lpExistingFileName, -1, &from);
    if (!err) err = utf16_to_utf8(lpNewFileName, -1, &to);
    if (err) goto done;

    struct stat sst, tst;
    if (lstat(from, &sst) != 0) { err = win32_from_errno(errno, from); goto done; }
    /* A source held open by someone else (without FILE_SHARE_DELETE on Windows) cannot be moved. */
    if (S_ISREG(sst.st_mode) && held_open_elsewhere(from)) { err = ERROR_SHARING_VIOLATION; goto done; }

    int replace = (dwFlags & MOVEFILE_REPLACE_EXISTING) != 0;
    if (lstat(to, &tst) == 0 && !(tst.st_dev == sst.st_dev && tst.st_ino == sst.st_ino)) {
        if (!replace) { err = ERROR_ALREADY_EXISTS; goto done; }
        /* No replacing a directory, by a directory, a read-only file, or a file held open. */
        if (S_ISDIR(tst.st_mode) || S_ISDIR(sst.st_mode)) { err = ERROR_ACCESS_DENIED; goto done; }
        if (mode_read_only(&tst)) { err = ERROR_ACCESS_DENIED; goto done; }
        if (held_open_elsewhere(to)) { err = ERROR_ACCESS_DENIED; goto done; }
    }
    int r = renameat2(AT_FDCWD, from, AT_FDCWD, to, replace ? 0 : RENAME_NOREPLACE);
    if (r != 0 && !replace && (errno == EINVAL || errno == ENOSYS)) r = rename(from, to);
    if (r != 0) {
        int e = errno;
        /* MOVEFILE_COPY_ALLOWED is not carried out: a move across file systems gives NOT_SAME_DEVICE. */
        err = e == EEXIST ? ERROR_ALREADY_EXISTS : (e == ENOTEMPTY || e == EISDIR) ? ERROR_ACCESS_DENIED
            : win32_from_errno(e, to);
        goto done;
    }
    if (dwFlags & MOVEFILE_WRITE_THROUGH) {
        /* The rename reaches the disk: the directory entries of both ends are synced. */
        fsync_parent(to);
        fsync_parent(from);
    }
done:
    free(from); free(to);
    return err ? fail(err) : ok();
}
