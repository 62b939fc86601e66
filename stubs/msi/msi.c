/*
 * Stand-in for Windows Installer's msi.dll, which this machine lacks: the calls MsiSession
 * (026_ProfileUnityInstallerCustomActio/src/MsiSession.cs) makes. Built as a shared library named
 * msi.dll, so the custom actions' P/Invoke finds it beside them. It keeps the property table of each
 * install handle and the records, and writes INFO messages to the file that MSI_STANDIN_LOG names,
 * as msiexec writes them to its log. Strings are UTF-16, as .NET passes them for CharSet.Unicode.
 */
#include <pthread.h>
#include <stdint.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>

typedef uint16_t wchar16;

#define ERROR_SUCCESS 0u
#define ERROR_INVALID_HANDLE 6u
#define ERROR_INVALID_PARAMETER 87u
#define ERROR_MORE_DATA 234u
#define INSTALLMESSAGE_INFO 0x04000000u
#define FIRST_RECORD_HANDLE 0x40000000u

struct property { uint32_t install; wchar16 *name; wchar16 *value; struct property *next; };
struct field { int is_int; int32_t number; wchar16 *text; };
struct record { uint32_t handle; uint32_t count; struct field *fields; struct record *next; };

static struct property *properties;
static struct record *records;
static uint32_t next_record = FIRST_RECORD_HANDLE;
static pthread_mutex_t lock = PTHREAD_MUTEX_INITIALIZER;

static size_t wlen(const wchar16 *s) { size_t n = 0; while (s && s[n]) n++; return n; }

static wchar16 *wdup(const wchar16 *s)
{
    size_t n = wlen(s);
    wchar16 *d = malloc((n + 1) * sizeof(wchar16));
    if (n) memcpy(d, s, n * sizeof(wchar16));
    d[n] = 0;
    return d;
}

static int wequal(const wchar16 *a, const wchar16 *b)
{
    size_t n = wlen(a);
    return n == wlen(b) && memcmp(a, b, n * sizeof(wchar16)) == 0;
}

static struct property **find_property(uint32_t install, const wchar16 *name)
{
    struct property **p = &properties;
    while (*p && !((*p)->install == install && wequal((*p)->name, name))) p = &(*p)->next;
    return p;
}

static struct record *find_record(uint32_t handle)
{
    struct record *r = records;
    while (r && r->handle != handle) r = r->next;
    return r;
}

uint32_t MsiGetPropertyW(uint32_t install, const wchar16 *name, wchar16 *buffer, uint32_t *size)
{
    if (!install) return ERROR_INVALID_HANDLE;
    if (!name || !size) return ERROR_INVALID_PARAMETER;
    pthread_mutex_lock(&lock);
    struct property *p = *find_property(install, name);
    static const wchar16 empty[1] = { 0 };
    const wchar16 *value = p ? p->value : empty;
    uint32_t n = (uint32_t)wlen(value), result = ERROR_SUCCESS;
    if (!buffer || *size <= n)
    {
        if (buffer && *size)
        {
            memcpy(buffer, value, (*size - 1) * sizeof(wchar16));
            buffer[*size - 1] = 0;
        }
        result = ERROR_MORE_DATA;
    }
    else
    {
        memcpy(buffer, value, (n + 1) * sizeof(wchar16));
    }
    *size = n;
    pthread_mutex_unlock(&lock);
    return result;
}

/* An empty or null value removes the property, as Windows Installer does. */
uint32_t MsiSetPropertyW(uint32_t install, const wchar16 *name, const wchar16 *value)
{
    if (!install) return ERROR_INVALID_HANDLE;
    if (!name || !name[0]) return ERROR_INVALID_PARAMETER;
    pthread_mutex_lock(&lock);
    struct property **slot = find_property(install, name);
    if (*slot)
    {
        struct property *old = *slot;
        *slot = old->next;
        free(old->name);
        free(old->value);
        free(old);
    }
    if (wlen(value))
    {
        struct property *p = malloc(sizeof *p);
        p->install = install;
        p->name = wdup(name);
        p->value = wdup(value);
        p->next = properties;
        properties = p;
    }
    pthread_mutex_unlock(&lock);
    return ERROR_SUCCESS;
}

