/*
 * kernel32.c: a Linux STAND-IN for the six kernel32 calls that the launcher P/Invokes. It is built
 * only for the tests and is not Windows. On Linux, .NET looks for DllImport("kernel32.dll") as
 * libkernel32.dll.so beside the test assembly, so the test build compiles this file under that name:
 *
 *   gcc -shared -fPIC -O2 -Wall -Wextra -o libkernel32.dll.so kernel32.c
 *
 * Entry points, as src/ declares them:
 *   GameIntegrity.cs: CreateFile (UTF-16 path), GetFileInformationByHandle,
 *                     SetFileInformationByHandle (class 0, FileBasicInfo; class 3, FileRenameInfo).
 *   Download/Net.cs:  WriteFile (with an OVERLAPPED offset), FlushFileBuffers, MoveFileEx (UTF-16).
 *   The names are exported exactly so: on Linux .NET looks up the name as written and appends no A/W
 *   suffix.
 *
 * Handles: a handle is the file descriptor itself; INVALID_HANDLE_VALUE is -1. .NET on Linux treats
 * a SafeFileHandle's value as an fd and closes it with close(2), so CloseHandle is not needed.
 *
 * Errors: with SetLastError=true on Unix, .NET reads errno as the "last Win32 error", so on failure
 * errno is set to a Windows code (see win32_error). NativeFile.IsDiskFull looks for 112 (or 39) and
 * IsSharingViolation for 5 and 32 (or 33); 33 and 39 are never produced. This file gives:
 *   2 FILE_NOT_FOUND, 3 PATH_NOT_FOUND (the directory of the name is missing), 5 ACCESS_DENIED,
 *   32 SHARING_VIOLATION (EBUSY, ETXTBSY), 80 FILE_EXISTS (CREATE_NEW), 112 DISK_FULL,
 *   183 ALREADY_EXISTS (a move or rename without replace), and 6, 17, 31, 87 for the rest.
 *
 * The work is done plainly with open, fstat, fchmod, futimens, renameat2, pwrite and fsync. Not
 * emulated: share modes (the share argument is ignored), access rights beyond read/write, Windows'
 * refusal to replace a read-only or open target, the need for FILE_FLAG_BACKUP_SEMANTICS to open a
 * directory, write-through (MOVEFILE_WRITE_THROUGH is accepted and ignored), creation times, and
 * \\?\ prefixes. Paths are taken as Linux paths.
 */
#define _GNU_SOURCE
#include <errno.h>
#include <fcntl.h>
#include <limits.h>
#include <stdint.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>
#include <sys/stat.h>
#include <time.h>
#include <unistd.h>

#define EXPORT __attribute__((visibility("default")))
typedef int32_t BOOL;
typedef uint16_t WCHAR;

enum {
    ERROR_FILE_NOT_FOUND = 2, ERROR_PATH_NOT_FOUND = 3, ERROR_ACCESS_DENIED = 5,
    ERROR_INVALID_HANDLE = 6, ERROR_NOT_SAME_DEVICE = 17, ERROR_GEN_FAILURE = 31,
    ERROR_SHARING_VIOLATION = 32, ERROR_FILE_EXISTS = 80, ERROR_INVALID_PARAMETER = 87,
    ERROR_DISK_FULL = 112, ERROR_ALREADY_EXISTS = 183
};

#define GENERIC_ALL       0x10000000u
#define GENERIC_WRITE     0x40000000u
#define GENERIC_READ      0x80000000u
#define FILE_READ_DATA    0x00000001u
#define FILE_WRITE_DATA   0x00000002u
#define FILE_APPEND_DATA  0x00000004u

#define CREATE_NEW        1u
#define CREATE_ALWAYS     2u
#define OPEN_EXISTING     3u
#define OPEN_ALWAYS       4u
#define TRUNCATE_EXISTING 5u

#define FILE_ATTRIBUTE_READONLY      0x00000001u
#define FILE_ATTRIBUTE_DIRECTORY     0x00000010u
#define FILE_ATTRIBUTE_NORMAL        0x00000080u
#define FILE_ATTRIBUTE_REPARSE_POINT 0x00000400u
#define FILE_FLAG_OPEN_REPARSE_POINT 0x00200000u

