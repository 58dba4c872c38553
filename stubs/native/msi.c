/* Stand-in for the Windows Installer (msi.dll), loaded by Mono for the real DTF as libmsi.so.
 * It holds what DTF calls for the custom actions: a session opened on a package, properties
 * (with the installer's buffer-size protocol), run modes, records, messages, the active database
 * and its views, and handles. The session has the built-in property ComputerName. A package is a text file: one PROPERTY=value a line, '#' lines are
 * comments, and a line "@RunModes=Scheduled,Rollback" names the run modes the session runs in.
 * The session starts in the immediate phase; the package's run modes take effect when the
 * session is handed its CustomActionData, as when msiexec runs a deferred action of its script.
 * Log lines and user messages are printed; a message box is answered as OK would be. Each
 * statement a view executes is printed. Closing the session prints every property. */
#include <stdint.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>
#include <unistd.h>

typedef uint16_t WCHAR;
typedef unsigned int UINT;

#define ERROR_SUCCESS 0
#define ERROR_INVALID_HANDLE 6
#define ERROR_INVALID_PARAMETER 87
#define ERROR_MORE_DATA 234
#define ERROR_NO_MORE_ITEMS 259
#define ERROR_INSTALL_PACKAGE_OPEN_FAILED 1619
#define MSI_NULL_INTEGER ((int)0x80000000)
#define MAX_HANDLES 4096

enum kind { FREE, SESSION, DATABASE, VIEW, RECORD };

typedef struct { char *name, *value; } property;
typedef struct { int is_int; int number; char *text; } field;

typedef struct {
    enum kind kind;
    int session;          /* DATABASE, VIEW: the session it belongs to */
    property *properties; /* SESSION */
    int count;
    unsigned modes, script_modes;
    char *query;          /* VIEW */
    field *fields;        /* RECORD: fields[0..count] */
} object;

static object handles[MAX_HANDLES];

static const char *mode_names[] = { "Admin", "Advertise", "Maintenance", "RollbackEnabled", "LogEnabled",
    "Operations", "RebootAtEnd", "RebootNow", "Cabinet", "SourceShortNames", "TargetShortNames", "",
    "Windows9x", "ZawEnabled", "", "", "Scheduled", "Rollback", "Commit" };

static int new_handle(enum kind kind)
{
    for (int h = 1; h < MAX_HANDLES; h++)
        if (handles[h].kind == FREE) {
            memset(&handles[h], 0, sizeof(object));
            handles[h].kind = kind;
            return h;
        }
    return 0;
}

static object *get(int h, enum kind kind)
{
    return (h > 0 && h < MAX_HANDLES && handles[h].kind == kind) ? &handles[h] : NULL;
}

/* UTF-16 to a new UTF-8 string. */
static char *to_utf8(const WCHAR *s)
{
    size_t n = 0;
    while (s && s[n]) n++;
    char *out = malloc(n * 3 + 1), *p = out;
    for (size_t i = 0; i < n; i++) {
        uint32_t c = s[i];
        if (c >= 0xD800 && c < 0xDC00 && i + 1 < n) c = 0x10000 + ((c - 0xD800) << 10) + (s[++i] - 0xDC00);
        if (c < 0x80) *p++ = c;
        else if (c < 0x800) { *p++ = 0xC0 | c >> 6; *p++ = 0x80 | (c & 0x3F); }
        else if (c < 0x10000) { *p++ = 0xE0 | c >> 12; *p++ = 0x80 | (c >> 6 & 0x3F); *p++ = 0x80 | (c & 0x3F); }
        else { *p++ = 0xF0 | c >> 18; *p++ = 0x80 | (c >> 12 & 0x3F); *p++ = 0x80 | (c >> 6 & 0x3F); *p++ = 0x80 | (c & 0x3F); }
    }
    *p = 0;
    return out;
}

/* Copies UTF-8 text into a caller's UTF-16 buffer with the installer's protocol: *cch is the
 * buffer's size in characters on the way in and the text's length on the way out; a buffer too
 * small gets what fits and ERROR_MORE_DATA. */
