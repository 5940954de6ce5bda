/* Stand-in for the Windows DLLs that the project P/Invokes (advapi32, Kernel32, userenv), built
 * by the BuildNativeStandIn target of stubs/stubs.csproj as one shared library that Mono loads
 * under each DLL's name. Only the entry points that the jobs reach, each doing the real work on
 * this machine. Strings come in as UTF-16. */
#include <errno.h>
#include <grp.h>
#include <pwd.h>
#include <stdint.h>
#include <string.h>
#include <unistd.h>

#define ERROR_NONE_MAPPED 1332
#define ERROR_INSUFFICIENT_BUFFER 122

/* UTF-16 in, UTF-8 out. */
static void narrow(const uint16_t *in, char *out, size_t size)
{
    size_t n = 0;
    for (; in && *in && n + 4 < size; in++) {
        uint32_t c = *in;
        if (c >= 0xD800 && c < 0xDC00 && in[1] >= 0xDC00 && in[1] < 0xE000)
            c = 0x10000 + ((c - 0xD800) << 10) + (*++in - 0xDC00);
        if (c < 0x80) {
            out[n++] = (char)c;
        } else if (c < 0x800) {
            out[n++] = (char)(0xC0 | c >> 6);
            out[n++] = (char)(0x80 | (c & 0x3F));
        } else if (c < 0x10000) {
            out[n++] = (char)(0xE0 | c >> 12);
            out[n++] = (char)(0x80 | (c >> 6 & 0x3F));
            out[n++] = (char)(0x80 | (c & 0x3F));
        } else {
            out[n++] = (char)(0xF0 | c >> 18);
            out[n++] = (char)(0x80 | (c >> 12 & 0x3F));
            out[n++] = (char)(0x80 | (c >> 6 & 0x3F));
            out[n++] = (char)(0x80 | (c & 0x3F));
        }
    }
    out[n] = 0;
}

/* advapi32: a local group's SID, as S-1-22-2-<gid> (the SID of a Unix group). */
int LookupAccountNameW(const uint16_t *system, const uint16_t *account, uint8_t *sid, uint32_t *sidSize,
                       uint16_t *domain, uint32_t *domainSize, int *use)
{
    char name[256];
    struct group *group;
    narrow(account, name, sizeof name);
    group = getgrnam(name);
    if (!group) {
        errno = ERROR_NONE_MAPPED;
        return 0;
    }
    if (*sidSize < 16) {
        *sidSize = 16;
        errno = ERROR_INSUFFICIENT_BUFFER;
        return 0;
    }
    memset(sid, 0, 16);
    sid[0] = 1;                /* revision */
    sid[1] = 2;                /* sub-authorities */
    sid[7] = 22;               /* authority 22: Unix users and groups */
    sid[8] = 2;                /* 2: group */
    memcpy(sid + 12, &group->gr_gid, 4);
    *sidSize = 16;
    if (domain && *domainSize > 0)
        domain[0] = 0;
    *domainSize = 0;
    *use = 2; /* SidTypeGroup */
    return 1;
}

/* Kernel32: a symbolic link at link to target (BOOLEAN: 1 on success, 0 with the error set). */
unsigned char CreateSymbolicLinkW(const uint16_t *link, const uint16_t *target, uint32_t flags)
{
    char linkPath[4096], targetPath[4096];
    narrow(link, linkPath, sizeof linkPath);
    narrow(target, targetPath, sizeof targetPath);
    return symlink(targetPath, linkPath) == 0;
}

/* Kernel32: a hard link at link to the existing file (BOOL). */
int CreateHardLinkW(const uint16_t *newLink, const uint16_t *existing, void *securityAttributes)
{
    char linkPath[4096], existingPath[4096];
    narrow(newLink, linkPath, sizeof linkPath);
    narrow(existing, existingPath, sizeof existingPath);
    return link(existingPath, linkPath) == 0;
}

/* userenv: the profile folder of the token's user (the token is the user's uid here). */
int GetUserProfileDirectory(void *token, char *path, int *size)
{
    struct passwd *user = getpwuid((uid_t)(uintptr_t)token);
    int length;
    if (!user) {
        errno = ERROR_NONE_MAPPED;
        return 0;
    }
    length = (int)strlen(user->pw_dir) + 1;
    if (!path || *size < length) {
        *size = length;
        errno = ERROR_INSUFFICIENT_BUFFER;
        return 0;
    }
    memcpy(path, user->pw_dir, length);
    *size = length;
    return 1;
}
