/* Stand-in for Windows' kernel32.dll GetVolumeInformationW, for running the program under Mono on
 * Linux (src/App.config maps the call here). Linux has no volume labels or serials the way Windows
 * has them, so for the mount folder it is given it answers with: the folder's name as the label, a
 * serial made from the file system's device and the folder's inode (the same on every call for the
 * same mount, and different for two bind mounts of different folders of one disk), and the file
 * system's type from /proc/self/mounts, named the way Windows names it where Windows has a name.
 * Strings are UTF-16, sizes are in characters, and it returns a Windows BOOL: 0 on failure. */
#include <errno.h>
#include <limits.h>
#include <stdint.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>
#include <sys/stat.h>

typedef uint16_t WCHAR;

static int from_utf16(const WCHAR *in, char *out, size_t size)
{
    size_t n = 0;
    for (; *in; in++) {
        uint32_t c = *in;
        if (c >= 0xD800 && c < 0xDC00 && in[1] >= 0xDC00 && in[1] < 0xE000)
            c = 0x10000 + ((c - 0xD800) << 10) + (*++in - 0xDC00);
        char buf[4];
        size_t len;
        if (c < 0x80) { buf[0] = (char)c; len = 1; }
        else if (c < 0x800) { buf[0] = (char)(0xC0 | c >> 6); buf[1] = (char)(0x80 | (c & 0x3F)); len = 2; }
        else if (c < 0x10000) { buf[0] = (char)(0xE0 | c >> 12); buf[1] = (char)(0x80 | (c >> 6 & 0x3F)); buf[2] = (char)(0x80 | (c & 0x3F)); len = 3; }
        else { buf[0] = (char)(0xF0 | c >> 18); buf[1] = (char)(0x80 | (c >> 12 & 0x3F)); buf[2] = (char)(0x80 | (c >> 6 & 0x3F)); buf[3] = (char)(0x80 | (c & 0x3F)); len = 4; }
        if (n + len >= size) return 0;
        memcpy(out + n, buf, len);
        n += len;
    }
    out[n] = 0;
    return 1;
}

/* Writes UTF-8 text as UTF-16 into a buffer of size characters; 0 when it doesn't fit. */
static int to_utf16(const char *in, WCHAR *out, uint32_t size)
{
    const unsigned char *s = (const unsigned char *)in;
    uint32_t n = 0;
    while (*s) {
        uint32_t c;
        int extra;
        if (*s < 0x80) { c = *s; extra = 0; }
        else if ((*s & 0xE0) == 0xC0) { c = *s & 0x1F; extra = 1; }
        else if ((*s & 0xF0) == 0xE0) { c = *s & 0x0F; extra = 2; }
        else { c = *s & 0x07; extra = 3; }
        s++;
        for (; extra > 0 && (*s & 0xC0) == 0x80; extra--) c = c << 6 | (*s++ & 0x3F);
        if (c >= 0x10000) {
            if (n + 2 >= size) return 0;
            c -= 0x10000;
            out[n++] = (WCHAR)(0xD800 + (c >> 10));
            out[n++] = (WCHAR)(0xDC00 + (c & 0x3FF));
        } else {
            if (n + 1 >= size) return 0;
            out[n++] = (WCHAR)c;
        }
    }
    out[n] = 0;
    return 1;
}

/* /proc/self/mounts writes a space in a path as \040, a tab as \011 and so on. */
static void unescape(char *s)
{
    char *d = s;
    for (; *s; s++) {
        if (s[0] == '\\' && s[1] >= '0' && s[1] <= '7' && s[2] >= '0' && s[2] <= '7' && s[3] >= '0' && s[3] <= '7') {
            *d++ = (char)((s[1] - '0') * 64 + (s[2] - '0') * 8 + (s[3] - '0'));
            s += 3;
        } else *d++ = *s;
    }
    *d = 0;
}

/* The type of the file system mounted at dir (the last mount there wins, as it hides the others). */
static int mount_type(const char *dir, char *type, size_t size)
{
    FILE *f = fopen("/proc/self/mounts", "r");
    if (!f) return 0;
    char line[8192], point[4096], fs[256];
    int found = 0;
    while (fgets(line, sizeof line, f)) {
        if (sscanf(line, "%*s %4095s %255s", point, fs) != 2) continue;
        unescape(point);
        if (strcmp(point, dir) == 0) { snprintf(type, size, "%s", fs); found = 1; }
    }
    fclose(f);
    return found;
}

static const char *windows_name(const char *type)
{
    static const char *names[][2] = {
        { "vfat", "FAT32" }, { "msdos", "FAT" }, { "exfat", "exFAT" }, { "ntfs", "NTFS" },
        { "ntfs3", "NTFS" }, { "fuseblk", "NTFS" }, { "iso9660", "CDFS" }, { "udf", "UDF" },
    };
    for (size_t i = 0; i < sizeof names / sizeof names[0]; i++)
        if (strcmp(type, names[i][0]) == 0) return names[i][1];
    return type;
}

int GetVolumeInformationW(const WCHAR *root, WCHAR *volumeName, uint32_t volumeNameSize,
                          uint32_t *serial, uint32_t *maxComponentLength, uint32_t *flags,
                          WCHAR *fileSystemName, uint32_t fileSystemNameSize)
{
    char path[PATH_MAX], real[PATH_MAX], type[256];
    struct stat st;
    if (!root || !from_utf16(root, path, sizeof path)) { errno = EINVAL; return 0; }
    if (!realpath(path, real) || stat(real, &st) != 0) return 0;
    /* Like Windows, only the root of a volume is answered. */
    if (!mount_type(real, type, sizeof type)) { errno = EINVAL; return 0; }

    const char *slash = strrchr(real, '/');
    const char *label = slash ? slash + 1 : real;
    if (volumeName && !to_utf16(label, volumeName, volumeNameSize)) { errno = ERANGE; return 0; }
    if (fileSystemName && !to_utf16(windows_name(type), fileSystemName, fileSystemNameSize)) { errno = ERANGE; return 0; }
    if (serial) {
        /* FNV-1a over the device and inode numbers, folded to the 32 bits Windows has. */
        uint64_t parts[2] = { (uint64_t)st.st_dev, (uint64_t)st.st_ino };
        uint32_t h = 2166136261u;
        const unsigned char *b = (const unsigned char *)parts;
        for (size_t i = 0; i < sizeof parts; i++) h = (h ^ b[i]) * 16777619u;
        *serial = h;
    }
    if (maxComponentLength) *maxComponentLength = 255;
    if (flags) *flags = 0;
    return 1;
}