static UINT copy_out(const char *text, WCHAR *buffer, UINT *cch)
{
    WCHAR *wide = malloc((strlen(text) + 1) * sizeof(WCHAR));
    UINT n = 0;
    for (const unsigned char *p = (const unsigned char *)text; *p;) {
        uint32_t c = *p++;
        if (c >= 0xF0) { c = (c & 0x07) << 18 | (p[0] & 0x3F) << 12 | (p[1] & 0x3F) << 6 | (p[2] & 0x3F); p += 3; }
        else if (c >= 0xE0) { c = (c & 0x0F) << 12 | (p[0] & 0x3F) << 6 | (p[1] & 0x3F); p += 2; }
        else if (c >= 0xC0) { c = (c & 0x1F) << 6 | (p[0] & 0x3F); p += 1; }
        if (c >= 0x10000) { wide[n++] = 0xD800 + ((c - 0x10000) >> 10); wide[n++] = 0xDC00 + ((c - 0x10000) & 0x3FF); }
        else wide[n++] = c;
    }
    UINT result = ERROR_SUCCESS;
    if (buffer && cch) {
        UINT copied = n < *cch ? n : (*cch > 0 ? *cch - 1 : 0);
        if (*cch > 0) {
            memcpy(buffer, wide, copied * sizeof(WCHAR));
            buffer[copied] = 0;
        }
        if (copied < n || *cch == 0) result = ERROR_MORE_DATA;
    }
    if (cch) *cch = n;
    free(wide);
    return result;
}

static property *find_property(object *session, const char *name)
{
    for (int i = 0; i < session->count; i++)
        if (strcmp(session->properties[i].name, name) == 0) return &session->properties[i];
    return NULL;
}

static void set_property(object *session, const char *name, const char *value)
{
    property *p = find_property(session, name);
    if (!p) {
        session->properties = realloc(session->properties, (session->count + 1) * sizeof(property));
        p = &session->properties[session->count++];
        p->name = strdup(name);
        p->value = NULL;
    }
    free(p->value);
    p->value = strdup(value);
}

UINT MsiOpenPackageEx(const WCHAR *path, UINT options, int *handle)
{
    char *file = to_utf8(path);
    FILE *f = fopen(file, "r");
    free(file);
    if (!f) return ERROR_INSTALL_PACKAGE_OPEN_FAILED;
    int h = new_handle(SESSION);
    object *session = &handles[h];
    char computer[256] = "";
    gethostname(computer, sizeof computer - 1);
    computer[strcspn(computer, ".")] = 0;
    set_property(session, "ComputerName", computer);
    char line[65536];
    while (fgets(line, sizeof line, f)) {
        line[strcspn(line, "\r\n")] = 0;
        char *eq = strchr(line, '=');
        if (line[0] == '#' || !eq) continue;
        *eq = 0;
        if (strcmp(line, "@RunModes") == 0) {
            for (char *name = strtok(eq + 1, ", "); name; name = strtok(NULL, ", "))
                for (unsigned m = 0; m < sizeof mode_names / sizeof *mode_names; m++)
                    if (*mode_names[m] && strcmp(name, mode_names[m]) == 0) session->script_modes |= 1u << m;
        } else {
            set_property(session, line, eq + 1);
        }
    }
    fclose(f);
    *handle = h;
    return ERROR_SUCCESS;
}

UINT MsiGetProperty(int h, const WCHAR *name, WCHAR *buffer, UINT *cch)
{
    object *session = get(h, SESSION);
    if (!session) return ERROR_INVALID_HANDLE;
    char *key = to_utf8(name);
    property *p = find_property(session, key);
    free(key);
    return copy_out(p ? p->value : "", buffer, cch);
}

UINT MsiSetProperty(int h, const WCHAR *name, const WCHAR *value)
{
    object *session = get(h, SESSION);
    if (!session) return ERROR_INVALID_HANDLE;
    if (!name || !name[0]) return ERROR_INVALID_PARAMETER;
    char *key = to_utf8(name), *text = to_utf8(value);
    set_property(session, key, text);
    if (strcmp(key, "CustomActionData") == 0)
        session->modes = session->script_modes;
    free(key);
    free(text);
    return ERROR_SUCCESS;
}