#define MOVEFILE_REPLACE_EXISTING 0x1u

#define FileBasicInfo  0
#define FileRenameInfo 3

#define EPOCH_DIFF 11644473600LL   /* seconds from 1601-01-01 to 1970-01-01 */

/* Layouts that match the C# declarations (x64) */
typedef struct { uint32_t dwLowDateTime, dwHighDateTime; } FILETIME;
typedef struct {                   /* GameIntegrity.FileInformation */
    uint32_t dwFileAttributes;
    FILETIME ftCreationTime, ftLastAccessTime, ftLastWriteTime;
    uint32_t dwVolumeSerialNumber, nFileSizeHigh, nFileSizeLow, nNumberOfLinks;
    uint32_t nFileIndexHigh, nFileIndexLow;
} BY_HANDLE_FILE_INFORMATION;
typedef struct {                   /* System.Threading.NativeOverlapped */
    uintptr_t Internal, InternalHigh;
    uint32_t Offset, OffsetHigh;
    intptr_t hEvent;
} OVERLAPPED;
typedef struct {                   /* FILE_BASIC_INFO: four FILETIMEs as 64-bit values, then attributes */
    int64_t CreationTime, LastAccessTime, LastWriteTime, ChangeTime;
    uint32_t FileAttributes;
} FILE_BASIC_INFO;
/* FILE_RENAME_INFO (GameIntegrity.BuildRenameInfo): ReplaceIfExists at 0, RootDirectory at 8,
   FileNameLength (bytes) at 16, the UTF-16 FileName at 20. */
#define RENAME_ROOT_OFF 8
#define RENAME_LEN_OFF  16
#define RENAME_NAME_OFF 20

_Static_assert(sizeof(BY_HANDLE_FILE_INFORMATION) == 52, "BY_HANDLE_FILE_INFORMATION layout");
_Static_assert(sizeof(OVERLAPPED) == 32, "OVERLAPPED layout");
_Static_assert(sizeof(FILE_BASIC_INFO) == 40, "FILE_BASIC_INFO layout");

/* ------------------------------------------------------------------ errors and paths */

/* Windows says PATH_NOT_FOUND rather than FILE_NOT_FOUND when the directory of the name is missing. */
static int parent_missing(const char *path)
{
    char *dir = strdup(path);
    char *slash = dir ? strrchr(dir, '/') : NULL;
    struct stat st;
    int missing = 0;
    if (slash && slash != dir) {
        *slash = 0;
        missing = stat(dir, &st) != 0 || !S_ISDIR(st.st_mode);
    }
    free(dir);
    return missing;
}

/* The Windows code for errno value e; path, if given, tells FILE_NOT_FOUND from PATH_NOT_FOUND. */
static int win32_error(int e, const char *path)
{
    switch (e) {
    case ENOENT: return path && parent_missing(path) ? ERROR_PATH_NOT_FOUND : ERROR_FILE_NOT_FOUND;
    case ENOTDIR: return ERROR_PATH_NOT_FOUND;
    case EACCES: case EPERM: case EISDIR: case ENOTEMPTY: case EROFS: return ERROR_ACCESS_DENIED;
    case EBUSY: case ETXTBSY: return ERROR_SHARING_VIOLATION;
    case EEXIST: return ERROR_ALREADY_EXISTS;
    case ENOSPC: case EDQUOT: return ERROR_DISK_FULL;
    case EXDEV: return ERROR_NOT_SAME_DEVICE;
    case EBADF: return ERROR_INVALID_HANDLE;
    case EINVAL: return ERROR_INVALID_PARAMETER;
    default: return ERROR_GEN_FAILURE;
    }
}

static BOOL fail(int win32) { errno = win32; return 0; }

