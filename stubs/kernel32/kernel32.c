/*
 * Stand-in for Windows' kernel32.dll (outside code): only the entries that
 * Teltavan.File.API (src/EVVETIA/FileTools.cs) and PowerState call, doing the
 * real work on this file system.  Built with gcc next to EVVETIA.exe and mapped
 * to "kernel32.dll" by the dllmap in EVVETIA.exe.config.
 *
 * Paths arrive as UTF-16 with Windows rules: '\' and '/' both separate, names
 * and the masks '*', '?' match case-insensitively.  A failure leaves the Win32
 * error code in errno, where Mono's Marshal.GetLastWin32Error() reads it.
 */
#define _GNU_SOURCE
#include <ctype.h>
#include <dirent.h>
#include <limits.h>
#include <errno.h>
#include <fcntl.h>
#include <stdint.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>
#include <strings.h>
#include <sys/stat.h>
#include <unistd.h>

#define FILE_ATTRIBUTE_READONLY  0x01
#define FILE_ATTRIBUTE_HIDDEN    0x02
#define FILE_ATTRIBUTE_DIRECTORY 0x10
#define FILE_ATTRIBUTE_NORMAL    0x80

#define ERROR_FILE_NOT_FOUND     2
#define ERROR_PATH_NOT_FOUND     3
#define ERROR_ACCESS_DENIED      5
#define ERROR_NO_MORE_FILES      18
#define ERROR_SHARING_VIOLATION  32
#define ERROR_NOT_SUPPORTED      50
#define ERROR_FILE_EXISTS        80
#define ERROR_INVALID_NAME       123
#define ERROR_DIR_NOT_EMPTY      145
#define ERROR_ALREADY_EXISTS     183

#define MAXPATH 4096

typedef uint16_t wchar16;

typedef struct {
    uint32_t dwFileAttributes;
    uint32_t ftCreationTimeLow, ftCreationTimeHigh;
    uint32_t ftLastAccessTimeLow, ftLastAccessTimeHigh;
    uint32_t ftLastWriteTimeLow, ftLastWriteTimeHigh;
    uint32_t nFileSizeHigh, nFileSizeLow;
    uint32_t dwReserved0, dwReserved1;
    wchar16 cFileName[260];
    wchar16 cAlternateFileName[14];
} WIN32_FIND_DATAW;

typedef struct {
    char dir[MAXPATH];
    char **names;
    int count, next;
} FIND_HANDLE;

/* ---- UTF-16 <-> UTF-8 ---- */

static int to_utf8(const wchar16 *src, char *dst, size_t size)
{
    size_t n = 0;
    if (src == NULL) return 0;
    while (*src) {
        uint32_t c = *src++;
        if (c >= 0xD800 && c < 0xDC00 && *src >= 0xDC00 && *src < 0xE000)
            c = 0x10000 + ((c - 0xD800) << 10) + (*src++ - 0xDC00);
        if (n + 5 >= size) return 0;
        if (c < 0x80) dst[n++] = (char)c;
        else if (c < 0x800) { dst[n++] = 0xC0 | (c >> 6); dst[n++] = 0x80 | (c & 0x3F); }
        else if (c < 0x10000) { dst[n++] = 0xE0 | (c >> 12); dst[n++] = 0x80 | ((c >> 6) & 0x3F); dst[n++] = 0x80 | (c & 0x3F); }
        else { dst[n++] = 0xF0 | (c >> 18); dst[n++] = 0x80 | ((c >> 12) & 0x3F); dst[n++] = 0x80 | ((c >> 6) & 0x3F); dst[n++] = 0x80 | (c & 0x3F); }
    }
    dst[n] = 0;
    return 1;
}

static void to_utf16(const char *src, wchar16 *dst, size_t size)
{
    const unsigned char *s = (const unsigned char *)src;
    size_t n = 0;
    while (*s && n + 2 < size) {
        uint32_t c = *s++;
        if (c >= 0xF0 && s[0] && s[1] && s[2]) { c = ((c & 0x07) << 18) | ((s[0] & 0x3F) << 12) | ((s[1] & 0x3F) << 6) | (s[2] & 0x3F); s += 3; }
        else if (c >= 0xE0 && s[0] && s[1]) { c = ((c & 0x0F) << 12) | ((s[0] & 0x3F) << 6) | (s[1] & 0x3F); s += 2; }
        else if (c >= 0xC0 && s[0]) { c = ((c & 0x1F) << 6) | (s[0] & 0x3F); s += 1; }
        if (c >= 0x10000) { c -= 0x10000; dst[n++] = 0xD800 + (c >> 10); dst[n++] = 0xDC00 + (c & 0x3FF); }
        else dst[n++] = (wchar16)c;
    }
    dst[n] = 0;
}

