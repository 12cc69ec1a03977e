/* Stand-in for Windows's advapi32.dll, which does not exist here: only the calls that
 * LogonTimer makes. A process handle is Mono 6.8's MonoW32Handle, whose process data starts
 * with the pid; the process's owner is the Uid in /proc/PID/status. Uid 0 is S-1-5-18,
 * NT AUTHORITY\SYSTEM; another uid is S-1-22-1-UID, HOSTNAME\login. A token is the owner's SID,
 * freed by the kernel32 stand-in's CloseHandle; strings and the SIDs that
 * ConvertStringSidToSid makes are freed by its LocalFree. */
#include <errno.h>
#include <pthread.h>
#include <pwd.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>
#include <unistd.h>

#define ERROR_INVALID_HANDLE 6
#define ERROR_INVALID_PARAMETER 87
#define ERROR_INSUFFICIENT_BUFFER 122
#define ERROR_NONE_MAPPED 1332
#define ERROR_INVALID_SID 1337
#define TOKEN_USER_CLASS 1
#define SID_TYPE_USER 1
#define SID_TYPE_WELL_KNOWN_GROUP 5

struct MonoW32Handle {
    int type;
    unsigned ref;
    int signalled;
    int in_use;
    pthread_mutex_t mutex;
    pthread_cond_t cond;
    void *specific;
};

/* Windows's binary SID: the authority is 48 bits, big-endian */
struct Sid {
    unsigned char revision, count, authority[6];
    unsigned int sub[15];
};

struct TokenUser {
    struct Sid *sid;
    unsigned int attributes;
};

static int sidLength(const struct Sid *sid)
{
    return 8 + 4 * sid->count;
}

static unsigned long long sidAuthority(const struct Sid *sid)
{
    unsigned long long authority = 0;
    for (int i = 0; i < 6; i++)
        authority = authority << 8 | sid->authority[i];
    return authority;
}

static struct Sid *newSid(unsigned long long authority, int count, const unsigned int *sub)
{
    struct Sid *sid = calloc(1, sizeof(struct Sid));
    sid->revision = 1;
    sid->count = count;
    for (int i = 5; i >= 0; i--, authority >>= 8)
        sid->authority[i] = authority & 0xff;
    memcpy(sid->sub, sub, count * sizeof(unsigned int));
    return sid;
}

int OpenProcessToken(struct MonoW32Handle *process, int access, struct Sid **token)
{
    char path[64], line[256];
    unsigned int uid, owner[2] = { 1, 0 }, system[1] = { 18 };
    int found = 0;
    FILE *status;

    if (process == NULL || process->specific == NULL) {
        errno = ERROR_INVALID_HANDLE;
        return 0;
    }
    snprintf(path, sizeof path, "/proc/%d/status", *(pid_t *)process->specific);
    if ((status = fopen(path, "r")) == NULL) {
        errno = ERROR_INVALID_HANDLE;
        return 0;
    }
    while (!found && fgets(line, sizeof line, status))
        found = sscanf(line, "Uid: %u", &uid) == 1;
    fclose(status);
    if (!found) {
        errno = ERROR_INVALID_HANDLE;
        return 0;
    }
    owner[1] = uid;
    *token = uid == 0 ? newSid(5, 1, system) : newSid(22, 2, owner);
    return 1;
}

int GetTokenInformation(struct Sid *token, int infoClass, void *buffer, int length, int *needed)
{
    struct TokenUser *user = buffer;

    if (infoClass != TOKEN_USER_CLASS) {
        errno = ERROR_INVALID_PARAMETER;
        return 0;
    }
    *needed = sizeof(struct TokenUser) + sidLength(token);
    if (length < *needed) {
        errno = ERROR_INSUFFICIENT_BUFFER;
        return 0;
    }
    user->sid = (struct Sid *)(user + 1);
    user->attributes = 0;
    memcpy(user->sid, token, sidLength(token));
    return 1;
}

int ConvertSidToStringSid(const struct Sid *sid, char **text)
{
    size_t size = 32 + 11 * sid->count;
    int used;

    *text = malloc(size);
    used = snprintf(*text, size, "S-%u-%llu", sid->revision, sidAuthority(sid));
    for (int i = 0; i < sid->count; i++)
        used += snprintf(*text + used, size - used, "-%u", sid->sub[i]);
    return 1;
}

int ConvertStringSidToSid(const char *text, struct Sid **sid)
{
    unsigned long long authority;
    unsigned int sub[15];
    int count = 0, used;

    *sid = NULL;
    if (sscanf(text, "S-1-%llu%n", &authority, &used) != 1) {
        errno = ERROR_INVALID_SID;
        return 0;
    }
    for (text += used; *text == '-' && count < 15; count++, text += used)
        if (sscanf(text, "-%u%n", &sub[count], &used) != 1)
            break;
    if (*text != '\0') {
        errno = ERROR_INVALID_SID;
        return 0;
    }
    *sid = newSid(authority, count, sub);
    return 1;
}

int LookupAccountSid(const char *systemName, const struct Sid *sid, char *name, int *nameLength,
                     char *domain, int *domainLength, int *use)
{
    char host[256];
    const char *account, *authorityName;
    struct passwd *entry;

    if (sid != NULL && sidAuthority(sid) == 5 && sid->count == 1 && sid->sub[0] == 18) {
        account = "SYSTEM";
        authorityName = "NT AUTHORITY";
        *use = SID_TYPE_WELL_KNOWN_GROUP;
    } else if (sid != NULL && sidAuthority(sid) == 22 && sid->count == 2 && sid->sub[0] == 1
               && (entry = getpwuid(sid->sub[1])) != NULL) {
        account = entry->pw_name;
        gethostname(host, sizeof host);
        host[sizeof host - 1] = '\0';
        authorityName = host;
        *use = SID_TYPE_USER;
    } else {
        errno = ERROR_NONE_MAPPED;
        return 0;
    }
    if (*nameLength <= (int)strlen(account) || *domainLength <= (int)strlen(authorityName)) {
        *nameLength = strlen(account) + 1;
        *domainLength = strlen(authorityName) + 1;
        errno = ERROR_INSUFFICIENT_BUFFER;
        return 0;
    }
    strcpy(name, account);
    strcpy(domain, authorityName);
    *nameLength = strlen(account);
    *domainLength = strlen(authorityName);
    return 1;
}
