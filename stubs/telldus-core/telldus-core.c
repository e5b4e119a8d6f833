/*
 * Stand-in for telldus-core, the TellStick's native driver library, which no package registry
 * serves. It exports only the td* functions that WelreRel's wrapper (019 TellStickWrapper_V30)
 * calls, with telldus-core's C signatures, constants and error codes. No radio is involved:
 *  - the device table (id, name, protocol, model, parameters) is kept in tellstick-devices.txt;
 *  - each command (turn on/off, dim with its level, learn, bell) is appended to
 *    tellstick-commands.log, and the registered device-event callbacks are then called with the
 *    method and data, as the driver does; adding, removing and renaming a device calls the
 *    device-change callbacks;
 *  - each line appended to tellstick-inject.txt is taken as a received raw event (a remote press
 *    such as "class:command;protocol:arctech;model:selflearning;house:123;unit:1;method:turnon;"
 *    or a sensor reading such as "class:sensor;protocol:mandolyn;model:temperaturehumidity;id:11;
 *    temp:21.5;humidity:40;") and handed to the raw callbacks, and sensor readings to the sensor
 *    callbacks; a thread looks for the file ten times a second.
 * The three files are in the folder named by the environment variable TELLDUS_STANDIN_DIR, or
 * else in the folder of this library.
 */
#define _GNU_SOURCE
#include <dlfcn.h>
#include <pthread.h>
#include <stdbool.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>
#include <time.h>
#include <unistd.h>

#define TELLSTICK_TURNON 1
#define TELLSTICK_TURNOFF 2
#define TELLSTICK_BELL 4
#define TELLSTICK_DIM 16
#define TELLSTICK_LEARN 32
#define TELLSTICK_TEMPERATURE 1
#define TELLSTICK_HUMIDITY 2
#define TELLSTICK_DEVICE_ADDED 1
#define TELLSTICK_DEVICE_CHANGED 2
#define TELLSTICK_DEVICE_REMOVED 3
#define TELLSTICK_CHANGE_NAME 1
#define TELLSTICK_CHANGE_PROTOCOL 2
#define TELLSTICK_CHANGE_MODEL 3
#define TELLSTICK_SUCCESS 0
#define TELLSTICK_ERROR_NOT_FOUND -1
#define TELLSTICK_ERROR_DEVICE_NOT_FOUND -3
#define TELLSTICK_ERROR_METHOD_NOT_SUPPORTED -4

typedef void (*TDDeviceEvent)(int deviceId, int method, const char *data, int callbackId, void *context);
typedef void (*TDDeviceChangeEvent)(int deviceId, int changeEvent, int changeType, int callbackId, void *context);
typedef void (*TDRawDeviceEvent)(const char *data, int controllerId, int callbackId, void *context);
typedef void (*TDSensorEvent)(const char *protocol, const char *model, int id, int dataType, const char *value, int timestamp, int callbackId, void *context);

enum { DEVICE_EVENT, CHANGE_EVENT, RAW_EVENT, SENSOR_EVENT };

typedef struct { int id, kind; void *function, *context; } Callback;
typedef struct { char key[32], value[96]; } Parameter;
typedef struct { int id, count; char name[128], protocol[64], model[64]; Parameter params[16]; } Device;

#define MAX_CALLBACKS 64
#define MAX_DEVICES 256

static pthread_mutex_t lock = PTHREAD_MUTEX_INITIALIZER;
static Callback callbacks[MAX_CALLBACKS];
static int callbackCount, lastCallbackId;
static Device devices[MAX_DEVICES];
static int deviceCount;
static pthread_t injectThread;
static volatile bool injectRunning;

/* The full path of one of the stand-in's files. */
static void file_path(char *path, size_t size, const char *name)
{
    const char *dir = getenv("TELLDUS_STANDIN_DIR");
    char own[4096] = ".";
    Dl_info info;
    if ((dir == NULL || *dir == '\0') && dladdr((void *)file_path, &info) && info.dli_fname != NULL) {
        snprintf(own, sizeof own, "%s", info.dli_fname);
        char *slash = strrchr(own, '/');
        if (slash != NULL) *slash = '\0'; else strcpy(own, ".");
    }
    snprintf(path, size, "%s/%s", (dir == NULL || *dir == '\0') ? own : dir, name);
}