/* ---- Windows path rules ---- */

static int wild_match(const char *mask, const char *name)
{
    if (*mask == 0) return *name == 0;
    if (*mask == '*') {
        while (mask[1] == '*') mask++;
        if (mask[1] == 0) return 1;
        for (; *name; name++)
            if (wild_match(mask + 1, name)) return 1;
        /* "name*." and "*.*" also match a name without a dot */
        return wild_match(mask + 1, name);
    }
    if (*mask == '.' && *name == 0)
        return wild_match(mask + 1, name) || (mask[1] == '*' && mask[2] == 0);
    if (*name == 0) return 0;
    if (*mask == '?' || tolower((unsigned char)*mask) == tolower((unsigned char)*name))
        return wild_match(mask + 1, name + 1);
    return 0;
}

/* Finds the entry of dir whose name equals name case-insensitively. */
static int find_entry(const char *dir, const char *name, char *found)
{
    struct stat st;
    char full[MAXPATH];
    snprintf(full, sizeof full, "%s/%s", dir, name);
    if (lstat(full, &st) == 0) { strcpy(found, name); return 1; }
    DIR *d = opendir(dir);
    if (d == NULL) return 0;
    struct dirent *e;
    int ok = 0;
    while ((e = readdir(d)) != NULL) {
        if (strcasecmp(e->d_name, name) == 0) { strcpy(found, e->d_name); ok = 1; break; }
    }
    closedir(d);
    return ok;
}

/*
 * Turns a Windows path into this system's path, each existing part in the
 * case it has on disk.  Returns 0 when a folder on the way is missing, 1 when
 * all but the last part exist, 2 when the last part exists too.
 */
static int resolve(const wchar16 *wpath, char *out)
{
    char path[MAXPATH], part[MAXPATH], found[NAME_MAX + 1];
    if (!to_utf8(wpath, path, sizeof path)) return 0;
    for (char *p = path; *p; p++) if (*p == '\\') *p = '/';
    char *s = path;
    if (((s[0] | 0x20) >= 'a' && (s[0] | 0x20) <= 'z') && s[1] == ':') s += 2;
    strcpy(out, *s == '/' ? "/" : ".");
    int exists = 1;
    while (*s) {
        while (*s == '/') s++;
        if (*s == 0) break;
        size_t n = strcspn(s, "/");
        memcpy(part, s, n);
        part[n] = 0;
        s += n;
        while (*s == '/') s++;
        int last = (*s == 0);
        if (!exists) return 0;
        if (!find_entry(out, part, found)) { strcpy(found, part); exists = 0; }
        if (strcmp(out, ".") == 0) strcpy(out, found);
        else if (strcmp(out, "/") == 0) snprintf(out, MAXPATH, "/%s", found);
        else { size_t l = strlen(out); snprintf(out + l, MAXPATH - l, "/%s", found); }
        if (!last && !exists) return 0;
    }
    return exists ? 2 : 1;
}

static int win32_error(int e, int parent_ok)
{
    switch (e) {
    case ENOENT:    return parent_ok ? ERROR_FILE_NOT_FOUND : ERROR_PATH_NOT_FOUND;
    case ENOTDIR:   return ERROR_PATH_NOT_FOUND;
    case EEXIST:    return ERROR_ALREADY_EXISTS;
    case ENOTEMPTY: return ERROR_DIR_NOT_EMPTY;
    case ENAMETOOLONG: return ERROR_INVALID_NAME;
    case EBUSY:     return ERROR_SHARING_VIOLATION;
    default:        return ERROR_ACCESS_DENIED;
    }
}

static uint32_t attributes(const char *name, const struct stat *st)
{
    uint32_t a = 0;
    if (S_ISDIR(st->st_mode)) a |= FILE_ATTRIBUTE_DIRECTORY;
    if ((st->st_mode & (S_IWUSR | S_IWGRP | S_IWOTH)) == 0) a |= FILE_ATTRIBUTE_READONLY;
    if (name[0] == '.') a |= FILE_ATTRIBUTE_HIDDEN;
    return a ? a : FILE_ATTRIBUTE_NORMAL;
}

static void file_time(const struct timespec *ts, uint32_t *low, uint32_t *high)
{
    uint64_t t = ((uint64_t)ts->tv_sec + 11644473600ULL) * 10000000ULL + (uint64_t)ts->tv_nsec / 100;
    *low = (uint32_t)t;
    *high = (uint32_t)(t >> 32);
}

/* ---- find ---- */

