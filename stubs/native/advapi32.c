/* Stand-in for advapi32: what Lsa and ScmWrapper call. LookupAccountNameW resolves any account of
 * this machine (DOMAIN\user with this machine's name as the domain, or user alone) to a SID made
 * from the names, the same every time. The LSA keeps each SID's rights in rights.txt of the
 * machine folder (BELVETIA_MACHINE); the service control manager works on the services listed in
 * its services.txt, one "Name=<self-relative security descriptor in hex>" a line. Win32 errors go
 * to errno, where Mono reads the last error. */
#include <ctype.h>
#include <errno.h>
#include <stdint.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>
#include <strings.h>
#include <unistd.h>

typedef uint16_t WCHAR;
typedef struct { uint16_t Length, MaximumLength; WCHAR *Buffer; } LSA_UNICODE_STRING;
typedef struct { char name[512]; } service;

#define ERROR_INSUFFICIENT_BUFFER 122
#define ERROR_SERVICE_DOES_NOT_EXIST 1060
#define ERROR_NO_SUCH_PRIVILEGE 1313
#define ERROR_NONE_MAPPED 1332
#define STATUS_NO_SUCH_PRIVILEGE 0xC0000060u
#define SID_SIZE 28

static int manager_marker, policy_marker;

static void narrow(const WCHAR *s, char *out, size_t size)
{
    size_t n = 0;
    for (; s && s[n] && n < size - 1; n++) out[n] = s[n] < 0x80 ? (char)s[n] : '?';
    out[n] = 0;
}

static void machine_name(char *out, size_t size)
{
    gethostname(out, size);
    out[strcspn(out, ".")] = 0;
    for (char *p = out; *p; p++) *p = toupper((unsigned char)*p);
}

static uint32_t hash(const char *text, uint32_t seed)
{
    uint32_t h = 2166136261u ^ seed;
    for (; *text; text++) { h ^= (unsigned char)tolower((unsigned char)*text); h *= 16777619u; }
    return h;
}

static FILE *machine_file(const char *name, const char *mode)
{
    char path[4096];
    const char *machine = getenv("BELVETIA_MACHINE");
    snprintf(path, sizeof path, "%s/%s", machine ? machine : ".", name);
    return fopen(path, mode);
}

int LookupAccountNameW(const WCHAR *system, const WCHAR *account, uint8_t *sid, uint32_t *sid_size,
                       WCHAR *domain, uint32_t *domain_size, int *use)
{
    char name[512], machine[256];
    narrow(account, name, sizeof name);
    machine_name(machine, sizeof machine);
    char *slash = strchr(name, '\\'), *user = slash ? slash + 1 : name;
    if (slash) *slash = 0;
    if (!*user || (slash && strcasecmp(name, machine) != 0 && strcmp(name, ".") != 0)) {
        errno = ERROR_NONE_MAPPED;
        return 0;
    }
    size_t length = strlen(machine);
    if (!sid || *sid_size < SID_SIZE || !domain || *domain_size <= length) {
        *sid_size = SID_SIZE;
        *domain_size = length + 1;
        errno = ERROR_INSUFFICIENT_BUFFER;
        return 0;
    }
    /* S-1-5-21-<three parts from the machine name>-<relative id from the user name> */
    static const uint8_t head[] = { 1, 5, 0, 0, 0, 0, 0, 5 };
    uint32_t parts[5] = { 21, hash(machine, 1), hash(machine, 2), hash(machine, 3), 1000 + hash(user, 0) % 100000 };
    memcpy(sid, head, sizeof head);
    for (int i = 0; i < 5; i++)
        for (int b = 0; b < 4; b++) sid[8 + 4 * i + b] = parts[i] >> (8 * b);
    for (size_t i = 0; i <= length; i++) domain[i] = (unsigned char)machine[i];
    *sid_size = SID_SIZE;
    *domain_size = length;
    if (use) *use = 1; /* SidTypeUser */
    return 1;
}

uint32_t LsaOpenPolicy(void *system, void *attributes, uint32_t access, void **policy)
{
    *policy = &policy_marker;
    return 0;
}

uint32_t LsaClose(void *handle) { return 0; }

int LsaNtStatusToWinError(uint32_t status)
{
    return status == 0 ? 0 : status == STATUS_NO_SUCH_PRIVILEGE ? ERROR_NO_SUCH_PRIVILEGE : 317;
}

/* The SID as text, such as S-1-5-21-1-2-3-1001. */
static void sid_text(const uint8_t *sid, char *out, size_t size)
{
    uint64_t authority = 0;
    for (int i = 2; i < 8; i++) authority = authority << 8 | sid[i];
    int n = snprintf(out, size, "S-%u-%llu", sid[0], (unsigned long long)authority);
    for (int i = 0; i < sid[1]; i++) {
        const uint8_t *p = sid + 8 + 4 * i;
        n += snprintf(out + n, size - n, "-%u", (unsigned)(p[0] | p[1] << 8 | p[2] << 16 | (uint32_t)p[3] << 24));
    }
}