/* Splits off the text up to the next separator (or the end) and moves past it. */
static char *next_field(char **cursor, char separator)
{
    char *start = *cursor, *end = strchr(start, separator);
    if (end != NULL) { *end = '\0'; *cursor = end + 1; } else *cursor = start + strlen(start);
    return start;
}

/* Reads the device table: one device a line, "id<TAB>name<TAB>protocol<TAB>model<TAB>key=value;...". */
static void load_devices(void)
{
    char path[4200], line[4096];
    file_path(path, sizeof path, "tellstick-devices.txt");
    deviceCount = 0;
    FILE *file = fopen(path, "r");
    if (file == NULL) return;
    while (deviceCount < MAX_DEVICES && fgets(line, sizeof line, file) != NULL) {
        line[strcspn(line, "\r\n")] = '\0';
        if (line[0] == '#' || line[0] == '\0') continue;
        Device *d = &devices[deviceCount++];
        memset(d, 0, sizeof *d);
        char *cursor = line, *params;
        d->id = atoi(next_field(&cursor, '\t'));
        snprintf(d->name, sizeof d->name, "%s", next_field(&cursor, '\t'));
        snprintf(d->protocol, sizeof d->protocol, "%s", next_field(&cursor, '\t'));
        snprintf(d->model, sizeof d->model, "%s", next_field(&cursor, '\t'));
        params = next_field(&cursor, '\t');
        while (*params != '\0' && d->count < 16) {
            char *value = next_field(&params, ';');
            char *key = next_field(&value, '=');
            snprintf(d->params[d->count].key, sizeof d->params[0].key, "%s", key);
            snprintf(d->params[d->count++].value, sizeof d->params[0].value, "%s", value);
        }
    }
    fclose(file);
}

static void save_devices(void)
{
    char path[4200];
    file_path(path, sizeof path, "tellstick-devices.txt");
    FILE *file = fopen(path, "w");
    if (file == NULL) return;
    fprintf(file, "# id\tname\tprotocol\tmodel\tparameters (key=value;...)\n");
    for (int i = 0; i < deviceCount; i++) {
        Device *d = &devices[i];
        fprintf(file, "%d\t%s\t%s\t%s\t", d->id, d->name, d->protocol, d->model);
        for (int p = 0; p < d->count; p++) fprintf(file, "%s=%s;", d->params[p].key, d->params[p].value);
        fprintf(file, "\n");
    }
    fclose(file);
}

static Device *find_device(int id)
{
    for (int i = 0; i < deviceCount; i++)
        if (devices[i].id == id) return &devices[i];
    return NULL;
}

/* The methods a device answers to follow its model, as with the driver's protocols. */
static int device_methods(const Device *d)
{
    if (strstr(d->model, "bell") != NULL) return TELLSTICK_BELL;
    int methods = TELLSTICK_TURNON | TELLSTICK_TURNOFF;
    if (strstr(d->model, "dimmer") != NULL) methods |= TELLSTICK_DIM;
    if (strstr(d->model, "selflearning") != NULL) methods |= TELLSTICK_LEARN;
    return methods;
}

/* Copies the callbacks of one kind, so they are called without the lock held. */
static int callbacks_of(int kind, Callback *out)
{
    int n = 0;
    pthread_mutex_lock(&lock);
    for (int i = 0; i < callbackCount; i++)
        if (callbacks[i].kind == kind) out[n++] = callbacks[i];
    pthread_mutex_unlock(&lock);
    return n;
}

static void fire_change(int id, int changeEvent, int changeType)
{
    Callback found[MAX_CALLBACKS];
    int n = callbacks_of(CHANGE_EVENT, found);
    for (int i = 0; i < n; i++)
        ((TDDeviceChangeEvent)found[i].function)(id, changeEvent, changeType, found[i].id, found[i].context);
}

