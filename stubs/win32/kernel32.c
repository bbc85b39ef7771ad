/* Stand-in for kernel32.dll on Linux (Mono/.NET): GetVolumePathNameW, GetVolumeInformationW and
   GetDriveTypeW, answered from the mount table (/proc/self/mounts). Build:
   gcc -shared -fPIC -o libkernel32.dll.so kernel32.c */
#include <mntent.h>
#include <stdint.h>
#include <stdio.h>
#include <string.h>
#include "wide.h"

/* The mount that holds path: the longest mount point that is a prefix (the last one wins on ties). */
static int find_mount(const uint16_t *wpath, char *dir, char *type)
{
    char path[4096];
    to_utf8(wpath, path, sizeof path);
    FILE *f = setmntent("/proc/self/mounts", "r");
    if (!f) return 0;
    size_t best = 0;
    int found = 0;
    for (struct mntent *m; (m = getmntent(f));) {
        size_t n = strlen(m->mnt_dir);
        int under = strcmp(m->mnt_dir, "/") == 0 || (strncmp(path, m->mnt_dir, n) == 0 && (path[n] == '/' || path[n] == 0));
        if (under && n >= best && n < 4096 && strlen(m->mnt_type) < 256) {
            best = n; found = 1;
            strcpy(dir, m->mnt_dir); strcpy(type, m->mnt_type);
        }
    }
    endmntent(f);
    return found;
}

static int is_one_of(const char *s, const char *const *list)
{
    for (; *list; list++) if (strcmp(s, *list) == 0) return 1;
    return 0;
}

int GetVolumePathNameW(const uint16_t *file, uint16_t *out, uint32_t size)
{
    char dir[4096], type[256];
    if (!find_mount(file, dir, type)) return 0;
    if (strcmp(dir, "/") != 0) strcat(dir, "/");   /* Win32 ends the volume path with a separator */
    return to_utf16(dir, out, size);
}

#define FILE_CASE_SENSITIVE_SEARCH 0x1
#define FILE_CASE_PRESERVED_NAMES 0x2
#define FILE_PERSISTENT_ACLS 0x8

int GetVolumeInformationW(const uint16_t *root, uint16_t *name, uint32_t name_size, uint32_t *serial,
                          uint32_t *max_component, uint32_t *flags, uint16_t *fs_name, uint32_t fs_name_size)
{
    static const char *const no_acl[] = { "vfat", "msdos", "exfat", "fat", 0 };
    char dir[4096], type[256];
    if (!find_mount(root, dir, type)) return 0;
    if (name && name_size) name[0] = 0;
    if (serial) *serial = 0;
    if (max_component) *max_component = 255;
    if (flags) *flags = FILE_CASE_SENSITIVE_SEARCH | FILE_CASE_PRESERVED_NAMES | (is_one_of(type, no_acl) ? 0 : FILE_PERSISTENT_ACLS);
    return fs_name ? to_utf16(type, fs_name, fs_name_size) : 1;
}

#define DRIVE_NO_ROOT_DIR 1
#define DRIVE_FIXED 3
#define DRIVE_REMOTE 4

uint32_t GetDriveTypeW(const uint16_t *root)
{
    static const char *const remote[] = { "nfs", "nfs4", "cifs", "smb3", "smbfs", "fuse.sshfs", "9p", 0 };
    char dir[4096], type[256];
    if (!find_mount(root, dir, type)) return DRIVE_NO_ROOT_DIR;
    return is_one_of(type, remote) ? DRIVE_REMOTE : DRIVE_FIXED;
}