uint32_t LsaAddAccountRights(void *policy, const uint8_t *sid, const LSA_UNICODE_STRING *rights, uint32_t count)
{
    char who[256], line[1024];
    sid_text(sid, who, sizeof who);
    for (uint32_t i = 0; i < count; i++) {
        char right[256];
        size_t n = rights[i].Length / 2 < sizeof right - 1 ? rights[i].Length / 2 : sizeof right - 1;
        for (size_t c = 0; c < n; c++) right[c] = (char)rights[i].Buffer[c];
        right[n] = 0;
        size_t len = strlen(right);
        if (strncmp(right, "Se", 2) != 0 || (!(len > 9 && strcmp(right + len - 9, "Privilege") == 0) && !(len > 5 && strcmp(right + len - 5, "Right") == 0)))
            return STATUS_NO_SUCH_PRIVILEGE;
        char entry[600];
        snprintf(entry, sizeof entry, "%s %s\n", who, right);
        int present = 0;
        FILE *f = machine_file("rights.txt", "r");
        while (f && !present && fgets(line, sizeof line, f)) present = strcmp(line, entry) == 0;
        if (f) fclose(f);
        if (!present && (f = machine_file("rights.txt", "a"))) {
            fputs(entry, f);
            fclose(f);
        }
    }
    return 0;
}

void *OpenSCManagerW(const WCHAR *machine, const WCHAR *database, uint32_t access) { return &manager_marker; }

/* Reads the descriptor of a service from services.txt as bytes; returns its length, or -1. */
static long read_descriptor(const char *name, uint8_t *out, size_t size)
{
    char line[8192];
    size_t name_length = strlen(name);
    long length = -1;
    FILE *f = machine_file("services.txt", "r");
    while (f && length < 0 && fgets(line, sizeof line, f)) {
        if (strncasecmp(line, name, name_length) != 0 || line[name_length] != '=') continue;
        const char *hex = line + name_length + 1;
        length = 0;
        for (; isxdigit((unsigned char)hex[0]) && isxdigit((unsigned char)hex[1]); hex += 2, length++) {
            unsigned byte;
            sscanf(hex, "%2x", &byte);
            if ((size_t)length < size) out[length] = byte;
        }
    }
    if (f) fclose(f);
    return length;
}

void *OpenServiceW(void *manager, const WCHAR *name, uint32_t access)
{
    service *s = malloc(sizeof(service));
    narrow(name, s->name, sizeof s->name);
    if (manager != &manager_marker || read_descriptor(s->name, NULL, 0) < 0) {
        free(s);
        errno = ERROR_SERVICE_DOES_NOT_EXIST;
        return NULL;
    }
    return s;
}

int CloseServiceHandle(void *handle)
{
    if (handle != &manager_marker) free(handle);
    return 1;
}

int QueryServiceObjectSecurity(service *s, uint32_t information, uint8_t *buffer, uint32_t size, uint32_t *needed)
{
    long length = read_descriptor(s->name, buffer, size);
    *needed = length;
    if (length < 0 || (uint32_t)length > size) {
        errno = length < 0 ? ERROR_SERVICE_DOES_NOT_EXIST : ERROR_INSUFFICIENT_BUFFER;
        return 0;
    }
    return 1;
}

/* The length of a self-relative descriptor: its header and the SIDs and ACLs it points to. */
static size_t descriptor_length(const uint8_t *sd)
{
    size_t end = 20;
    for (int i = 0; i < 4; i++) {
        const uint8_t *o = sd + 4 + 4 * i;
        size_t offset = o[0] | o[1] << 8 | o[2] << 16 | (size_t)o[3] << 24, part_end;
        if (!offset) continue;
        part_end = offset + (i < 2 ? 8 + 4 * (size_t)sd[offset + 1] : (size_t)(sd[offset + 2] | sd[offset + 3] << 8));
        if (part_end > end) end = part_end;
    }
    return end;
}

int SetServiceObjectSecurity(service *s, uint32_t information, const uint8_t *sd)
{
    char line[8192];
    size_t name_length = strlen(s->name), length = descriptor_length(sd);
    char *kept = calloc(1, 1);
    size_t kept_length = 0;
    FILE *f = machine_file("services.txt", "r");
    while (f && fgets(line, sizeof line, f)) {
        if (strncasecmp(line, s->name, name_length) == 0 && line[name_length] == '=') continue;
        kept = realloc(kept, kept_length + strlen(line) + 1);
        strcpy(kept + kept_length, line);
        kept_length += strlen(line);
    }
    if (f) fclose(f);
    if (!(f = machine_file("services.txt", "w"))) {
        free(kept);
        return 0;
    }
    fputs(kept, f);
    fprintf(f, "%s=", s->name);
    for (size_t i = 0; i < length; i++) fprintf(f, "%02X", sd[i]);
    fputc('\n', f);
    fclose(f);
    free(kept);
    return 1;
}