/* UTF-16 (len units, or up to the NUL if len < 0) to a malloc'ed UTF-8 string; NULL for a NULL name. */
static char *utf8_path(const WCHAR *s, long len)
{
    if (!s) return NULL;
    if (len < 0) for (len = 0; s[len]; len++) { }
    char *out = malloc((size_t)len * 3 + 1), *o = out;
    if (!out) return NULL;
    for (long i = 0; i < len; i++) {
        uint32_t c = s[i];
        if (c >= 0xD800 && c <= 0xDBFF && i + 1 < len && s[i + 1] >= 0xDC00 && s[i + 1] <= 0xDFFF)
            c = 0x10000 + ((c - 0xD800) << 10) + (s[++i] - 0xDC00);          /* surrogate pair */
        if (c < 0x80) *o++ = (char)c;
        else if (c < 0x800) { *o++ = (char)(0xC0 | c >> 6); *o++ = (char)(0x80 | (c & 0x3F)); }
        else if (c < 0x10000) {
            *o++ = (char)(0xE0 | c >> 12); *o++ = (char)(0x80 | ((c >> 6) & 0x3F)); *o++ = (char)(0x80 | (c & 0x3F));
        } else {
            *o++ = (char)(0xF0 | c >> 18); *o++ = (char)(0x80 | ((c >> 12) & 0x3F));
            *o++ = (char)(0x80 | ((c >> 6) & 0x3F)); *o++ = (char)(0x80 | (c & 0x3F));
        }
    }
    *o = 0;
    return out;
}

/* Renames from to to, over an existing to only if replace is set; a Windows code, 0 on success. */
static int rename_path(const char *from, const char *to, int replace)
{
    if (renameat2(AT_FDCWD, from, AT_FDCWD, to, replace ? 0 : RENAME_NOREPLACE) == 0) return 0;
    return win32_error(errno, to);
}

/* ------------------------------------------------------------------ CreateFile */

EXPORT intptr_t CreateFile(const WCHAR *lpFileName, uint32_t dwDesiredAccess, uint32_t dwShareMode,
                           void *lpSecurityAttributes, uint32_t dwCreationDisposition,
                           uint32_t dwFlagsAndAttributes, intptr_t hTemplateFile)
{
    (void)dwShareMode; (void)lpSecurityAttributes; (void)hTemplateFile;
    int disposition;
    switch (dwCreationDisposition) {
    case CREATE_NEW:        disposition = O_CREAT | O_EXCL; break;
    case CREATE_ALWAYS:     disposition = O_CREAT | O_TRUNC; break;
    case OPEN_EXISTING:     disposition = 0; break;
    case OPEN_ALWAYS:       disposition = O_CREAT; break;
    case TRUNCATE_EXISTING: disposition = O_TRUNC; break;
    default: errno = ERROR_INVALID_PARAMETER; return -1;
    }
    char *path = utf8_path(lpFileName, -1);
    if (!path) { errno = ERROR_PATH_NOT_FOUND; return -1; }

    /* Read and write follow the data rights asked for; a handle with neither (attributes only, as
       0x80 or 0x180, or DELETE only) is opened for reading. */
    int reads = (dwDesiredAccess & (GENERIC_READ | GENERIC_ALL | FILE_READ_DATA)) != 0;
    int writes = (dwDesiredAccess & (GENERIC_WRITE | GENERIC_ALL | FILE_WRITE_DATA | FILE_APPEND_DATA)) != 0;
    int flags = (writes ? (reads ? O_RDWR : O_WRONLY) : O_RDONLY) | disposition | O_CLOEXEC;
    int reparse = (dwFlagsAndAttributes & FILE_FLAG_OPEN_REPARSE_POINT) != 0;
    if (reparse) flags |= O_NOFOLLOW;

    int fd = open(path, flags, 0666);
    /* FILE_FLAG_OPEN_REPARSE_POINT on a symlink opens the link itself; O_NOFOLLOW gave ELOOP. */
    if (fd < 0 && errno == ELOOP && reparse) fd = open(path, O_PATH | O_NOFOLLOW | O_CLOEXEC);
    int err = fd >= 0 ? 0 : errno == EEXIST ? ERROR_FILE_EXISTS : win32_error(errno, path);
    free(path);
    if (fd < 0) { errno = err; return -1; }
    return fd;
}

