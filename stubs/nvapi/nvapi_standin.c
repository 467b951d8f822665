/*
 * Stand-in for the NVIDIA driver's NVAPI (nvapi64.dll) on a machine without an NVIDIA GPU.
 * Only the entry points NvidiaProfileOptimizer asks nvapi_QueryInterface for are implemented:
 * Initialize and the DRS calls (session create/load/save/destroy, find application by name,
 * profile info, get/set/delete setting, restore a setting's predefined default).
 * The driver profiles live in a text file: $NVAPI_STANDIN_PROFILES, default
 * $HOME/.nvapi-standin/profiles.txt. It starts with the Base Profile and a predefined
 * "PLAYERUNKNOWN'S BATTLEGROUNDS" profile for tslgame.exe holding no values of its own, so its
 * settings come from the driver defaults below.
 *
 * File lines (tab separated; settings belong to the profile above them; the first profile is the
 * base profile):
 *   profile <name> <predefined 0|1>
 *   app     <exe name>
 *   setting <id hex> <value> <predefined valid 0|1> <predefined value> <current is predefined 0|1>
 */
#include <errno.h>
#include <stdint.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>
#include <strings.h>
#include <sys/stat.h>

typedef int32_t NvAPI_Status;
typedef uint32_t NvU32;
typedef uint16_t NvU16;

#define NVAPI_OK 0
#define NVAPI_ERROR (-1)
#define NVAPI_API_NOT_INITIALIZED (-4)
#define NVAPI_INVALID_ARGUMENT (-5)
#define NVAPI_INVALID_HANDLE (-8)
#define NVAPI_INCOMPATIBLE_STRUCT_VERSION (-9)
#define NVAPI_NOT_SUPPORTED (-104)
#define NVAPI_SETTING_NOT_FOUND (-160)
#define NVAPI_TOO_MANY_SETTINGS_IN_PROFILE (-162)
#define NVAPI_EXECUTABLE_NOT_FOUND (-166)

#define UNICODE_MAX 2048
#define MAKE_VERSION(size, ver) ((NvU32)(size) | ((NvU32)(ver) << 16))

/* NVDRS_SETTING_V1 (12320 bytes), NVDRS_APPLICATION_V1 (12296), NVDRS_PROFILE_V1 (4116). */
typedef struct {
    NvU32 valueLength;
    uint8_t valueData[4096];
} NVDRS_BINARY_SETTING;

typedef struct {
    NvU32 version;
    NvU16 settingName[UNICODE_MAX];
    NvU32 settingId;
    NvU32 settingType;
    NvU32 settingLocation;
    NvU32 isCurrentPredefined;
    NvU32 isPredefinedValid;
    union { NvU32 u32PredefinedValue; NVDRS_BINARY_SETTING binaryPredefinedValue; NvU16 wszPredefinedValue[UNICODE_MAX]; };
    union { NvU32 u32CurrentValue; NVDRS_BINARY_SETTING binaryCurrentValue; NvU16 wszCurrentValue[UNICODE_MAX]; };
} NVDRS_SETTING;

typedef struct {
    NvU32 version;
    NvU32 isPredefined;
    NvU16 appName[UNICODE_MAX];
    NvU16 userFriendlyName[UNICODE_MAX];
    NvU16 launcher[UNICODE_MAX];
} NVDRS_APPLICATION;

typedef struct {
    NvU32 version;
    NvU16 profileName[UNICODE_MAX];
    NvU32 gpuSupport;
    NvU32 isPredefined;
    NvU32 numOfApps;
    NvU32 numOfSettings;
} NVDRS_PROFILE;

_Static_assert(sizeof(NVDRS_SETTING) == 12320, "NVDRS_SETTING_V1 size");
_Static_assert(sizeof(NVDRS_APPLICATION) == 12296, "NVDRS_APPLICATION_V1 size");
_Static_assert(sizeof(NVDRS_PROFILE) == 4116, "NVDRS_PROFILE_V1 size");

