/* Replacement for the native camera library lotus-camera: it simulates the camera device.
 * Camera 0 has the one mode 640x480 RGBA, camera 1 has 320x240 YUV420. Each handle keeps its own
 * state, and a device thread per handle computes frames from the set size and format. */
#include <errno.h>
#include <pthread.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>
#include <time.h>

typedef void (*start_callback)(void);
typedef void (*frame_callback)(void *data, int width, int height, int format, int size);
typedef void (*log_callback)(const char *line);

enum { MAX_CAPTURES = 64 };
static const struct { int width, height, format; } cameras[] = { { 640, 480, 3 }, { 320, 240, 2 } };
/* Bytes per pixel, doubled, indexed by PixelFormat: UNKNOW, GRAY, YUV420, RGBA, RGB, ALPHA8, RG. */
static const int half_bytes_per_pixel[] = { 0, 2, 3, 8, 6, 2, 4 };

typedef struct {
    int used, camera, open, running, video, photo_pending, width, height, format, fps;
    unsigned frame_number;
    start_callback started;
    frame_callback frame;
    pthread_t thread;
} capture;

static capture captures[MAX_CAPTURES];
static pthread_mutex_t lock = PTHREAD_MUTEX_INITIALIZER;
static pthread_cond_t wake = PTHREAD_COND_INITIALIZER;
static int log_enabled, filter_count;
static log_callback log_sink;
static char **filters;

/* Takes the lock and returns the capture of a known handle, or NULL. */
static capture *enter(int id)
{
    pthread_mutex_lock(&lock);
    return id >= 0 && id < MAX_CAPTURES && captures[id].used ? &captures[id] : NULL;
}

static int leave(int result)
{
    pthread_mutex_unlock(&lock);
    return result;
}

static int logged(const char *function, int id, int result)
{
    char line[160];
    snprintf(line, sizeof line, "%s(%d) = %d", function, id, result);
    pthread_mutex_lock(&lock);
    log_callback sink = log_enabled ? log_sink : NULL;
    int pass = filter_count == 0;
    for (int i = 0; i < filter_count; i++)
        pass |= strstr(line, filters[i]) != NULL;
    pthread_mutex_unlock(&lock);
    if (sink && pass)
        sink(line);
    return result;
}

/* Called with the lock held; hands one computed frame to the callback with the lock released. */
static void deliver(capture *c)
{
    int width = c->width, height = c->height, format = c->format;
    int size = width * height * half_bytes_per_pixel[format] / 2;
    unsigned number = c->frame_number++;
    frame_callback callback = c->frame;
    pthread_mutex_unlock(&lock);
    unsigned char *data = malloc(size > 0 ? size : 1);
    for (int i = 0; i < size; i++)
        data[i] = (unsigned char)(i * 31 + number * 7);
    if (callback)
        callback(data, width, height, format, size);
    free(data);
    pthread_mutex_lock(&lock);
}

static void *device(void *argument)
{
    capture *c = argument;
    if (c->started)
        c->started();
    pthread_mutex_lock(&lock);
    while (c->running) {
        if (c->video || c->photo_pending) {
            c->photo_pending = 0;
            deliver(c);
        }
        if (c->video) {
            struct timespec until;
            clock_gettime(CLOCK_REALTIME, &until);
            long nanoseconds = until.tv_nsec + 1000000000L / c->fps;
            until.tv_sec += nanoseconds / 1000000000L;
            until.tv_nsec = nanoseconds % 1000000000L;
            while (c->running && pthread_cond_timedwait(&wake, &lock, &until) != ETIMEDOUT)
                ;
        } else {
            while (c->running && !c->photo_pending)
                pthread_cond_wait(&wake, &lock);
        }
    }
    pthread_mutex_unlock(&lock);
    return NULL;
}

/* Called with the lock held: stops the device thread and joins it. */
static void stop(capture *c)
{
    if (!c->running)
        return;
    c->running = 0;
    pthread_cond_broadcast(&wake);
    pthread_t thread = c->thread;
    pthread_mutex_unlock(&lock);
    pthread_join(thread, NULL);
    pthread_mutex_lock(&lock);
}

static int create(int camera)
{
    if (camera < 0 || camera > 1)
        return -1;
    pthread_mutex_lock(&lock);
    for (int id = 0; id < MAX_CAPTURES; id++) {
        capture *c = &captures[id];
        if (!c->used) {
            memset(c, 0, sizeof *c);
            c->used = 1;
            c->camera = camera;
            c->width = cameras[camera].width;
            c->height = cameras[camera].height;
            c->format = cameras[camera].format;
            c->fps = 30;
            return leave(id);
        }
    }
    return leave(-1);
}

static int destroy(int id)
{
    capture *c = enter(id);
    if (!c)
        return leave(-1);
    stop(c);
    c->used = 0;
    return leave(0);
}