static int register_callback(int kind, void *function, void *context)
{
    int id = TELLSTICK_ERROR_NOT_FOUND;
    pthread_mutex_lock(&lock);
    if (callbackCount < MAX_CALLBACKS) {
        id = ++lastCallbackId;
        callbacks[callbackCount++] = (Callback){ id, kind, function, context };
    }
    pthread_mutex_unlock(&lock);
    return id;
}

/* Logs a command to a device that supports it, then tells the device-event callbacks. */
static int send_command(int id, int method, int level)
{
    static const char *names[] = { "turnon", "turnoff", "bell", "toggle", "dim", "learn" };
    char path[4200], stamp[32], data[8] = "";
    int result = TELLSTICK_SUCCESS;
    pthread_mutex_lock(&lock);
    load_devices();
    Device *d = find_device(id);
    if (d == NULL) result = TELLSTICK_ERROR_DEVICE_NOT_FOUND;
    else if ((device_methods(d) & method) == 0) result = TELLSTICK_ERROR_METHOD_NOT_SUPPORTED;
    else {
        if (method == TELLSTICK_DIM) snprintf(data, sizeof data, "%d", level);
        time_t now = time(NULL);
        strftime(stamp, sizeof stamp, "%Y-%m-%d %H:%M:%S", localtime(&now));
        file_path(path, sizeof path, "tellstick-commands.log");
        FILE *log = fopen(path, "a");
        if (log != NULL) {
            fprintf(log, "%s %s%s%s device %d \"%s\" (%s %s", stamp, names[__builtin_ctz(method)], *data ? " " : "", data, id, d->name, d->protocol, d->model);
            for (int p = 0; p < d->count; p++) fprintf(log, " %s=%s", d->params[p].key, d->params[p].value);
            fprintf(log, ")\n");
            fclose(log);
        }
    }
    pthread_mutex_unlock(&lock);
    if (result == TELLSTICK_SUCCESS) {
        Callback found[MAX_CALLBACKS];
        int n = callbacks_of(DEVICE_EVENT, found);
        for (int i = 0; i < n; i++)
            ((TDDeviceEvent)found[i].function)(id, method, data, found[i].id, found[i].context);
    }
    return result;
}

/* Sets the name, protocol or model of a device and tells the device-change callbacks. */
static bool set_text(int id, int changeType, const char *value)
{
    pthread_mutex_lock(&lock);
    load_devices();
    Device *d = find_device(id);
    if (d != NULL) {
        if (changeType == TELLSTICK_CHANGE_NAME) snprintf(d->name, sizeof d->name, "%s", value);
        else if (changeType == TELLSTICK_CHANGE_PROTOCOL) snprintf(d->protocol, sizeof d->protocol, "%s", value);
        else snprintf(d->model, sizeof d->model, "%s", value);
        save_devices();
    }
    pthread_mutex_unlock(&lock);
    if (d != NULL) fire_change(id, TELLSTICK_DEVICE_CHANGED, changeType);
    return d != NULL;
}

/* Returns a copy of a device's name, protocol or model ("" for an unknown device). */
static char *get_text(int id, int changeType)
{
    char *copy;
    pthread_mutex_lock(&lock);
    load_devices();
    Device *d = find_device(id);
    copy = strdup(d == NULL ? "" : changeType == TELLSTICK_CHANGE_NAME ? d->name : changeType == TELLSTICK_CHANGE_PROTOCOL ? d->protocol : d->model);
    pthread_mutex_unlock(&lock);
    return copy;
}

/* Copies the value of "key:" in a raw event line, "" when it is missing. */
static void raw_value(const char *line, const char *key, char *out, size_t size)
{
    char pattern[40];
    const char *found;
    snprintf(pattern, sizeof pattern, "%s:", key);
    out[0] = '\0';
    for (found = strstr(line, pattern); found != NULL; found = strstr(found + 1, pattern))
        if (found == line || found[-1] == ';') {
            found += strlen(pattern);
            snprintf(out, size, "%.*s", (int)strcspn(found, ";"), found);
            return;
        }
}