static int fill_find_data(FIND_HANDLE *h, WIN32_FIND_DATAW *fd)
{
    while (h->next < h->count) {
        const char *name = h->names[h->next++];
        char full[MAXPATH];
        struct stat st;
        snprintf(full, sizeof full, "%s/%s", h->dir, name);
        if (stat(full, &st) != 0 && lstat(full, &st) != 0) continue;
        memset(fd, 0, sizeof *fd);
        fd->dwFileAttributes = attributes(name, &st);
        file_time(&st.st_mtim, &fd->ftCreationTimeLow, &fd->ftCreationTimeHigh);
        file_time(&st.st_atim, &fd->ftLastAccessTimeLow, &fd->ftLastAccessTimeHigh);
        file_time(&st.st_mtim, &fd->ftLastWriteTimeLow, &fd->ftLastWriteTimeHigh);
        if (!S_ISDIR(st.st_mode)) {
            fd->nFileSizeLow = (uint32_t)st.st_size;
            fd->nFileSizeHigh = (uint32_t)((uint64_t)st.st_size >> 32);
        }
        to_utf16(name, fd->cFileName, 260);
        return 1;
    }
    return 0;
}

static void free_find(FIND_HANDLE *h)
{
    for (int i = 0; i < h->count; i++) free(h->names[i]);
    free(h->names);
    free(h);
}

static int compare_names(const void *a, const void *b)
{
    return strcasecmp(*(char *const *)a, *(char *const *)b);
}

void *FindFirstFileW(const wchar16 *lpFileName, WIN32_FIND_DATAW *fd)
{
    char path[MAXPATH];
    if (resolve(lpFileName, path) == 0) { errno = ERROR_PATH_NOT_FOUND; return (void *)-1; }
    FIND_HANDLE *h = calloc(1, sizeof *h);
    char *slash = strrchr(path, '/');
    const char *mask;
    if (slash == NULL) { strcpy(h->dir, "."); mask = path; }
    else if (slash == path) { strcpy(h->dir, "/"); mask = slash + 1; }
    else { *slash = 0; strcpy(h->dir, path); mask = slash + 1; }
    DIR *d = opendir(h->dir);
    if (d == NULL) { int e = win32_error(errno, 0); free(h); errno = e; return (void *)-1; }
    int cap = 0;
    struct dirent *e;
    while ((e = readdir(d)) != NULL) {
        if (strcmp(e->d_name, ".") == 0 || strcmp(e->d_name, "..") == 0) continue;
        if (*mask && !wild_match(mask, e->d_name)) continue;
        if (h->count == cap) { cap = cap ? cap * 2 : 64; h->names = realloc(h->names, cap * sizeof(char *)); }
        h->names[h->count++] = strdup(e->d_name);
    }
    closedir(d);
    qsort(h->names, h->count, sizeof(char *), compare_names);   /* Windows lists a folder sorted by name */
    if (!fill_find_data(h, fd)) { free_find(h); errno = ERROR_FILE_NOT_FOUND; return (void *)-1; }
    return h;
}

int FindNextFileW(FIND_HANDLE *h, WIN32_FIND_DATAW *fd)
{
    if (fill_find_data(h, fd)) return 1;
    errno = ERROR_NO_MORE_FILES;
    return 0;
}

int FindClose(FIND_HANDLE *h)
{
    if (h != NULL && h != (void *)-1) free_find(h);
    return 1;
}

/* ---- files and folders ---- */

int GetFileAttributesW(const wchar16 *lpFileName)
{
    char path[MAXPATH];
    struct stat st;
    int r = resolve(lpFileName, path);
    if (r < 2 || stat(path, &st) != 0) { errno = r ? ERROR_FILE_NOT_FOUND : ERROR_PATH_NOT_FOUND; return -1; }
    const char *name = strrchr(path, '/');
    return (int)attributes(name ? name + 1 : path, &st);
}

int SetFileAttributesW(const wchar16 *lpFileName, int dwFileAttributes)
{
    char path[MAXPATH];
    struct stat st;
    int r = resolve(lpFileName, path);
    if (r < 2 || stat(path, &st) != 0) { errno = r ? ERROR_FILE_NOT_FOUND : ERROR_PATH_NOT_FOUND; return 0; }
    mode_t mode = st.st_mode & 07777;
    if (dwFileAttributes & FILE_ATTRIBUTE_READONLY) mode &= ~(S_IWUSR | S_IWGRP | S_IWOTH);
    else if ((mode & (S_IWUSR | S_IWGRP | S_IWOTH)) == 0) mode |= S_IWUSR;
    if (chmod(path, mode) != 0) { errno = win32_error(errno, 1); return 0; }
    return 1;
}

