/* Stand-in for kernel32's GetPrivateProfileStringW, which AdoDbDataLink uses to read
 * DbConnection.udl; the custom-action DLL's Mono configuration maps kernel32.dll to it. Reads a
 * UTF-16 file with its byte-order mark, or an ANSI one, as Windows does: a null key gives the
 * section's key names, each ended by a NUL, with one more NUL after; a key gives its value;
 * ';' lines are comments. Returns the count of characters copied; with the file or the section
 * missing, the default and the last error ERROR_FILE_NOT_FOUND (errno, where Mono reads it). */
#include <errno.h>
#include <stdint.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>

typedef uint16_t WCHAR;
#define ERROR_FILE_NOT_FOUND 2

static size_t wlen(const WCHAR *s)
{
    size_t n = 0;
    while (s && s[n]) n++;
    return n;
}

static WCHAR lower(WCHAR c) { return c >= 'A' && c <= 'Z' ? c + 32 : c; }

static int is_space(WCHAR c) { return c == ' ' || c == '\t'; }

/* Compares text[0..n) with a NUL-terminated name, ignoring ASCII case. */
static int same(const WCHAR *text, size_t n, const WCHAR *name)
{
    if (wlen(name) != n) return 0;
    for (size_t i = 0; i < n; i++)
        if (lower(text[i]) != lower(name[i])) return 0;
    return 1;
}

/* The whole file as UTF-16 (an ANSI file is widened byte by byte), or NULL. */
static WCHAR *load(const WCHAR *path, size_t *count)
{
    char name[4096];
    size_t n = 0;
    for (size_t i = 0; path[i] && n < sizeof name - 4; i++) {
        uint32_t c = path[i];
        if (c < 0x80) name[n++] = c;
        else if (c < 0x800) { name[n++] = 0xC0 | c >> 6; name[n++] = 0x80 | (c & 0x3F); }
        else { name[n++] = 0xE0 | c >> 12; name[n++] = 0x80 | (c >> 6 & 0x3F); name[n++] = 0x80 | (c & 0x3F); }
    }
    name[n] = 0;
    FILE *f = fopen(name, "rb");
    if (!f) return NULL;
    fseek(f, 0, SEEK_END);
    long size = ftell(f);
    fseek(f, 0, SEEK_SET);
    unsigned char *bytes = malloc(size + 1);
    size = fread(bytes, 1, size, f);
    fclose(f);
    WCHAR *text;
    if (size >= 2 && bytes[0] == 0xFF && bytes[1] == 0xFE) {
        *count = (size - 2) / 2;
        text = malloc((*count + 1) * sizeof(WCHAR));
        for (size_t i = 0; i < *count; i++) text[i] = bytes[2 + 2 * i] | bytes[3 + 2 * i] << 8;
    } else {
        *count = size;
        text = malloc((*count + 1) * sizeof(WCHAR));
        for (size_t i = 0; i < *count; i++) text[i] = bytes[i];
    }
    free(bytes);
    return text;
}

/* Copies n characters and a NUL into the buffer, cut to fit; returns the count copied. */
static int put(WCHAR *buffer, int size, const WCHAR *text, size_t n)
{
    if (size <= 0) return 0;
    if (n > (size_t)size - 1) n = size - 1;
    memcpy(buffer, text, n * sizeof(WCHAR));
    buffer[n] = 0;
    return (int)n;
}

int GetPrivateProfileStringW(const WCHAR *app, const WCHAR *key, const WCHAR *def, WCHAR *buffer, int size, const WCHAR *file)
{
    static const WCHAR empty[] = { 0 };
    size_t length;
    WCHAR *text = load(file, &length);
    int in_section = 0, found_section = 0, used = 0;
    if (!def) def = empty;
    for (size_t start = 0; text && start < length;) {
        size_t end = start;
        while (end < length && text[end] != '\n' && text[end] != '\r') end++;
        size_t next = end;
        while (next < length && (text[next] == '\n' || text[next] == '\r')) next++;
        while (start < end && is_space(text[start])) start++;
        while (end > start && is_space(text[end - 1])) end--;
        if (start < end && text[start] == '[') {
            size_t close = start + 1;
            while (close < end && text[close] != ']') close++;
            in_section = same(text + start + 1, close - start - 1, app);
            found_section |= in_section;
        } else if (in_section && start < end && text[start] != ';') {
            size_t eq = start;
            while (eq < end && text[eq] != '=') eq++;
            size_t name_end = eq;
            while (name_end > start && is_space(text[name_end - 1])) name_end--;
            if (!key) {
                /* Each key name and its NUL, while they fit before the final NUL. */
                size_t n = name_end - start;
                if (used + (int)n + 2 > size) {
                    /* Too small: the last name is cut, and two NULs end the buffer. */
                    int room = size - used - 2;
                    if (room > 0) memcpy(buffer + used, text + start, room * sizeof(WCHAR));
                    if (size >= 2) buffer[size - 2] = buffer[size - 1] = 0;
                    free(text);
                    return size >= 2 ? size - 2 : 0;
                }
                memcpy(buffer + used, text + start, n * sizeof(WCHAR));
                used += n;
                buffer[used++] = 0;
            } else if (same(text + start, name_end - start, key)) {
                size_t value = eq < end ? eq + 1 : end;
                while (value < end && is_space(text[value])) value++;
                if (end - value >= 2 && ((text[value] == '"' && text[end - 1] == '"') || (text[value] == '\'' && text[end - 1] == '\''))) {
                    value++;
                    end--;
                }
                int copied = put(buffer, size, text + value, end - value);
                free(text);
                return copied;
            }
        }
        start = next;
    }
    free(text);
    if (!key && found_section) {
        if (size > 0) buffer[used < size ? used : size - 1] = 0;
        return used;
    }
    errno = ERROR_FILE_NOT_FOUND;
    size_t n = wlen(def);
    while (n > 0 && is_space(def[n - 1])) n--;
    return put(buffer, size, def, n);
}