/* ------------------------------------------------------------------ GetFileInformationByHandle */

static FILETIME to_filetime(struct timespec ts)
{
    uint64_t v = (uint64_t)(ts.tv_sec + EPOCH_DIFF) * 10000000u + (uint64_t)ts.tv_nsec / 100u;
    return (FILETIME){ (uint32_t)v, (uint32_t)(v >> 32) };
}

EXPORT BOOL GetFileInformationByHandle(intptr_t hFile, BY_HANDLE_FILE_INFORMATION *info)
{
    struct stat st;
    if (fstat((int)hFile, &st) != 0) return fail(win32_error(errno, NULL));

    /* A symlink is only ever open here through FILE_FLAG_OPEN_REPARSE_POINT. ReadOnly means the
       owner may not write, which is what SetFileInformationByHandle sets and clears. */
    uint32_t attrs = 0;
    if (S_ISDIR(st.st_mode)) attrs |= FILE_ATTRIBUTE_DIRECTORY;
    if (S_ISLNK(st.st_mode)) attrs |= FILE_ATTRIBUTE_REPARSE_POINT;
    else if (!(st.st_mode & S_IWUSR)) attrs |= FILE_ATTRIBUTE_READONLY;

    uint64_t size = (uint64_t)st.st_size, ino = (uint64_t)st.st_ino;
    memset(info, 0, sizeof *info);
    info->dwFileAttributes = attrs ? attrs : FILE_ATTRIBUTE_NORMAL;
    info->ftCreationTime = to_filetime(st.st_mtim);                     /* Linux keeps no creation time here */
    info->ftLastAccessTime = to_filetime(st.st_atim);
    info->ftLastWriteTime = to_filetime(st.st_mtim);
    info->dwVolumeSerialNumber = (uint32_t)st.st_dev;
    info->nFileSizeHigh = (uint32_t)(size >> 32);
    info->nFileSizeLow = (uint32_t)size;
    info->nNumberOfLinks = (uint32_t)st.st_nlink;
    info->nFileIndexHigh = (uint32_t)(ino >> 32);
    info->nFileIndexLow = (uint32_t)ino;
    return 1;
}

/* ------------------------------------------------------------------ SetFileInformationByHandle */

/* A FILE_BASIC_INFO time: 0 (and the special -1 and -2) leaves the time unchanged. */
static struct timespec from_filetime(int64_t ft)
{
    if (ft <= 0) return (struct timespec){ 0, UTIME_OMIT };
    return (struct timespec){ (time_t)(ft / 10000000 - EPOCH_DIFF), (long)(ft % 10000000) * 100 };
}

static BOOL set_basic_info(int fd, const FILE_BASIC_INFO *bi)
{
    struct stat st;
    if (fstat(fd, &st) != 0) return fail(win32_error(errno, NULL));
    /* Attributes 0 mean unchanged. Of the rest only ReadOnly has a Linux form: setting it removes
       every write bit, clearing it gives the owner write permission back. */
    if (bi->FileAttributes != 0) {
        mode_t old = st.st_mode & 07777;
        mode_t mode = (bi->FileAttributes & FILE_ATTRIBUTE_READONLY) ? old & ~(mode_t)0222 : old | S_IWUSR;
        if (mode != old && fchmod(fd, mode) != 0) return fail(win32_error(errno, NULL));
    }
    /* Access and write times; creation and change times cannot be set on Linux. */
    struct timespec times[2] = { from_filetime(bi->LastAccessTime), from_filetime(bi->LastWriteTime) };
    if ((times[0].tv_nsec != UTIME_OMIT || times[1].tv_nsec != UTIME_OMIT) && futimens(fd, times) != 0)
        return fail(win32_error(errno, NULL));
    return 1;
}

/* Renames the file open as fd. Its present name comes from /proc/self/fd; the new name is a full
   path, as the launcher passes it (a RootDirectory handle is not supported). */