#define NVDRS_SETTING_VER MAKE_VERSION(sizeof(NVDRS_SETTING), 1)
#define NVDRS_APPLICATION_VER1 MAKE_VERSION(sizeof(NVDRS_APPLICATION), 1)
#define NVDRS_PROFILE_VER1 MAKE_VERSION(sizeof(NVDRS_PROFILE), 1)

enum { NVDRS_DWORD_TYPE = 0 };
enum { LOCATION_CURRENT = 0, LOCATION_GLOBAL = 1, LOCATION_BASE = 2, LOCATION_DEFAULT = 3 };

/* Driver defaults of the settings this stand-in knows (NvApiDriverSettings.h). */
static const struct { NvU32 id; const char *name; NvU32 value; } driver_defaults[] = {
    { 0x1057EB71u, "Power management mode", 5u }, /* PREFERRED_PSTATE_OPTIMAL_POWER */
    { 0x00198FFFu, "Shader Cache", 1u },           /* PS_SHADERDISKCACHE_ON */
};

#define MAX_PROFILES 64
#define MAX_APPS 16
#define MAX_SETTINGS 64

typedef struct {
    NvU32 id, value, predefined_valid, predefined_value, current_predefined;
} setting_t;

typedef struct {
    char name[512];
    int predefined;
    char apps[MAX_APPS][260];
    int app_count;
    setting_t settings[MAX_SETTINGS];
    int setting_count;
} profile_t;

typedef struct {
    profile_t profiles[MAX_PROFILES];
    int profile_count;
} session_t;

static int initialized;

static const char *profiles_path(void)
{
    static char path[4096];
    const char *configured = getenv("NVAPI_STANDIN_PROFILES");
    if (configured && *configured)
        return configured;
    const char *home = getenv("HOME");
    snprintf(path, sizeof path, "%s/.nvapi-standin/profiles.txt", home ? home : ".");
    return path;
}

static void to_unicode(NvU16 *target, const char *text)
{
    /* UTF-8 to UTF-16 (BMP only, enough for profile and file names). */
    const unsigned char *s = (const unsigned char *)text;
    int n = 0;
    while (*s && n < UNICODE_MAX - 1) {
        NvU32 c = *s++;
        if (c >= 0xE0 && s[0] && s[1]) { c = ((c & 0x0F) << 12) | ((s[0] & 0x3F) << 6) | (s[1] & 0x3F); s += 2; }
        else if (c >= 0xC0 && s[0]) { c = ((c & 0x1F) << 6) | (s[0] & 0x3F); s += 1; }
        target[n++] = (NvU16)c;
    }
    target[n] = 0;
}

static void from_unicode(char *target, size_t size, const NvU16 *text)
{
    size_t n = 0;
    for (; *text && n + 4 < size; text++) {
        NvU32 c = *text;
        if (c < 0x80) target[n++] = (char)c;
        else if (c < 0x800) { target[n++] = (char)(0xC0 | (c >> 6)); target[n++] = (char)(0x80 | (c & 0x3F)); }
        else { target[n++] = (char)(0xE0 | (c >> 12)); target[n++] = (char)(0x80 | ((c >> 6) & 0x3F)); target[n++] = (char)(0x80 | (c & 0x3F)); }
    }
    target[n] = 0;
}

static void seed(session_t *s)
{
    memset(s, 0, sizeof *s);
    strcpy(s->profiles[0].name, "Base Profile");
    s->profiles[0].predefined = 1;
    strcpy(s->profiles[1].name, "PLAYERUNKNOWN'S BATTLEGROUNDS");
    s->profiles[1].predefined = 1;
    strcpy(s->profiles[1].apps[0], "tslgame.exe");
    s->profiles[1].app_count = 1;
    s->profile_count = 2;
}