int MsiGetMode(int h, UINT mode)
{
    object *session = get(h, SESSION);
    return session && mode < 32 && (session->modes >> mode & 1);
}

int MsiCreateRecord(UINT count)
{
    int h = new_handle(RECORD);
    if (h) {
        handles[h].count = count;
        handles[h].fields = calloc(count + 1, sizeof(field));
    }
    return h;
}

UINT MsiRecordGetFieldCount(int h)
{
    object *record = get(h, RECORD);
    return record ? (UINT)record->count : (UINT)-1;
}

static field *get_field(int h, UINT i)
{
    object *record = get(h, RECORD);
    return record && i <= (UINT)record->count ? &record->fields[i] : NULL;
}

UINT MsiRecordSetString(int h, UINT i, const WCHAR *value)
{
    field *f = get_field(h, i);
    if (!f) return get(h, RECORD) ? ERROR_INVALID_PARAMETER : ERROR_INVALID_HANDLE;
    free(f->text);
    f->is_int = 0;
    f->text = value && value[0] ? to_utf8(value) : NULL;
    return ERROR_SUCCESS;
}

UINT MsiRecordSetInteger(int h, UINT i, int value)
{
    field *f = get_field(h, i);
    if (!f) return get(h, RECORD) ? ERROR_INVALID_PARAMETER : ERROR_INVALID_HANDLE;
    free(f->text);
    f->text = NULL;
    f->is_int = value != MSI_NULL_INTEGER;
    f->number = value;
    return ERROR_SUCCESS;
}

/* A field's text: a number as decimal, a null field as "". Static buffer for numbers. */
static const char *field_text(field *f)
{
    static char number[16];
    if (f->is_int) { snprintf(number, sizeof number, "%d", f->number); return number; }
    return f->text ? f->text : "";
}

int MsiRecordIsNull(int h, UINT i)
{
    field *f = get_field(h, i);
    return !f || (!f->is_int && !f->text);
}

int MsiRecordGetInteger(int h, UINT i)
{
    field *f = get_field(h, i);
    if (!f || (!f->is_int && !f->text)) return MSI_NULL_INTEGER;
    if (f->is_int) return f->number;
    char *end;
    long n = strtol(f->text, &end, 10);
    return *end ? MSI_NULL_INTEGER : (int)n;
}

UINT MsiRecordGetString(int h, UINT i, WCHAR *buffer, UINT *cch)
{
    field *f = get_field(h, i);
    if (!f) return get(h, RECORD) ? ERROR_INVALID_PARAMETER : ERROR_INVALID_HANDLE;
    return copy_out(field_text(f), buffer, cch);
}

UINT MsiRecordDataSize(int h, UINT i)
{
    field *f = get_field(h, i);
    return !f ? 0 : f->is_int ? sizeof(int) : f->text ? strlen(f->text) : 0;
}

static char *append(char *out, size_t *size, size_t *used, const char *text)
{
    size_t length = strlen(text);
    while (*used + length + 1 > *size)
        out = realloc(out, *size *= 2);
    memcpy(out + *used, text, length + 1);
    *used += length;
    return out;
}

/* The record's text as the installer formats it: field 0 is a template whose [n] are replaced by
 * field n and, with a session, [PROPERTY] by the property's value, [%NAME] by the environment
 * variable's and [\x] by x; without a template, "1: a 2: b ...". */
