/*
 * Stand-in for the Windows API on Linux: the two functions that Bridge.cs imports from
 * shell32.dll and kernel32.dll, built into libwinapi.so, to which src/App.config maps both
 * names under Mono. Strings cross as UTF-16, as on Windows.
 */
#include <iconv.h>
#include <stdint.h>
#include <stdlib.h>
#include <string.h>
#include <sys/statvfs.h>

#define E_FAIL ((int32_t)0x80004005)

/* FOLDERID_Downloads, 374DE290-123F-4565-9164-39C4925E467B, laid out as a GUID in memory. */
static const unsigned char downloads[16] = {0x90, 0xE2, 0x4D, 0x37, 0x3F, 0x12, 0x65, 0x45, 0x91, 0x64, 0x39, 0xC4, 0x92, 0x5E, 0x46, 0x7B};

/* Converts length bytes between encodings into a new zero-terminated buffer (two zero bytes, so
   it also ends a UTF-16 string); NULL on failure. */
static char *convert(const char *to, const char *from, const char *text, size_t length) {
    iconv_t cd = iconv_open(to, from);
    if (cd == (iconv_t)-1) return NULL;
    size_t room = length * 2 + 2, left = room - 2;
    char *result = calloc(room, 1), *out = result, *in = (char *)text;
    if (result && iconv(cd, &in, &length, &out, &left) == (size_t)-1) { free(result); result = NULL; }
    iconv_close(cd);
    return result;
}

/* The Downloads folder is $HOME/Downloads, returned as UTF-16 memory that the caller frees. */
int32_t SHGetKnownFolderPath(const unsigned char *id, uint32_t flags, void *token, uint16_t **path) {
    const char *home = getenv("HOME");
    *path = NULL;
    if (memcmp(id, downloads, 16) != 0 || home == NULL || *home == 0) return E_FAIL;
    size_t length = strlen(home) + strlen("/Downloads");
    char *folder = malloc(length + 1);
    if (folder == NULL) return E_FAIL;
    strcpy(folder, home); strcat(folder, "/Downloads");
    *path = (uint16_t *)convert("UTF-16LE", "UTF-8", folder, length);
    free(folder);
    return *path ? 0 : E_FAIL;
}

/* Real figures for the file system holding root: a cluster is its block size. */
int32_t GetDiskFreeSpace(const uint16_t *root, uint32_t *sectors, uint32_t *perSector, uint32_t *freeClusters, uint32_t *clusters) {
    size_t length = 0;
    while (root[length]) length++;
    char *name = convert("UTF-8", "UTF-16LE", (const char *)root, length * 2);
    struct statvfs fs;
    int failed = name == NULL || statvfs(name, &fs) != 0;
    free(name);
    if (failed) return 0;
    *perSector = fs.f_frsize % 512 == 0 ? 512 : fs.f_frsize;
    *sectors = fs.f_frsize / *perSector;
    *freeClusters = (uint32_t)fs.f_bavail;
    *clusters = (uint32_t)fs.f_blocks;
    return 1;
}
