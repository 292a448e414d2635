/* Stand-in for Netapi32's NetServerGetInfo (levels 101 and 102) and NetApiBufferFree; built as
 * libNetapi32.so beside each program. It answers for this machine (its name, the NT platform and
 * the version of the running system from uname); any other server is not found (error 53), as a
 * Windows network would answer for a host with no server service. Mono hands strings as UTF-8. */
#include <stdint.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>
#include <strings.h>
#include <unistd.h>
#include <sys/utsname.h>

#define NERR_Success 0
#define ERROR_BAD_NETPATH 53
#define ERROR_INVALID_LEVEL 124
#define PLATFORM_ID_NT 500
#define SV_TYPE_WORKSTATION 0x1
#define SV_TYPE_SERVER 0x2
#define SV_TYPE_NT 0x1000

typedef struct {                 /* as NetworkManagementInterop declares it */
    int32_t platform_id;
    char *name;
    int32_t version_major;
    int32_t version_minor;
    int32_t type;
    char *comment;
} server_info_101;

typedef struct {
    int32_t platform_id;
    char *name;
    int32_t version_major;
    int32_t version_minor;
    int32_t type;
    char *comment;
    int32_t users;
    int32_t disc;
    int32_t hidden;
    int32_t announce;
    int32_t anndelta;
    int32_t licenses;
    char *userpath;
} server_info_102;

int NetServerGetInfo(const char *server, int32_t level, void **buffer)
{
    char host[256];
    struct utsname un;
    int major = 0, minor = 0;
    size_t strings;
    char *p;

    *buffer = NULL;
    if (gethostname(host, sizeof host) != 0 || uname(&un) != 0) return ERROR_BAD_NETPATH;
    host[sizeof host - 1] = '\0';
    while (server && *server == '\\') server++;
    if (server && *server && strcasecmp(server, host) != 0) return ERROR_BAD_NETPATH;
    if (level != 101 && level != 102) return ERROR_INVALID_LEVEL;
    sscanf(un.release, "%d.%d", &major, &minor);

    /* one block: the structure, then its strings, so that NetApiBufferFree frees it all */
    strings = strlen(host) + strlen(un.sysname) + 3;
    p = calloc(1, sizeof(server_info_102) + strings);
    if (p == NULL) return ERROR_BAD_NETPATH;
    {
        char *name = p + sizeof(server_info_102), *comment = name + strlen(host) + 1, *empty = comment + strlen(un.sysname) + 1;
        strcpy(name, host);
        strcpy(comment, un.sysname);
        if (level == 101) {
            server_info_101 *i = (server_info_101 *)p;
            i->platform_id = PLATFORM_ID_NT; i->name = name; i->comment = comment;
            i->version_major = major; i->version_minor = minor;
            i->type = SV_TYPE_WORKSTATION | SV_TYPE_SERVER | SV_TYPE_NT;
        } else {
            server_info_102 *i = (server_info_102 *)p;
            i->platform_id = PLATFORM_ID_NT; i->name = name; i->comment = comment;
            i->version_major = major; i->version_minor = minor;
            i->type = SV_TYPE_WORKSTATION | SV_TYPE_SERVER | SV_TYPE_NT;
            i->userpath = empty;
        }
    }
    *buffer = p;
    return NERR_Success;
}

int NetApiBufferFree(void *buffer)
{
    free(buffer);
    return NERR_Success;
}