/* Hands a received line to the raw callbacks, and its values to the sensor callbacks. */
static void dispatch_raw(const char *line)
{
    Callback found[MAX_CALLBACKS];
    int n = callbacks_of(RAW_EVENT, found);
    for (int i = 0; i < n; i++)
        ((TDRawDeviceEvent)found[i].function)(line, 1, found[i].id, found[i].context);
    if (strncmp(line, "class:sensor;", 13) != 0) return;
    char protocol[64], model[64], id[16], temp[16], humidity[16];
    raw_value(line, "protocol", protocol, sizeof protocol);
    raw_value(line, "model", model, sizeof model);
    raw_value(line, "id", id, sizeof id);
    raw_value(line, "temp", temp, sizeof temp);
    raw_value(line, "humidity", humidity, sizeof humidity);
    n = callbacks_of(SENSOR_EVENT, found);
    for (int i = 0; i < n; i++) {
        TDSensorEvent sensor = (TDSensorEvent)found[i].function;
        if (*temp) sensor(protocol, model, atoi(id), TELLSTICK_TEMPERATURE, temp, (int)time(NULL), found[i].id, found[i].context);
        if (*humidity) sensor(protocol, model, atoi(id), TELLSTICK_HUMIDITY, humidity, (int)time(NULL), found[i].id, found[i].context);
    }
}

/* Takes the inject file away as a whole and dispatches its lines as received events. */
static void *inject_loop(void *unused)
{
    char path[4200], taken[4300], line[1024];
    while (injectRunning) {
        file_path(path, sizeof path, "tellstick-inject.txt");
        snprintf(taken, sizeof taken, "%s.taken", path);
        if (rename(path, taken) == 0) {
            FILE *file = fopen(taken, "r");
            while (file != NULL && fgets(line, sizeof line, file) != NULL) {
                line[strcspn(line, "\r\n")] = '\0';
                if (line[0] != '\0') dispatch_raw(line);
            }
            if (file != NULL) fclose(file);
            remove(taken);
        }
        usleep(100000);
    }
    return unused;
}

void tdInit(void)
{
    pthread_mutex_lock(&lock);
    if (!injectRunning) {
        injectRunning = true;
        pthread_create(&injectThread, NULL, inject_loop, NULL);
    }
    pthread_mutex_unlock(&lock);
}

void tdClose(void)
{
    pthread_mutex_lock(&lock);
    bool running = injectRunning;
    injectRunning = false;
    pthread_mutex_unlock(&lock);
    if (running) pthread_join(injectThread, NULL);
}

void tdReleaseString(char *value) { free(value); }

char *tdGetErrorString(int errorNo)
{
    switch (errorNo) {
    case 0: return strdup("Success");
    case -1: return strdup("TellStick not found");
    case -2: return strdup("Permission denied");
    case -3: return strdup("Device not found");
    case -4: return strdup("The device does not support this method");
    case -5: return strdup("Error while communicating with the TellStick");
    case -6: return strdup("Could not connect to the Telldus Service");
    case -7: return strdup("Unknown response from the Telldus Service");
    case -8: return strdup("Syntax error");
    case -9: return strdup("Broken pipe");
    case -10: return strdup("Error while communicating with the Telldus Service");
    case -11: return strdup("Syntax error in the configuration file");
    default: return strdup("Unknown error");
    }
}

int tdTurnOn(int id) { return send_command(id, TELLSTICK_TURNON, 0); }
int tdTurnOff(int id) { return send_command(id, TELLSTICK_TURNOFF, 0); }
int tdBell(int id) { return send_command(id, TELLSTICK_BELL, 0); }
int tdLearn(int id) { return send_command(id, TELLSTICK_LEARN, 0); }
int tdDim(int id, unsigned char level) { return send_command(id, TELLSTICK_DIM, level); }

int tdMethods(int id, int methodsSupported)
{
    pthread_mutex_lock(&lock);
    load_devices();
    Device *d = find_device(id);
    int methods = d == NULL ? 0 : device_methods(d) & methodsSupported;
    pthread_mutex_unlock(&lock);
    return methods;
}

int tdGetNumberOfDevices(void)
{
    pthread_mutex_lock(&lock);
    load_devices();
    int count = deviceCount;
    pthread_mutex_unlock(&lock);
    return count;
}