static char *format_record(object *record, object *session)
{
    size_t size = 256, used = 0;
    char *out = malloc(size);
    out[0] = 0;
    if (record->fields[0].text) {
        for (const char *p = record->fields[0].text; *p; p++) {
            const char *close = *p == '[' ? strchr(p + 1, ']') : NULL;
            char name[512] = "";
            if (close && close - p - 1 < (long)sizeof name) {
                memcpy(name, p + 1, close - p - 1);
                name[close - p - 1] = 0;
            }
            char *end;
            long n = strtol(name, &end, 10);
            if (close && name[0] && !*end && n >= 0 && n <= record->count)
                out = append(out, &size, &used, field_text(&record->fields[n]));
            else if (close && name[0] == '\\' && name[1])
                out = append(out, &size, &used, name + 1);
            else if (close && name[0] == '%' && session)
                out = append(out, &size, &used, getenv(name + 1) ? getenv(name + 1) : "");
            else if (close && name[0] && session) {
                property *value = find_property(session, name);
                out = append(out, &size, &used, value ? value->value : "");
            } else {
                char c[2] = { *p, 0 };
                out = append(out, &size, &used, c);
                continue;
            }
            p = close;
        }
    } else {
        for (int i = 1; i <= record->count; i++) {
            char label[24];
            snprintf(label, sizeof label, "%s%d: ", i > 1 ? " " : "", i);
            out = append(out, &size, &used, label);
            out = append(out, &size, &used, field_text(&record->fields[i]));
        }
    }
    return out;
}

UINT MsiFormatRecord(int hInstall, int h, WCHAR *buffer, UINT *cch)
{
    object *record = get(h, RECORD);
    if (!record) return ERROR_INVALID_HANDLE;
    char *text = format_record(record, get(hInstall, SESSION));
    UINT result = copy_out(text, buffer, cch);
    free(text);
    return result;
}

int MsiProcessMessage(int h, UINT type, int hRecord)
{
    static const char *names[] = { "FatalExit", "Error", "Warning", "User", "Info", "FilesInUse",
        "ResolveSource", "OutOfDiskSpace", "ActionStart", "ActionData", "Progress", "CommonData" };
    object *record = get(hRecord, RECORD);
    if (!get(h, SESSION) || !record) return -1;
    UINT kind = type >> 24;
    char *text = format_record(record, NULL);
    printf("%s: %s\n", kind < sizeof names / sizeof *names ? names[kind] : "Message", text);
    fflush(stdout);
    free(text);
    /* A message box (error, warning or user message with buttons) is answered as OK (IDOK). */
    return kind <= 3 ? 1 : 0;
}

int MsiGetActiveDatabase(int h)
{
    if (!get(h, SESSION)) return 0;
    int db = new_handle(DATABASE);
    handles[db].session = h;
    return db;
}

UINT MsiDatabaseOpenView(int db, const WCHAR *query, int *view)
{
    if (!get(db, DATABASE)) return ERROR_INVALID_HANDLE;
    *view = new_handle(VIEW);
    handles[*view].query = to_utf8(query);
    return ERROR_SUCCESS;
}

UINT MsiViewExecute(int h, int hRecord)
{
    object *view = get(h, VIEW);
    if (!view) return ERROR_INVALID_HANDLE;
    printf("Database: %s\n", view->query);
    fflush(stdout);
    return ERROR_SUCCESS;
}

UINT MsiViewFetch(int h, int *record)
{
    *record = 0;
    return get(h, VIEW) ? ERROR_NO_MORE_ITEMS : ERROR_INVALID_HANDLE;
}

int MsiGetLastErrorRecord(void)
{
    return 0;
}

UINT MsiCloseHandle(int h)
{
    if (h == 0) return ERROR_SUCCESS;
    if (h < 0 || h >= MAX_HANDLES || handles[h].kind == FREE) return ERROR_INVALID_HANDLE;
    object *o = &handles[h];
    if (o->kind == SESSION) {
        printf("Properties:\n");
        for (int i = 0; i < o->count; i++) {
            printf("  %s=%s\n", o->properties[i].name, o->properties[i].value);
            free(o->properties[i].name);
            free(o->properties[i].value);
        }
        fflush(stdout);
        free(o->properties);
    }
    for (int i = 0; o->fields && i <= o->count; i++) free(o->fields[i].text);
    free(o->fields);
    free(o->query);
    o->kind = FREE;
    return ERROR_SUCCESS;
}