static NvAPI_Status write_file(const session_t *s)
{
    const char *path = profiles_path();
    char dir[4096], temporary[4200];
    snprintf(dir, sizeof dir, "%s", path);
    char *slash = strrchr(dir, '/');
    if (slash && slash != dir) {
        *slash = 0;
        mkdir(dir, 0755);
    }
    snprintf(temporary, sizeof temporary, "%s.tmp", path);
    FILE *f = fopen(temporary, "w");
    if (!f)
        return NVAPI_ERROR;
    fprintf(f, "# NVAPI stand-in driver profiles: profile<TAB>name<TAB>predefined, app<TAB>exe,\n"
               "# setting<TAB>id<TAB>value<TAB>predefined valid<TAB>predefined value<TAB>current is predefined\n");
    for (int p = 0; p < s->profile_count; p++) {
        const profile_t *profile = &s->profiles[p];
        fprintf(f, "profile\t%s\t%d\n", profile->name, profile->predefined);
        for (int a = 0; a < profile->app_count; a++)
            fprintf(f, "app\t%s\n", profile->apps[a]);
        for (int i = 0; i < profile->setting_count; i++) {
            const setting_t *v = &profile->settings[i];
            fprintf(f, "setting\t0x%08X\t%u\t%u\t%u\t%u\n", v->id, v->value, v->predefined_valid,
                    v->predefined_value, v->current_predefined);
        }
    }
    if (fclose(f) != 0 || rename(temporary, path) != 0)
        return NVAPI_ERROR;
    return NVAPI_OK;
}

static NvAPI_Status read_file(session_t *s)
{
    FILE *f = fopen(profiles_path(), "r");
    if (!f) {
        if (errno != ENOENT)
            return NVAPI_ERROR;
        seed(s);
        return write_file(s);
    }
    memset(s, 0, sizeof *s);
    char line[2048];
    NvAPI_Status status = NVAPI_OK;
    while (fgets(line, sizeof line, f)) {
        line[strcspn(line, "\r\n")] = 0;
        if (!line[0] || line[0] == '#')
            continue;
        char *fields[7] = { 0 };
        int count = 0;
        for (char *cursor = line; cursor && count < 7; count++) {
            fields[count] = cursor;
            cursor = strchr(cursor, '\t');
            if (cursor)
                *cursor++ = 0;
        }
        profile_t *current = s->profile_count ? &s->profiles[s->profile_count - 1] : NULL;
        if (!strcmp(fields[0], "profile") && count >= 2 && s->profile_count < MAX_PROFILES) {
            profile_t *profile = &s->profiles[s->profile_count++];
            snprintf(profile->name, sizeof profile->name, "%s", fields[1]);
            profile->predefined = count >= 3 ? atoi(fields[2]) : 0;
        } else if (!strcmp(fields[0], "app") && count >= 2 && current && current->app_count < MAX_APPS) {
            snprintf(current->apps[current->app_count++], sizeof current->apps[0], "%s", fields[1]);
        } else if (!strcmp(fields[0], "setting") && count >= 6 && current && current->setting_count < MAX_SETTINGS) {
            setting_t *v = &current->settings[current->setting_count++];
            v->id = (NvU32)strtoul(fields[1], NULL, 0);
            v->value = (NvU32)strtoul(fields[2], NULL, 0);
            v->predefined_valid = (NvU32)strtoul(fields[3], NULL, 0);
            v->predefined_value = (NvU32)strtoul(fields[4], NULL, 0);
            v->current_predefined = (NvU32)strtoul(fields[5], NULL, 0);
        } else {
            status = NVAPI_ERROR;
            break;
        }
    }
    fclose(f);
    if (status == NVAPI_OK && s->profile_count == 0)
        status = NVAPI_ERROR;
    return status;
}

static profile_t *profile_of(session_t *s, void *handle)
{
    if (!s || !handle)
        return NULL;
    for (int p = 0; p < s->profile_count; p++)
        if (handle == &s->profiles[p])
            return &s->profiles[p];
    return NULL;
}

static setting_t *find_setting(profile_t *profile, NvU32 id)
{
    for (int i = 0; i < profile->setting_count; i++)
        if (profile->settings[i].id == id)
            return &profile->settings[i];
    return NULL;
}

static void remove_setting(profile_t *profile, setting_t *v)
{
    int index = (int)(v - profile->settings);
    memmove(v, v + 1, (size_t)(profile->setting_count - index - 1) * sizeof *v);
    profile->setting_count--;
}

