/*
 * Stand-in for the native render engine module: start-up, search paths and render devices.
 * Memory and CPUs are read from the machine; no GPU is present.
 */
#include "engine.h"
#include <stdarg.h>
#include <stdlib.h>
#include <string.h>
#include <unistd.h>

pthread_mutex_t engine_mutex = PTHREAD_RECURSIVE_MUTEX_INITIALIZER_NP;
StrList shader_paths, resource_paths;

typedef struct { unsigned GpuId; int Enabled; } ConfigGpuDeviceStruct;

typedef struct {
    unsigned char EnableAdminWebsite;
    int AdminWebsitePort;
    const char *LogFilename, *ShaderPath, *ProxyServer, *ProxyUsername, *ProxyPassword;
    float CpuLoad;
    unsigned char CpuEnabled, GpuDetectionEnabled;
    int NumGpuDevices;
    const ConfigGpuDeviceStruct *GpuDevices;
} ConfigurationStruct;

/* A device switch of one renderer; device -1 is the CPU, else a GPU id. */
typedef struct { char *renderer; long device; int enabled; } Switch;

static struct {
    int initialized, started, blocking, allow_leaks, shaders_loaded;
    float cpu_load;
    int cpu_enabled;
    ConfigGpuDeviceStruct *gpus;
    int gpu_count;
    Switch *switches;
    int switch_count;
} api = { .cpu_enabled = 1 };

char *str_dup(const char *s)
{
    return s ? strdup(s) : NULL;
}

char *str_printf(const char *format, ...)
{
    char *s;
    va_list args;
    va_start(args, format);
    if (vasprintf(&s, format, args) < 0)
        s = NULL;
    va_end(args);
    return s;
}

void strlist_add(StrList *list, const char *s)
{
    list->items = realloc(list->items, (list->count + 1) * sizeof *list->items);
    list->items[list->count++] = str_dup(s);
}

void strlist_clear(StrList *list)
{
    for (int i = 0; i < list->count; i++)
        free(list->items[i]);
    free(list->items);
    list->items = NULL;
    list->count = 0;
}

static void clear_switches(void)
{
    for (int i = 0; i < api.switch_count; i++)
        free(api.switches[i].renderer);
    free(api.switches);
    api.switches = NULL;
    api.switch_count = 0;
}

void Api_InitializeNeuray(void)
{
    LOCK();
    api.initialized = 1;
    UNLOCK();
}

void Api_SetAllowLeaks(unsigned char allowLeaks)
{
    LOCK();
    api.allow_leaks = allowLeaks;
    UNLOCK();
}

void Api_Start(unsigned char blocking)
{
    LOCK();
    api.started = 1;
    api.blocking = blocking;
    UNLOCK();
}

void Api_Configure(ConfigurationStruct configuration)
{
    LOCK();
    api.cpu_load = configuration.CpuLoad;
    api.cpu_enabled = configuration.CpuEnabled;
    free(api.gpus);
    api.gpu_count = configuration.NumGpuDevices;
    api.gpus = calloc(api.gpu_count + 1, sizeof *api.gpus);
    if (api.gpu_count > 0)
        memcpy(api.gpus, configuration.GpuDevices, api.gpu_count * sizeof *api.gpus);
    UNLOCK();
}

void Api_AddShaderPath(const char *path)
{
    LOCK();
    strlist_add(&shader_paths, path);
    UNLOCK();
}

void Api_AddResourcePath(const char *path)
{
    LOCK();
    strlist_add(&resource_paths, path);
    UNLOCK();
}

void Api_LoadShaders(void)
{
    LOCK();
    api.shaders_loaded = 1;
    UNLOCK();
}

/* Ends the engine: the database, the paths and the device settings are gone. */
void Api_Shutdown(void)
{
    LOCK();
    db_clear();
    strlist_clear(&shader_paths);
    strlist_clear(&resource_paths);
    clear_switches();
    free(api.gpus);
    api.gpus = NULL;
    api.gpu_count = 0;
    api.initialized = api.started = api.shaders_loaded = 0;
    UNLOCK();
}

int Api_GetPhysicalMemory(void)
{
    return (int)((long long)sysconf(_SC_PHYS_PAGES) * sysconf(_SC_PAGESIZE) / (1024 * 1024));
}

int Api_GetCpuProcessourCount(void)
{
    return (int)sysconf(_SC_NPROCESSORS_ONLN);
}

int Api_GetNumberOfGpus(void)
{
    return 0;
}

unsigned Api_GetHighestGpuId(void)
{
    return 0;
}

void Api_SetCpuLoad(float limit)
{
    LOCK();
    api.cpu_load = limit;
    UNLOCK();
}

float Api_GetCpuLoad(void)
{
    return api.cpu_load;
}

static Switch *find_switch(const char *renderer, long device, int create)
{
    for (int i = 0; i < api.switch_count; i++)
        if (api.switches[i].device == device && !strcmp(api.switches[i].renderer, renderer))
            return &api.switches[i];
    if (!create)
        return NULL;
    api.switches = realloc(api.switches, (api.switch_count + 1) * sizeof *api.switches);
    api.switches[api.switch_count] = (Switch){ strdup(renderer), device, 0 };
    return &api.switches[api.switch_count++];
}

void Api_EnableCpu(const char *renderer, int enable)
{
    LOCK();
    find_switch(renderer, -1, 1)->enabled = enable;
    UNLOCK();
}

int Api_IsCpuEnabled(const char *renderer)
{
    LOCK();
    Switch *s = find_switch(renderer, -1, 0);
    int enabled = s ? s->enabled : api.cpu_enabled;
    UNLOCK();
    return enabled;
}

void Api_EnableGpu(unsigned index, const char *renderer, int enable)
{
    LOCK();
    find_switch(renderer, index, 1)->enabled = enable;
    UNLOCK();
}

/* A renderer's own switch, else the configured GPU entry, else off. */
int Api_IsGpuEnabled(unsigned index, const char *renderer)
{
    LOCK();
    Switch *s = find_switch(renderer, index, 0);
    int enabled = 0;
    for (int i = 0; i < api.gpu_count; i++)
        if (api.gpus[i].GpuId == index)
            enabled = api.gpus[i].Enabled;
    if (s)
        enabled = s->enabled;
    UNLOCK();
    return enabled;
}

/* Switches CPU and GPU use for all renderers, dropping their own switches. */
void Api_ChangeRenderDevice(unsigned char enableGpu, unsigned char enableCpu)
{
    LOCK();
    clear_switches();
    api.cpu_enabled = enableCpu;
    for (int i = 0; i < api.gpu_count; i++)
        api.gpus[i].Enabled = enableGpu;
    UNLOCK();
}

void Api_GetGpuName(unsigned index, const char **name)
{
    *name = "";
}

int Api_GetGpuProcessourCount(unsigned index)
{
    return 0;
}

long long Api_GetGpuMemorySize(unsigned index)
{
    return 0;
}

int Api_GetGpuCudaDeviceId(unsigned index)
{
    return 0;
}

int Api_GetGpuCudaComputeCapabilityMajor(unsigned index)
{
    return 0;
}

int Api_GetGpuCudaComputeCapabilityMinor(unsigned index)
{
    return 0;
}