static BOOL set_rename_info(int fd, const uint8_t *buf, uint32_t size)
{
    int64_t root;
    uint32_t length;
    if (size < RENAME_NAME_OFF) return fail(ERROR_INVALID_PARAMETER);
    memcpy(&root, buf + RENAME_ROOT_OFF, sizeof root);
    memcpy(&length, buf + RENAME_LEN_OFF, sizeof length);
    if (root != 0 || length == 0 || length > size - RENAME_NAME_OFF) return fail(ERROR_INVALID_PARAMETER);

    char link[64], from[PATH_MAX];
    snprintf(link, sizeof link, "/proc/self/fd/%d", fd);
    ssize_t n = readlink(link, from, sizeof from - 1);
    if (n < 0) return fail(win32_error(errno, NULL));
    from[n] = 0;

    char *to = utf8_path((const WCHAR *)(buf + RENAME_NAME_OFF), (long)(length / 2));
    if (!to) return fail(ERROR_INVALID_PARAMETER);
    int err = rename_path(from, to, buf[0] != 0);
    free(to);
    return err ? fail(err) : 1;
}

EXPORT BOOL SetFileInformationByHandle(intptr_t hFile, int32_t FileInformationClass, const void *lpFileInformation,
                                       uint32_t dwBufferSize)
{
    switch (FileInformationClass) {
    case FileBasicInfo:
        if (dwBufferSize < sizeof(FILE_BASIC_INFO)) return fail(ERROR_INVALID_PARAMETER);
        return set_basic_info((int)hFile, lpFileInformation);
    case FileRenameInfo:
        return set_rename_info((int)hFile, lpFileInformation, dwBufferSize);
    default:
        return fail(ERROR_INVALID_PARAMETER);                           /* classes the launcher never uses */
    }
}

/* ------------------------------------------------------------------ WriteFile, FlushFileBuffers */

/* The OVERLAPPED only carries the 64-bit offset: the handle is synchronous. Without one, the data goes
   at the file position. A short write reports the bytes written; the caller writes the rest. */
EXPORT BOOL WriteFile(intptr_t hFile, const void *lpBuffer, int32_t nNumberOfBytesToWrite,
                      int32_t *lpNumberOfBytesWritten, OVERLAPPED *lpOverlapped)
{
    if (lpNumberOfBytesWritten) *lpNumberOfBytesWritten = 0;
    if (nNumberOfBytesToWrite < 0) return fail(ERROR_INVALID_PARAMETER);
    int fd = (int)hFile;
    size_t count = (size_t)nNumberOfBytesToWrite;
    ssize_t n;
    do {
        if (lpOverlapped)
            n = pwrite(fd, lpBuffer, count, (off_t)(((uint64_t)lpOverlapped->OffsetHigh << 32) | lpOverlapped->Offset));
        else
            n = write(fd, lpBuffer, count);
    } while (n < 0 && errno == EINTR);
    if (n < 0) return fail(win32_error(errno, NULL));
    if (lpNumberOfBytesWritten) *lpNumberOfBytesWritten = (int32_t)n;
    return 1;
}

EXPORT BOOL FlushFileBuffers(intptr_t hFile)
{
    if (fsync((int)hFile) != 0) return fail(win32_error(errno, NULL));
    return 1;
}

/* ------------------------------------------------------------------ MoveFileEx */

/* MOVEFILE_REPLACE_EXISTING is honoured; other flags (NativeFile.MoveReplace adds WRITE_THROUGH)
   are ignored. A move to another file system fails with NOT_SAME_DEVICE. */
EXPORT BOOL MoveFileEx(const WCHAR *lpExistingFileName, const WCHAR *lpNewFileName, uint32_t dwFlags)
{
    char *from = utf8_path(lpExistingFileName, -1), *to = utf8_path(lpNewFileName, -1);
    int err = from && to ? rename_path(from, to, (dwFlags & MOVEFILE_REPLACE_EXISTING) != 0) : ERROR_PATH_NOT_FOUND;
    free(from);
    free(to);
    return err ? fail(err) : 1;
}