static const char *setting_name(NvU32 id)
{
    for (size_t i = 0; i < sizeof driver_defaults / sizeof driver_defaults[0]; i++)
        if (driver_defaults[i].id == id)
            return driver_defaults[i].name;
    return NULL;
}

static NvAPI_Status Initialize(void)
{
    initialized = 1;
    return NVAPI_OK;
}

static NvAPI_Status DRS_CreateSession(void **session)
{
    if (!initialized)
        return NVAPI_API_NOT_INITIALIZED;
    if (!session)
        return NVAPI_INVALID_ARGUMENT;
    session_t *s = calloc(1, sizeof(session_t));
    if (!s)
        return NVAPI_ERROR;
    *session = s;
    return NVAPI_OK;
}

static NvAPI_Status DRS_DestroySession(void *session)
{
    if (!session)
        return NVAPI_INVALID_HANDLE;
    free(session);
    return NVAPI_OK;
}

static NvAPI_Status DRS_LoadSettings(void *session)
{
    if (!session)
        return NVAPI_INVALID_HANDLE;
    return read_file(session);
}

static NvAPI_Status DRS_SaveSettings(void *session)
{
    if (!session)
        return NVAPI_INVALID_HANDLE;
    return write_file(session);
}

static NvAPI_Status DRS_FindApplicationByName(void *session, NvU16 *appName, void **profile, NVDRS_APPLICATION *application)
{
    session_t *s = session;
    if (!s)
        return NVAPI_INVALID_HANDLE;
    if (!appName || !profile || !application)
        return NVAPI_INVALID_ARGUMENT;
    if (application->version != NVDRS_APPLICATION_VER1)
        return NVAPI_INCOMPATIBLE_STRUCT_VERSION;
    char name[1024];
    from_unicode(name, sizeof name, appName);
    for (int p = 0; p < s->profile_count; p++) {
        for (int a = 0; a < s->profiles[p].app_count; a++) {
            if (strcasecmp(s->profiles[p].apps[a], name))
                continue;
            NvU32 version = application->version;
            memset(application, 0, sizeof *application);
            application->version = version;
            application->isPredefined = (NvU32)s->profiles[p].predefined;
            to_unicode(application->appName, s->profiles[p].apps[a]);
            *profile = &s->profiles[p];
            return NVAPI_OK;
        }
    }
    return NVAPI_EXECUTABLE_NOT_FOUND;
}

static NvAPI_Status DRS_GetProfileInfo(void *session, void *handle, NVDRS_PROFILE *info)
{
    profile_t *profile = profile_of(session, handle);
    if (!profile)
        return NVAPI_INVALID_HANDLE;
    if (!info)
        return NVAPI_INVALID_ARGUMENT;
    if (info->version != NVDRS_PROFILE_VER1)
        return NVAPI_INCOMPATIBLE_STRUCT_VERSION;
    NvU32 version = info->version;
    memset(info, 0, sizeof *info);
    info->version = version;
    to_unicode(info->profileName, profile->name);
    info->gpuSupport = 0x7; /* geforce, quadro, nvs */
    info->isPredefined = (NvU32)profile->predefined;
    info->numOfApps = (NvU32)profile->app_count;
    info->numOfSettings = (NvU32)profile->setting_count;
    return NVAPI_OK;
}

