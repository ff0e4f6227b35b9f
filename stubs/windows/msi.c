/*
 * Stand-in for the Windows Installer engine (msi.dll) on Linux, built as libmsi.so beside
 * Microsoft.Deployment.WindowsInstaller.dll so that DTF's DllImport("msi.dll") finds it.
 * It holds the part of the C API that DTF reaches for when a session is opened, its properties
 * read and set, and messages logged: there is no package database, so a session starts with an
 * empty property table. Messages are written as one line each on standard output, as msiexec
 * writes its log, and to the log file set by MsiEnableLogW.
 */
#include <stdint.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>

#define ERROR_SUCCESS 0u
#define ERROR_INVALID_HANDLE 6u
#define ERROR_INVALID_PARAMETER 87u
#define ERROR_MORE_DATA 234u
#define IDOK 1
#define INSTALLLOGATTRIBUTES_APPEND 1u
#define MAX_HANDLES 4096

typedef uint16_t wchar;

struct property
{
    wchar *name;
    wchar *value;
    struct property *next;
};

struct session
{
    struct property *properties;
};

struct record
{
    unsigned int field_count;
    wchar **fields; /* field_count + 1 strings, field 0 being the format text */
};

enum handle_kind { FREE_HANDLE, SESSION_HANDLE, RECORD_HANDLE };

static struct
{
    enum handle_kind kind;
    void *object;
} handles[MAX_HANDLES];

static char *log_file;
static uint32_t log_modes;

static size_t wlen(const wchar *text)
{
    size_t length = 0;
    while (text && text[length])
    {
        length++;
    }
    return length;
}

static wchar *wdup(const wchar *text)
{
    size_t length = wlen(text);
    wchar *copy = malloc((length + 1) * sizeof(wchar));
    if (length)
    {
        memcpy(copy, text, length * sizeof(wchar));
    }
    copy[length] = 0;
    return copy;
}

static int wequal(const wchar *left, const wchar *right)
{
    size_t length = wlen(left);
    return length == wlen(right) && memcmp(left, right, length * sizeof(wchar)) == 0;
}

/* UTF-16 to UTF-8, surrogate pairs included. The caller frees the result. */
static char *to_utf8(const wchar *text)
{
    size_t length = wlen(text), out = 0;
    char *utf8 = malloc(length * 3 + 1);
    for (size_t i = 0; i < length; i++)
    {
        uint32_t c = text[i];
        if (c >= 0xD800 && c < 0xDC00 && i + 1 < length && text[i + 1] >= 0xDC00 && text[i + 1] < 0xE000)
        {
            c = 0x10000 + ((c - 0xD800) << 10) + (text[++i] - 0xDC00);
        }
        if (c < 0x80)
        {
            utf8[out++] = (char)c;
        }
        else if (c < 0x800)
        {
            utf8[out++] = (char)(0xC0 | (c >> 6));
            utf8[out++] = (char)(0x80 | (c & 0x3F));
        }
        else if (c < 0x10000)
        {
            utf8[out++] = (char)(0xE0 | (c >> 12));
            utf8[out++] = (char)(0x80 | ((c >> 6) & 0x3F));
            utf8[out++] = (char)(0x80 | (c & 0x3F));
        }
        else
        {
            utf8[out++] = (char)(0xF0 | (c >> 18));
            utf8[out++] = (char)(0x80 | ((c >> 12) & 0x3F));
            utf8[out++] = (char)(0x80 | ((c >> 6) & 0x3F));
            utf8[out++] = (char)(0x80 | (c & 0x3F));
        }
    }
    utf8[out] = 0;
    return utf8;
}

static int new_handle(enum handle_kind kind, void *object)
{
    for (int i = 1; i < MAX_HANDLES; i++)
    {
        if (handles[i].kind == FREE_HANDLE)
        {
            handles[i].kind = kind;
            handles[i].object = object;
            return i;
        }
    }
    return 0;
}

static void *get_handle(int handle, enum handle_kind kind)
{
    if (handle <= 0 || handle >= MAX_HANDLES || handles[handle].kind != kind)
    {
        return NULL;
    }
    return handles[handle].object;
}

static struct property *find_property(struct session *session, const wchar *name)
{
    for (struct property *property = session->properties; property; property = property->next)
    {
        if (wequal(property->name, name))
        {
            return property;
        }
    }
    return NULL;
}

uint32_t MsiOpenPackageExW(const wchar *package_path, uint32_t options, int *handle)
{
    (void)package_path;
    (void)options;
    *handle = new_handle(SESSION_HANDLE, calloc(1, sizeof(struct session)));
    return *handle ? ERROR_SUCCESS : ERROR_INVALID_HANDLE;
}