int DeleteFileW(const wchar16 *lpFileName)
{
    char path[MAXPATH];
    struct stat st;
    int r = resolve(lpFileName, path);
    if (r < 2 || lstat(path, &st) != 0) { errno = r ? ERROR_FILE_NOT_FOUND : ERROR_PATH_NOT_FOUND; return 0; }
    if (S_ISDIR(st.st_mode) || (st.st_mode & (S_IWUSR | S_IWGRP | S_IWOTH)) == 0) { errno = ERROR_ACCESS_DENIED; return 0; }
    if (unlink(path) != 0) { errno = win32_error(errno, 1); return 0; }
    return 1;
}

int RemoveDirectoryW(const wchar16 *lpPathName)
{
    char path[MAXPATH];
    int r = resolve(lpPathName, path);
    if (r < 2) { errno = r ? ERROR_FILE_NOT_FOUND : ERROR_PATH_NOT_FOUND; return 0; }
    if (rmdir(path) != 0) { errno = win32_error(errno, 1); return 0; }
    return 1;
}

int CreateDirectoryW(const wchar16 *lpPathName, void *lpSecurityAttributes)
{
    char path[MAXPATH];
    int r = resolve(lpPathName, path);
    if (r == 2) { errno = ERROR_ALREADY_EXISTS; return 0; }
    if (r == 0) { errno = ERROR_PATH_NOT_FOUND; return 0; }
    if (mkdir(path, 0777) != 0) { errno = win32_error(errno, 0); return 0; }
    return 1;
}

int MoveFileExW(const wchar16 *lpExistingFileName, const wchar16 *lpNewFileName, int dwFlags)
{
    char src[MAXPATH], dst[MAXPATH], literal[MAXPATH];
    struct stat s1, s2;
    if (lpNewFileName == NULL) { errno = ERROR_NOT_SUPPORTED; return 0; }   /* no delete at reboot here */
    int r = resolve(lpExistingFileName, src);
    if (r < 2 || lstat(src, &s1) != 0) { errno = r ? ERROR_FILE_NOT_FOUND : ERROR_PATH_NOT_FOUND; return 0; }
    r = resolve(lpNewFileName, dst);
    if (r == 0) { errno = ERROR_PATH_NOT_FOUND; return 0; }
    if (r == 2 && lstat(dst, &s2) == 0) {
        int same = s1.st_dev == s2.st_dev && s1.st_ino == s2.st_ino;
        if (!same && !(dwFlags & 1)) { errno = ERROR_ALREADY_EXISTS; return 0; }
        /* the new name in the case it was given: a rename of the case only */
        char *slash = strrchr(dst, '/');
        if (!to_utf8(lpNewFileName, literal, sizeof literal)) { errno = ERROR_INVALID_NAME; return 0; }
        for (char *p = literal; *p; p++) if (*p == '\\') *p = '/';
        const char *name = strrchr(literal, '/');
        name = name ? name + 1 : literal;
        if (slash) strcpy(slash + 1, name); else strcpy(dst, name);
    }
    if (rename(src, dst) != 0) { errno = win32_error(errno, 1); return 0; }
    return 1;
}

int MoveFileW(const wchar16 *lpExistingFileName, const wchar16 *lpNewFileName)
{
    return MoveFileExW(lpExistingFileName, lpNewFileName, 0);
}

/* ---- messages and power ---- */

static const struct { int code; const char *text; } messages[] = {
    { ERROR_FILE_NOT_FOUND,    "The system cannot find the file specified." },
    { ERROR_PATH_NOT_FOUND,    "The system cannot find the path specified." },
    { ERROR_ACCESS_DENIED,     "Access is denied." },
    { ERROR_NO_MORE_FILES,     "There are no more files." },
    { ERROR_SHARING_VIOLATION, "The process cannot access the file because it is being used by another process." },
    { ERROR_NOT_SUPPORTED,     "The request is not supported." },
    { ERROR_FILE_EXISTS,       "The file exists." },
    { ERROR_INVALID_NAME,      "The filename, directory name, or volume label syntax is incorrect." },
    { ERROR_DIR_NOT_EMPTY,     "The directory is not empty." },
    { ERROR_ALREADY_EXISTS,    "Cannot create a file when that file already exists." },
};

int FormatMessageW(int dwFlags, void *lpSource, int dwMessageId, int dwLanguageId,
                   wchar16 *lpBuffer, int nSize, void *Arguments)
{
    for (size_t i = 0; i < sizeof messages / sizeof messages[0]; i++) {
        if (messages[i].code == dwMessageId) {
            char text[256];
            snprintf(text, sizeof text, "%s\r\n", messages[i].text);
            to_utf16(text, lpBuffer, (size_t)nSize);
            int n = 0;
            while (lpBuffer[n]) n++;
            return n;
        }
    }
    return 0;
}

static uint32_t execution_state = 0x80000000;

uint32_t SetThreadExecutionState(uint32_t esFlags)
{
    uint32_t old = execution_state;
    execution_state = esFlags;
    return old;
}