static NvAPI_Status DRS_GetSetting(void *session, void *handle, NvU32 id, NVDRS_SETTING *setting)
{
    session_t *s = session;
    profile_t *profile = profile_of(s, handle);
    if (!profile)
        return NVAPI_INVALID_HANDLE;
    if (!setting)
        return NVAPI_INVALID_ARGUMENT;
    if (setting->version != NVDRS_SETTING_VER)
        return NVAPI_INCOMPATIBLE_STRUCT_VERSION;

    /* The profile's own value, else the base profile's, else the driver default. */
    NvU32 location = LOCATION_CURRENT;
    setting_t *own = find_setting(profile, id);
    if (!own && profile != &s->profiles[0]) {
        own = find_setting(&s->profiles[0], id);
        location = LOCATION_BASE;
    }
    NvU32 value = 0;
    if (own) {
        value = own->value;
    } else {
        size_t i = 0;
        for (; i < sizeof driver_defaults / sizeof driver_defaults[0]; i++)
            if (driver_defaults[i].id == id)
                break;
        if (i == sizeof driver_defaults / sizeof driver_defaults[0])
            return NVAPI_SETTING_NOT_FOUND;
        value = driver_defaults[i].value;
        location = LOCATION_DEFAULT;
    }

    memset(setting, 0, sizeof *setting);
    setting->version = NVDRS_SETTING_VER;
    const char *name = setting_name(id);
    to_unicode(setting->settingName, name ? name : "");
    setting->settingId = id;
    setting->settingType = NVDRS_DWORD_TYPE;
    setting->settingLocation = location;
    setting->isCurrentPredefined = own ? own->current_predefined : 0;
    setting->isPredefinedValid = own ? own->predefined_valid : 0;
    setting->u32PredefinedValue = own ? own->predefined_value : 0;
    setting->u32CurrentValue = value;
    return NVAPI_OK;
}

static NvAPI_Status DRS_SetSetting(void *session, void *handle, NVDRS_SETTING *setting)
{
    profile_t *profile = profile_of(session, handle);
    if (!profile)
        return NVAPI_INVALID_HANDLE;
    if (!setting)
        return NVAPI_INVALID_ARGUMENT;
    if (setting->version != NVDRS_SETTING_VER)
        return NVAPI_INCOMPATIBLE_STRUCT_VERSION;
    if (setting->settingType != NVDRS_DWORD_TYPE)
        return NVAPI_NOT_SUPPORTED;
    setting_t *own = find_setting(profile, setting->settingId);
    if (!own) {
        if (profile->setting_count == MAX_SETTINGS)
            return NVAPI_TOO_MANY_SETTINGS_IN_PROFILE;
        own = &profile->settings[profile->setting_count++];
        memset(own, 0, sizeof *own);
        own->id = setting->settingId;
    }
    own->value = setting->u32CurrentValue;
    own->current_predefined = 0;
    return NVAPI_OK;
}

static NvAPI_Status DRS_DeleteProfileSetting(void *session, void *handle, NvU32 id)
{
    profile_t *profile = profile_of(session, handle);
    if (!profile)
        return NVAPI_INVALID_HANDLE;
    setting_t *own = find_setting(profile, id);
    if (!own)
        return NVAPI_SETTING_NOT_FOUND;
    remove_setting(profile, own);
    return NVAPI_OK;
}

static NvAPI_Status DRS_RestoreProfileDefaultSetting(void *session, void *handle, NvU32 id)
{
    profile_t *profile = profile_of(session, handle);
    if (!profile)
        return NVAPI_INVALID_HANDLE;
    setting_t *own = find_setting(profile, id);
    if (!own)
        return NVAPI_SETTING_NOT_FOUND;
    /* A predefined setting gets its predefined value back; a user-added one is removed. */
    if (own->predefined_valid) {
        own->value = own->predefined_value;
        own->current_predefined = 1;
    } else {
        remove_setting(profile, own);
    }
    return NVAPI_OK;
}

__attribute__((visibility("default"))) void *nvapi_QueryInterface(NvU32 id)
{
    switch (id) {
    case 0x0150E828u: return (void *)Initialize;
    case 0x0694D52Eu: return (void *)DRS_CreateSession;
    case 0xDAD9CFF8u: return (void *)DRS_DestroySession;
    case 0x375DBD6Bu: return (void *)DRS_LoadSettings;
    case 0xFCBC7E14u: return (void *)DRS_SaveSettings;
    case 0xEEE566B2u: return (void *)DRS_FindApplicationByName;
    case 0x61CD6FD6u: return (void *)DRS_GetProfileInfo;
    case 0x73BF8338u: return (void *)DRS_GetSetting;
    case 0x577DD202u: return (void *)DRS_SetSetting;
    case 0xE4A26362u: return (void *)DRS_DeleteProfileSetting;
    case 0x53F0381Eu: return (void *)DRS_RestoreProfileDefaultSetting;
    default: return NULL;
    }
}