uint32_t MsiGetPropertyW(int install, const wchar *name, wchar *buffer, uint32_t *buffer_length)
{
    struct session *session = get_handle(install, SESSION_HANDLE);
    if (!session)
    {
        return ERROR_INVALID_HANDLE;
    }
    if (!name || !buffer_length)
    {
        return ERROR_INVALID_PARAMETER;
    }

    struct property *property = find_property(session, name);
    const wchar *value = property ? property->value : NULL;
    size_t length = wlen(value);
    uint32_t result = ERROR_SUCCESS;
    if (!buffer || *buffer_length <= length)
    {
        result = ERROR_MORE_DATA;
    }
    else
    {
        memcpy(buffer, value ? value : buffer, length * sizeof(wchar));
        buffer[length] = 0;
    }
    *buffer_length = (uint32_t)length;
    return result;
}

uint32_t MsiSetPropertyW(int install, const wchar *name, const wchar *value)
{
    struct session *session = get_handle(install, SESSION_HANDLE);
    if (!session)
    {
        return ERROR_INVALID_HANDLE;
    }
    if (!name || !wlen(name))
    {
        return ERROR_INVALID_PARAMETER;
    }

    struct property *property = find_property(session, name);
    if (!property)
    {
        property = calloc(1, sizeof(struct property));
        property->name = wdup(name);
        property->next = session->properties;
        session->properties = property;
    }
    free(property->value);
    property->value = wdup(value);
    return ERROR_SUCCESS;
}

/* No script runs here: the session is in no run mode (not scheduled, rollback or commit). */
int MsiGetMode(int install, uint32_t run_mode)
{
    (void)install;
    (void)run_mode;
    return 0;
}

int MsiCreateRecord(uint32_t field_count)
{
    struct record *record = calloc(1, sizeof(struct record));
    record->field_count = field_count;
    record->fields = calloc(field_count + 1, sizeof(wchar *));
    return new_handle(RECORD_HANDLE, record);
}

uint32_t MsiRecordSetStringW(int handle, uint32_t field, const wchar *value)
{
    struct record *record = get_handle(handle, RECORD_HANDLE);
    if (!record)
    {
        return ERROR_INVALID_HANDLE;
    }
    if (field > record->field_count)
    {
        return ERROR_INVALID_PARAMETER;
    }
    free(record->fields[field]);
    record->fields[field] = value && value[0] ? wdup(value) : NULL;
    return ERROR_SUCCESS;
}

uint32_t MsiRecordGetFieldCount(int handle)
{
    struct record *record = get_handle(handle, RECORD_HANDLE);
    return record ? record->field_count : (uint32_t)-1;
}

uint32_t MsiEnableLogW(uint32_t log_mode, const wchar *path, uint32_t attributes)
{
    free(log_file);
    log_file = path && path[0] ? to_utf8(path) : NULL;
    log_modes = log_mode;
    if (log_file && !(attributes & INSTALLLOGATTRIBUTES_APPEND))
    {
        FILE *file = fopen(log_file, "w");
        if (!file)
        {
            return ERROR_INVALID_PARAMETER;
        }
        fclose(file);
    }
    return ERROR_SUCCESS;
}

/* Writes the record's text as one line: on standard output, and in the log file when the
   message's kind (the top byte of the message type) is among the log modes. */
int MsiProcessMessage(int install, uint32_t message_type, int handle)
{
    struct record *record = get_handle(handle, RECORD_HANDLE);
    if (!get_handle(install, SESSION_HANDLE) || !record)
    {
        return -1;
    }

    char *text = to_utf8(record->fields[0]);
    printf("%s\n", text);
    fflush(stdout);
    uint32_t kind = message_type >> 24;
    if (log_file && kind < 32 && (log_modes & (1u << kind)))
    {
        FILE *file = fopen(log_file, "a");
        if (file)
        {
            fprintf(file, "%s\n", text);
            fclose(file);
        }
    }
    free(text);
    return IDOK;
}

uint32_t MsiCloseHandle(int handle)
{
    if (handle == 0)
    {
        return ERROR_SUCCESS;
    }
    if (handle < 0 || handle >= MAX_HANDLES || handles[handle].kind == FREE_HANDLE)
    {
        return ERROR_INVALID_HANDLE;
    }

    if (handles[handle].kind == SESSION_HANDLE)
    {
        struct session *session = handles[handle].object;
        while (session->properties)
        {
            struct property *next = session->properties->next;
            free(session->properties->name);
            free(session->properties->value);
            free(session->properties);
            session->properties = next;
        }
        free(session);
    }
    else
    {
        struct record *record = handles[handle].object;
        for (uint32_t i = 0; i <= record->field_count; i++)
        {
            free(record->fields[i]);
        }
        free(record->fields);
        free(record);
    }
    handles[handle].kind = FREE_HANDLE;
    handles[handle].object = NULL;
    return ERROR_SUCCESS;
}