/* Field 0 and fields 1..count, all null. */
uint32_t MsiCreateRecord(uint32_t count)
{
    struct record *r = malloc(sizeof *r);
    r->count = count;
    r->fields = calloc(count + 1, sizeof(struct field));
    pthread_mutex_lock(&lock);
    r->handle = next_record++;
    r->next = records;
    records = r;
    pthread_mutex_unlock(&lock);
    return r->handle;
}

static uint32_t set_field(uint32_t handle, uint32_t index, const wchar16 *text, int is_int, int32_t number)
{
    uint32_t result = ERROR_SUCCESS;
    pthread_mutex_lock(&lock);
    struct record *r = find_record(handle);
    if (!r) result = ERROR_INVALID_HANDLE;
    else if (index > r->count) result = ERROR_INVALID_PARAMETER;
    else
    {
        struct field *f = &r->fields[index];
        free(f->text);
        f->text = text ? wdup(text) : NULL;
        f->is_int = is_int;
        f->number = number;
    }
    pthread_mutex_unlock(&lock);
    return result;
}

uint32_t MsiRecordSetStringW(uint32_t handle, uint32_t index, const wchar16 *value)
{
    return set_field(handle, index, value, 0, 0);
}

uint32_t MsiRecordSetInteger(uint32_t handle, uint32_t index, int32_t value)
{
    return set_field(handle, index, NULL, 1, value);
}

static void put_utf8(FILE *out, const wchar16 *s)
{
    for (size_t i = 0; s && s[i]; i++)
    {
        uint32_t c = s[i];
        if (c >= 0xD800 && c < 0xDC00 && s[i + 1] >= 0xDC00 && s[i + 1] < 0xE000)
        {
            c = 0x10000 + ((c - 0xD800) << 10) + (s[++i] - 0xDC00);
        }
        if (c < 0x80) fputc((int)c, out);
        else if (c < 0x800) { fputc(0xC0 | (c >> 6), out); fputc(0x80 | (c & 0x3F), out); }
        else if (c < 0x10000) { fputc(0xE0 | (c >> 12), out); fputc(0x80 | ((c >> 6) & 0x3F), out); fputc(0x80 | (c & 0x3F), out); }
        else { fputc(0xF0 | (c >> 18), out); fputc(0x80 | ((c >> 12) & 0x3F), out); fputc(0x80 | ((c >> 6) & 0x3F), out); fputc(0x80 | (c & 0x3F), out); }
    }
}

static void put_field(FILE *out, const struct field *f)
{
    if (f->is_int) fprintf(out, "%d", f->number);
    else put_utf8(out, f->text);
}

/* INFO goes to the log: field 0 is the template, "[n]" stands for field n. Other messages drive
 * the installer's UI, which this machine has none of; they are answered with 0 (no action). */
int32_t MsiProcessMessage(uint32_t install, uint32_t type, uint32_t handle)
{
    if (!install) return -1;
    pthread_mutex_lock(&lock);
    struct record *r = find_record(handle);
    const char *path = getenv("MSI_STANDIN_LOG");
    if (r && (type & 0xFF000000u) == INSTALLMESSAGE_INFO && path && *path)
    {
        FILE *out = fopen(path, "a");
        if (out)
        {
            const wchar16 *t = r->fields[0].text;
            for (size_t i = 0; t && t[i]; i++)
            {
                size_t j = i + 1;
                uint32_t n = 0;
                while (t[j] >= '0' && t[j] <= '9') n = n * 10 + (t[j++] - '0');
                if (t[i] == '[' && j > i + 1 && t[j] == ']')
                {
                    if (n <= r->count) put_field(out, &r->fields[n]);
                    i = j;
                }
                else
                {
                    wchar16 one[2] = { t[i], 0 };
                    put_utf8(out, one);
                }
            }
            fputc('\n', out);
            fclose(out);
        }
    }
    pthread_mutex_unlock(&lock);
    return r ? 0 : -1;
}

uint32_t MsiCloseHandle(uint32_t handle)
{
    uint32_t result = ERROR_SUCCESS;
    pthread_mutex_lock(&lock);
    struct record **slot = &records;
    while (*slot && (*slot)->handle != handle) slot = &(*slot)->next;
    if (*slot)
    {
        struct record *r = *slot;
        *slot = r->next;
        for (uint32_t i = 0; i <= r->count; i++) free(r->fields[i].text);
        free(r->fields);
        free(r);
    }
    else if (handle >= FIRST_RECORD_HANDLE)
    {
        result = ERROR_INVALID_HANDLE;
    }
    pthread_mutex_unlock(&lock);
    return result;
}