static int set_open(int id, int open)
{
    capture *c = enter(id);
    if (!c)
        return leave(-1);
    if (!open)
        stop(c);
    c->open = open;
    return leave(0);
}

static int supported_size(int id, int *width, int *height)
{
    capture *c = enter(id);
    if (!c || !c->open)
        return leave(0);
    *width = cameras[c->camera].width;
    *height = cameras[c->camera].height;
    return leave(1);
}

static int set_size(int id, int width, int height)
{
    capture *c = enter(id);
    if (!c)
        return leave(-1);
    if (!c->open || width != cameras[c->camera].width || height != cameras[c->camera].height)
        return leave(1);
    c->width = width;
    c->height = height;
    return leave(0);
}

static int supported_format(int id, int *format)
{
    capture *c = enter(id);
    if (!c || !c->open)
        return leave(0);
    *format = cameras[c->camera].format;
    return leave(1);
}

static int set_format(int id, int format)
{
    capture *c = enter(id);
    if (!c)
        return leave(-1);
    if (!c->open || format != cameras[c->camera].format)
        return leave(1);
    c->format = format;
    return leave(0);
}

static int start(int id, int video, start_callback started, frame_callback frame)
{
    capture *c = enter(id);
    if (!c)
        return leave(-1);
    if (!c->open || c->running)
        return leave(1);
    c->video = video;
    c->started = started;
    c->frame = frame;
    c->running = 1;
    if (pthread_create(&c->thread, NULL, device, c) != 0)
        c->running = 0;
    return leave(!c->running);
}

static int halt(int id)
{
    capture *c = enter(id);
    if (!c)
        return leave(-1);
    stop(c);
    return leave(0);
}

void native_log_enable(int enable)
{
    pthread_mutex_lock(&lock);
    log_enabled = enable;
    pthread_mutex_unlock(&lock);
}

void native_log_registerLogCallback(log_callback callback)
{
    pthread_mutex_lock(&lock);
    log_sink = callback;
    pthread_mutex_unlock(&lock);
}

void native_log_AddFilter(const char *filter)
{
    pthread_mutex_lock(&lock);
    filters = realloc(filters, (filter_count + 1) * sizeof *filters);
    filters[filter_count++] = strdup(filter);
    pthread_mutex_unlock(&lock);
}

int photo_capture_create(int cameraId) { return logged(__func__, cameraId, create(cameraId)); }
int photo_capture_destroy(int id) { return logged(__func__, id, destroy(id)); }
int photo_capture_openCamera(int id) { return logged(__func__, id, set_open(id, 1)); }
int photo_capture_supportedPreviewSize(int id, int *width, int *height) { return logged(__func__, id, supported_size(id, width, height)); }
int photo_capture_setPreviewSize(int id, int width, int height) { return logged(__func__, id, set_size(id, width, height)); }
int photo_capture_supportedPixelFormat(int id, int *format) { return logged(__func__, id, supported_format(id, format)); }
int photo_capture_setPixelFormat(int id, int format) { return logged(__func__, id, set_format(id, format)); }
int photo_capture_enablePreviewAsync(int id, start_callback started) { return logged(__func__, id, start(id, 0, started, NULL)); }
int photo_capture_disablePreview(int id) { return logged(__func__, id, halt(id)); }
int photo_capture_closeCamera(int id) { return logged(__func__, id, set_open(id, 0)); }

int photo_capture_takePhotoAsync(int id, frame_callback frame)
{
    capture *c = enter(id);
    int result = !c ? -1 : !c->running || c->video;
    if (result == 0) {
        c->frame = frame;
        c->photo_pending = 1;
        pthread_cond_broadcast(&wake);
    }
    return logged(__func__, id, leave(result));
}

int video_capture_create(int cameraId) { return logged(__func__, cameraId, create(cameraId)); }
int video_capture_destroy(int id) { return logged(__func__, id, destroy(id)); }
int video_capture_openCamera(int id) { return logged(__func__, id, set_open(id, 1)); }
int video_capture_supportedPreviewSize(int id, int *width, int *height) { return logged(__func__, id, supported_size(id, width, height)); }
int video_capture_setPreviewSize(int id, int width, int height) { return logged(__func__, id, set_size(id, width, height)); }
int video_capture_supportedPixelFormat(int id, int *format) { return logged(__func__, id, supported_format(id, format)); }
int video_capture_setPixelFormat(int id, int format) { return logged(__func__, id, set_format(id, format)); }
int video_capture_startCaptureAsync(int id, frame_callback frame) { return logged(__func__, id, start(id, 1, NULL, frame)); }
int video_capture_stopCaptuer(int id) { return logged(__func__, id, halt(id)); }
int video_capture_closeCamera(int id) { return logged(__func__, id, set_open(id, 0)); }

int video_capture_setPreviewFps(int id, int fps)
{
    capture *c = enter(id);
    int result = !c ? -1 : !c->open || fps <= 0;
    if (result == 0)
        c->fps = fps;
    return logged(__func__, id, leave(result));
}
