/*
 * Stand-in for the native back end file system protector (BackEndProtector), whose real form is a
 * Windows file-system filter driver with its service and cannot run here. It keeps its state in memory
 * for its process: installed, started, a filter table and the registered log callback. It refuses what
 * that state forbids and reports each change or refusal through the log callback as UTF-16 text.
 * BP_AddFilter is the back end's configuration side: only the example and the tests call it.
 */
#include <stdint.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>
#include <uchar.h>

typedef enum { BP_LOG_DEBUG, BP_LOG_INFO, BP_LOG_WARNING, BP_LOG_ERROR } BP_LOG_LEVEL;
typedef void (*BP_LogProc)(BP_LOG_LEVEL lvl, const char16_t *msg);

typedef struct
{
    char16_t *path;
    unsigned int flags;
    char16_t **whitelist;
    unsigned int count;
} Filter;

static int installed;
static int started;
static Filter *filters;
static unsigned int numFilters;
static BP_LogProc logProc;

/* Reports text, followed by path when there is one, through the log callback. */
static void report(BP_LOG_LEVEL lvl, const char *text, const char16_t *path)
{
    char16_t msg[1024];
    size_t n = 0;
    if (!logProc)
        return;
    for (; *text && n < 1023; text++)
        msg[n++] = (unsigned char)*text;
    for (; path && *path && n < 1023; path++)
        msg[n++] = *path;
    msg[n] = 0;
    logProc(lvl, msg);
}

/* Reports a refused call at the error level; answers 0, the refusal. */
static int fail(const char *text)
{
    report(BP_LOG_ERROR, text, NULL);
    return 0;
}

static int refuse(const char *what, unsigned int id)
{
    char text[96];
    snprintf(text, sizeof text, "Cannot %s filter %u: out of range", what, id);
    return fail(text);
}

static char16_t *copy(const char16_t *str)
{
    size_t len = 0;
    while (str[len])
        len++;
    char16_t *dup = malloc((len + 1) * sizeof *dup);
    memcpy(dup, str, (len + 1) * sizeof *dup);
    return dup;
}

int BP_IsInstalled(void)
{
    return installed;
}

int BP_IsServiceStarted(void)
{
    return started;
}

int BP_Install(void)
{
    if (installed)
        return fail("Cannot install: already installed");
    installed = 1;
    report(BP_LOG_INFO, "Installed", NULL);
    return 1;
}

int BP_Uninstall(void)
{
    if (!installed)
        return fail("Cannot uninstall: not installed");
    installed = 0;
    started = 0;
    report(BP_LOG_INFO, "Uninstalled", NULL);
    return 1;
}

int BP_StartService(void)
{
    if (!installed || started)
        return fail(installed ? "Cannot start: already started" : "Cannot start: not installed");
    started = 1;
    report(BP_LOG_INFO, "Service started", NULL);
    return 1;
}

int BP_StopService(void)
{
    if (!started)
        return fail("Cannot stop: not started");
    started = 0;
    report(BP_LOG_INFO, "Service stopped", NULL);
    return 1;
}

int BP_AddFilter(const char16_t *path, unsigned int flags, const char16_t *const *whitelist, unsigned int count)
{
    filters = realloc(filters, (numFilters + 1) * sizeof *filters);
    Filter *f = &filters[numFilters++];
    f->path = copy(path);
    f->flags = flags;
    f->whitelist = malloc(count * sizeof *f->whitelist);
    f->count = count;
    for (unsigned int i = 0; i < count; i++)
        f->whitelist[i] = copy(whitelist[i]);
    report(BP_LOG_INFO, "Added filter ", f->path);
    return 1;
}

unsigned int BP_GetNumFilters(void)
{
    return numFilters;
}

int BP_GetFilter(unsigned int id, const char16_t **path, unsigned int *flags, char16_t ***whitelist, unsigned int *count)
{
    if (id >= numFilters)
        return refuse("get", id);
    *path = filters[id].path;
    *flags = filters[id].flags;
    *whitelist = filters[id].whitelist;
    *count = filters[id].count;
    return 1;
}

int BP_DeleteFilter(unsigned int id)
{
    if (id >= numFilters)
        return refuse("delete", id);
    Filter *f = &filters[id];
    char text[64];
    snprintf(text, sizeof text, "Deleted filter %u: ", id);
    report(BP_LOG_INFO, text, f->path);
    free(f->path);
    for (unsigned int i = 0; i < f->count; i++)
        free(f->whitelist[i]);
    free(f->whitelist);
    memmove(f, f + 1, (--numFilters - id) * sizeof *f);
    return 1;
}

void BP_SetLogProc(int64_t proc)
{
    logProc = (BP_LogProc)(intptr_t)proc;
    report(BP_LOG_DEBUG, "Log callback registered", NULL);
}
