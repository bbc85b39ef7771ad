/* Stand-in for advapi32.dll on Linux (Mono/.NET): GetFileSecurityW (owner only), GetTokenInformation
   (TokenUser) and SetNamedSecurityInfoW (a DACL becomes mode 0700: owner only). A Unix user is shown
   as the SID S-1-22-1-<uid>. Build: gcc -shared -fPIC -o libadvapi32.dll.so advapi32.c */
#include <string.h>
#include <sys/stat.h>
#include <unistd.h>
#include "wide.h"

#define OWNER_SECURITY_INFORMATION 0x1
#define DACL_SECURITY_INFORMATION 0x4
#define TOKEN_USER_CLASS 1
#define SID_SIZE 16

/* S-1-22-1-<uid>: revision 1, two sub-authorities, authority 22. */
static void write_sid(uint8_t *p, uint32_t uid)
{
    static const uint8_t head[8] = { 1, 2, 0, 0, 0, 0, 0, 22 };
    uint32_t one = 1;
    memcpy(p, head, 8); memcpy(p + 8, &one, 4); memcpy(p + 12, &uid, 4);
}

int GetFileSecurityW(const uint16_t *name, uint32_t info, uint8_t *sd, uint32_t length, uint32_t *needed)
{
    char path[4096];
    struct stat st;
    to_utf8(name, path, sizeof path);
    if (stat(path, &st) != 0) return 0;
    *needed = 20 + SID_SIZE;
    if (!(info & OWNER_SECURITY_INFORMATION) || length < *needed) return 0;
    /* self-relative descriptor: revision 1, control SE_SELF_RELATIVE, owner at offset 20 */
    uint16_t control = 0x8000;
    uint32_t owner = 20;
    memset(sd, 0, 20);
    sd[0] = 1; memcpy(sd + 2, &control, 2); memcpy(sd + 4, &owner, 4);
    write_sid(sd + 20, (uint32_t)st.st_uid);
    return 1;
}

int GetTokenInformation(void *token, int cls, uint8_t *info, uint32_t length, uint32_t *returned)
{
    (void)token;
    /* TOKEN_USER: { PSID Sid; DWORD Attributes; } followed here by the SID itself */
    uint32_t head = 2 * sizeof(void *);
    *returned = head + SID_SIZE;
    if (cls != TOKEN_USER_CLASS || length < *returned) return 0;
    memset(info, 0, head);
    *(uint8_t **)info = info + head;
    write_sid(info + head, (uint32_t)getuid());
    return 1;
}

uint32_t SetNamedSecurityInfoW(const uint16_t *name, int type, uint32_t info, void *owner, void *group, void *dacl, void *sacl)
{
    char path[4096];
    (void)type; (void)owner; (void)group; (void)dacl; (void)sacl;
    to_utf8(name, path, sizeof path);
    if ((info & DACL_SECURITY_INFORMATION) && chmod(path, 0700) != 0) return 5; /* ERROR_ACCESS_DENIED */
    return 0;
}
