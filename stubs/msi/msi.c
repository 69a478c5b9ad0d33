/* Stand-in for Windows Installer's engine (msi.dll), which DTF calls for every Session member.
 * It keeps one install session in memory (its properties and its features' requested states),
 * holds only the functions that the custom actions reach through DTF, and writes the install log
 * to standard output: each logged message, each property change and each requested feature state.
 * Strings cross as UTF-16. Built by stubs/msi/msi.targets into libmsi.so, which Mono loads for
 * DllImport "msi.dll". */
#include <stdint.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>

typedef uint16_t wchar16;
enum { SESSION = 1, ERROR_INVALID_HANDLE = 6, ERROR_MORE_DATA = 234, ERROR_INVALID_PARAMETER = 87 };

typedef struct Pair { wchar16 *name, *value; int state; struct Pair *next; } Pair;
typedef struct Record { int handle; unsigned count; wchar16 **fields; struct Record *next; } Record;

static Pair *properties, *features;
static Record *records;
static int next_handle = SESSION + 1;
static const wchar16 empty[1];

static size_t len16(const wchar16 *s) { size_t n = 0; if (s) while (s[n]) n++; return n; }

static wchar16 *dup16(const wchar16 *s)
{
    size_t n = len16(s);
    wchar16 *d = malloc((n + 1) * sizeof *d);
    memcpy(d, s, n * sizeof *d);
    d[n] = 0;
    return d;
}

static int eq16(const wchar16 *a, const wchar16 *b)
{
    while (*a && *a == *b) a++, b++;
    return *a == *b;
}

/* Writes a UTF-16 string to standard output as UTF-8. */
static void print16(const wchar16 *s)
{
    for (; s && *s; s++)
    {
        uint32_t c = *s;
        if (c >= 0xD800 && c < 0xDC00 && s[1] >= 0xDC00 && s[1] < 0xE000)
            c = 0x10000 + ((c - 0xD800) << 10) + (*++s - 0xDC00);
        if (c < 0x80) putchar(c);
        else if (c < 0x800) printf("%c%c", 0xC0 | c >> 6, 0x80 | (c & 0x3F));
        else if (c < 0x10000) printf("%c%c%c", 0xE0 | c >> 12, 0x80 | (c >> 6 & 0x3F), 0x80 | (c & 0x3F));
        else printf("%c%c%c%c", 0xF0 | c >> 18, 0x80 | (c >> 12 & 0x3F), 0x80 | (c >> 6 & 0x3F), 0x80 | (c & 0x3F));
    }
}

static Pair **find(Pair **list, const wchar16 *name)
{
    while (*list && !eq16((*list)->name, name)) list = &(*list)->next;
    return list;
}

static Record **record(int handle)
{
    Record **r = &records;
    while (*r && (*r)->handle != handle) r = &(*r)->next;
    return r;
}

static const char *state_name(int state)
{
    static const char *names[] = { "Unknown", "Advertised", "Absent", "Local", "Source", "Default" };
    return state >= 1 && state <= 5 ? names[state] : "Unknown";
}

/* Frees one entry and gives the one after it. */
static Pair *drop(Pair *p)
{
    Pair *next = p->next;
    free(p->name);
    free(p->value);
    free(p);
    return next;
}

static void clear(Pair **list) { while (*list) *list = drop(*list); }

/* Opening a package starts a new session: the last one's properties and features are gone. */
unsigned MsiOpenPackageEx(const wchar16 *path, unsigned options, int *session)
{
    clear(&properties);
    clear(&features);
    printf("=== Logging started: package ");
    print16(path);
    printf(" ===\n");
    fflush(stdout);
    *session = SESSION;
    return 0;
}

unsigned MsiCloseHandle(int handle)
{
    Record **r = record(handle);
    if (*r)
    {
        Record *gone = *r;
        *r = gone->next;
        for (unsigned i = 0; i <= gone->count; i++) free(gone->fields[i]);
        free(gone->fields);
        free(gone);
    }
    return 0;
}

/* Every action runs immediate: not scheduled, rolling back or committing. */
int MsiGetMode(int session, unsigned mode) { return 0; }

unsigned MsiGetProperty(int session, const wchar16 *name, wchar16 *buffer, unsigned *size)
{
    if (session != SESSION) return ERROR_INVALID_HANDLE;
    Pair *p = *find(&properties, name);
    const wchar16 *value = p ? p->value : empty;
    unsigned n = len16(value), room = *size;
    *size = n;
    if (!buffer || room <= n)
    {
        if (buffer && room > 0) { memcpy(buffer, value, (room - 1) * sizeof *buffer); buffer[room - 1] = 0; }
        return ERROR_MORE_DATA;
    }
    memcpy(buffer, value, (n + 1) * sizeof *buffer);
    return 0;
}

unsigned MsiSetProperty(int session, const wchar16 *name, const wchar16 *value)
{
    if (session != SESSION) return ERROR_INVALID_HANDLE;
    if (!name || !*name) return ERROR_INVALID_PARAMETER;
    Pair **at = find(&properties, name), *p = *at;
    int removing = !value || !*value;
    if (!p && removing) return 0;
    printf("PROPERTY CHANGE: %s ", removing ? "Deleting" : p ? "Modifying" : "Adding");
    print16(name);
    if (p) { printf(" property. Its current value is '"); print16(p->value); printf("'."); }
    else printf(" property.");
    if (!removing) { printf(p ? " Its new value: '" : " Its value is '"); print16(value); printf("'."); }
    printf("\n");
    fflush(stdout);
    if (removing) *at = drop(p);
    else if (p) { free(p->value); p->value = dup16(value); }
    else { p = *at = calloc(1, sizeof *p); p->name = dup16(name); p->value = dup16(value); }
    return 0;
}

unsigned MsiSetFeatureState(int session, const wchar16 *feature, int state)
{
    if (session != SESSION) return ERROR_INVALID_HANDLE;
    Pair **at = find(&features, feature);
    if (!*at) { *at = calloc(1, sizeof **at); (*at)->name = dup16(feature); }
    (*at)->state = state;
    printf("Feature: ");
    print16(feature);
    printf("; Request: %s\n", state_name(state));
    fflush(stdout);
    return 0;
}

/* A feature that no action has requested reports Unknown for both states. */
unsigned MsiGetFeatureState(int session, const wchar16 *feature, int *installed, int *action)
{
    if (session != SESSION) return ERROR_INVALID_HANDLE;
    Pair *p = *find(&features, feature);
    *installed = -1;
    *action = p ? p->state : -1;
    return 0;
}

int MsiCreateRecord(unsigned count)
{
    Record *r = calloc(1, sizeof *r);
    r->handle = next_handle++;
    r->count = count;
    r->fields = calloc(count + 1, sizeof *r->fields);
    r->next = records;
    records = r;
    return r->handle;
}

unsigned MsiRecordGetFieldCount(int handle)
{
    Record *r = *record(handle);
    return r ? r->count : (unsigned)-1;
}

unsigned MsiRecordSetString(int handle, unsigned field, const wchar16 *value)
{
    Record *r = *record(handle);
    if (!r) return ERROR_INVALID_HANDLE;
    if (field > r->count) return ERROR_INVALID_PARAMETER;
    free(r->fields[field]);
    r->fields[field] = value ? dup16(value) : NULL;
    return 0;
}

/* Logs field 0 of the record, the message text, and answers OK. */
int MsiProcessMessage(int session, unsigned type, int handle)
{
    Record *r = *record(handle);
    if (session != SESSION || !r) return -1;
    print16(r->fields[0]);
    printf("\n");
    fflush(stdout);
    return 1;
}