int tdGetDeviceId(int index)
{
    pthread_mutex_lock(&lock);
    load_devices();
    int id = index >= 0 && index < deviceCount ? devices[index].id : TELLSTICK_ERROR_NOT_FOUND;
    pthread_mutex_unlock(&lock);
    return id;
}

char *tdGetName(int id) { return get_text(id, TELLSTICK_CHANGE_NAME); }
char *tdGetProtocol(int id) { return get_text(id, TELLSTICK_CHANGE_PROTOCOL); }
char *tdGetModel(int id) { return get_text(id, TELLSTICK_CHANGE_MODEL); }
bool tdSetName(int id, const char *name) { return set_text(id, TELLSTICK_CHANGE_NAME, name); }
bool tdSetProtocol(int id, const char *protocol) { return set_text(id, TELLSTICK_CHANGE_PROTOCOL, protocol); }
bool tdSetModel(int id, const char *model) { return set_text(id, TELLSTICK_CHANGE_MODEL, model); }

char *tdGetDeviceParameter(int id, const char *name, const char *defaultValue)
{
    const char *value = defaultValue;
    char *copy;
    pthread_mutex_lock(&lock);
    load_devices();
    Device *d = find_device(id);
    for (int p = 0; d != NULL && p < d->count; p++)
        if (strcmp(d->params[p].key, name) == 0) value = d->params[p].value;
    copy = strdup(value == NULL ? "" : value);
    pthread_mutex_unlock(&lock);
    return copy;
}

bool tdSetDeviceParameter(int id, const char *name, const char *value)
{
    pthread_mutex_lock(&lock);
    load_devices();
    Device *d = find_device(id);
    int p = 0;
    while (d != NULL && p < d->count && strcmp(d->params[p].key, name) != 0) p++;
    bool stored = d != NULL && p < 16;
    if (stored) {
        snprintf(d->params[p].key, sizeof d->params[p].key, "%s", name);
        snprintf(d->params[p].value, sizeof d->params[p].value, "%s", value);
        if (p == d->count) d->count++;
        save_devices();
    }
    pthread_mutex_unlock(&lock);
    return stored;
}

int tdAddDevice(void)
{
    int id = 0;
    pthread_mutex_lock(&lock);
    load_devices();
    for (int i = 0; i < deviceCount; i++)
        if (devices[i].id > id) id = devices[i].id;
    if (deviceCount < MAX_DEVICES) {
        memset(&devices[deviceCount], 0, sizeof devices[0]);
        devices[deviceCount++].id = ++id;
        save_devices();
    } else id = TELLSTICK_ERROR_NOT_FOUND;
    pthread_mutex_unlock(&lock);
    if (id > 0) fire_change(id, TELLSTICK_DEVICE_ADDED, 0);
    return id;
}

bool tdRemoveDevice(int id)
{
    pthread_mutex_lock(&lock);
    load_devices();
    Device *d = find_device(id);
    if (d != NULL) {
        memmove(d, d + 1, (devices + --deviceCount - d) * sizeof *d);
        save_devices();
    }
    pthread_mutex_unlock(&lock);
    if (d != NULL) fire_change(id, TELLSTICK_DEVICE_REMOVED, 0);
    return d != NULL;
}

int tdRegisterDeviceEvent(TDDeviceEvent function, void *context) { return register_callback(DEVICE_EVENT, (void *)function, context); }
int tdRegisterDeviceChangeEvent(TDDeviceChangeEvent function, void *context) { return register_callback(CHANGE_EVENT, (void *)function, context); }
int tdRegisterRawDeviceEvent(TDRawDeviceEvent function, void *context) { return register_callback(RAW_EVENT, (void *)function, context); }
int tdRegisterSensorEvent(TDSensorEvent function, void *context) { return register_callback(SENSOR_EVENT, (void *)function, context); }

int tdUnregisterCallback(int callbackId)
{
    int result = TELLSTICK_ERROR_NOT_FOUND;
    pthread_mutex_lock(&lock);
    for (int i = 0; i < callbackCount; i++)
        if (callbacks[i].id == callbackId) {
            callbacks[i] = callbacks[--callbackCount];
            result = TELLSTICK_SUCCESS;
            break;
        }
    pthread_mutex_unlock(&lock);
    return result;
}
