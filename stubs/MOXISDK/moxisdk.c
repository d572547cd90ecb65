/*
 * Stand-in for the MOXI suit's native SDK (MOXISDK: libMOXISDK.so), which is the maker's and can't be had.
 * It exports the MxC functions that 005's MOXICFunction declares and simulates one connected suit per
 * started mocap id: connection, device check, calibration, natural pose and capture, motion that changes
 * over time on the joints that have a device attached, recording to BVH / ASCII FBX / MXS (the stand-in's own
 * text layout, which MxCConnectFile plays back), versions, batteries and firmware updates (with progress; the
 * updated part then reports the version that the firmware file names).
 * C# bool is a 4-byte int here. Callbacks come from a helper thread, as the real SDK's do.
 * Settings (environment variables):
 *   MOXISDK_FAIL_SENSOR  a device id (1..17) that fails: its calibration is not OK, it reports as not
 *                        connected, and setting up the pose calls the error callback (type 3) and gives Bad
 *   MOXISDK_CONNECT      "notfound" or "bootloader": connecting fails with that code
 *   MOXISDK_CHANNELS     the channels the suit answers on, comma separated (default every channel); on
 *                        the others connecting finds no device
 *   MOXISDK_LINK         1 upper, 2 lower, 3 both garments (default 3)
 *   MOXISDK_MOTI         the MOTi module ids that are present, comma separated (default "12,13")
 *   MOXISDK_POSE_RESULT  0 Good, 1 Poor, 2 Bad (default 0)
 *   MOXISDK_MXS_FILE     the file that MxCConnectFile("") plays (default: the newest .mxs under appdata/MOXI)
 */
#define _GNU_SOURCE
#include <dirent.h>
#include <math.h>
#include <pthread.h>
#include <stdarg.h>
#include <stdint.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>
#include <sys/stat.h>
#include <time.h>
#include <unistd.h>

#define EXPORT __attribute__((visibility("default")))
#define MAX_IDS 16
#define MAX_JOINTS 256
#define PI 3.14159265358979f

typedef void (*ConnectionCb)(int channel, int code, intptr_t custom);
typedef void (*CalibrationCb)(int channel, uint8_t link, int nIMU, int32_t ok, intptr_t custom);
typedef void (*CheckDeviceCb)(int channel, uint8_t link, int nMOTI, intptr_t custom);
typedef void (*ErrorCb)(int channel, int type, int size, intptr_t data, intptr_t custom);
typedef void (*RecoverCb)(int channel, int32_t ok, int size, intptr_t data);
typedef void (*StartMocapCb)(int channel, int32_t ok, int result, intptr_t custom);
typedef void (*StopCb)(int channel, uint32_t ok);
typedef void (*DebugCb)(const char *msg);

typedef struct {
    char name[64];
    int parent, device;
    float defq[4], defp[3], radius; /* quaternion w,x,y,z and position x,y,z, local to the parent */
    float q[4], p[3];
} Joint;

typedef struct {
    uint32_t id;
    int used, channel, status, connected, link, file_mode, bootloader;
    ErrorCb error_cb;
    ConnectionCb connection_cb;
    int njoints;
    Joint joints[MAX_JOINTS];
    float hip_offset[3], hip_origin[3];
    int calibrated[18];
    char versions[3][16]; /* firmware of the upper and lower hubs and the transponder: the parts 1, 2 and 3 of an update */
    double t0;
    /* recording */
    int recording, rec_format;
    float rec_fps, rec_scale;
    char rec_path[1024];
    float *frames; /* per frame: hip x,y,z + joints * (w,x,y,z) */
    int nframes, cap_frames;
    /* file playback */
    char file_path[1024];
    Joint file_joints[MAX_JOINTS];
    int file_njoints, file_frames, file_frame, file_playing;
    float file_fps, *file_data;
} Mocap;

static Mocap ids[MAX_IDS + 1];
static pthread_mutex_t lock = PTHREAD_MUTEX_INITIALIZER;
static DebugCb debug_cb;
static char app_path[1024] = ".";
static int fw_status[2] = {-2, -2};
static int fw_generation; /* a newer update ends an older one */
static float fw_progress[2];
static char fw_version[16]; /* the version that the firmware file being written names */

static double now(void) {
    struct timespec ts;
    clock_gettime(CLOCK_MONOTONIC, &ts);
    return ts.tv_sec + ts.tv_nsec / 1e9;
}

static void logf_(const char *fmt, ...) __attribute__((format(printf, 1, 2)));
static void logf_(const char *fmt, ...) {
    if (!debug_cb) return;
    char buf[512];
    va_list ap;
    va_start(ap, fmt);
    vsnprintf(buf, sizeof buf, fmt, ap);
    va_end(ap);
    debug_cb(buf);
}

static uint32_t next_id = 1;
/* ids are never reused, so that a late answer for a finished id reaches no one */
static Mocap *get(uint32_t id)
{
    for (int i = 1; i <= MAX_IDS; i++) if (ids[i].used && ids[i].id == id) return &ids[i];
    return NULL;
}
static int env_int(const char *name, int def) { const char *v = getenv(name); return v && *v ? atoi(v) : def; }
static int fail_sensor(void) { return env_int("MOXISDK_FAIL_SENSOR", 0); }

static int in_list(const char *list, int n) {
    char buf[128];
    snprintf(buf, sizeof buf, ",%s,", list);
    char key[16];
    snprintf(key, sizeof key, ",%d,", n);
    return strstr(buf, key) != NULL;
}

static int moti_present(int device) {
    const char *v = getenv("MOXISDK_MOTI");
    return in_list(v ? v : "12,13", device);
}

static int moti_count(void) {
    static const int motis[] = {11, 12, 13, 16, 17};
    int n = 0;
    for (int i = 0; i < 5; i++) n += moti_present(motis[i]);
    return n;
}

/* a device (eDeviceID numbering) that the suit has: garment sensors by the link, MOTi modules by the setting */
static int device_present(Mocap *m, int d) {
    if (!m->connected || m->file_mode) return 0;
    if (d >= 1 && d <= 5) return (m->link & 1) != 0;
    if (d >= 6 && d <= 10) return (m->link & 2) != 0;
    if (d == 11 || d == 12 || d == 13 || d == 16 || d == 17) return moti_present(d);
    return 0;
}

/* ---------- asynchronous callbacks ---------- */
typedef struct {
    int kind, ms, channel, a, b, c;
    void *cb;
    uint32_t id;
} Job;

enum { J_CONNECT, J_CHECK, J_CALIBRATE, J_POSE, J_STOP, J_RECOVER, J_FIRMWARE };

static void *run_job(void *arg);

static void post(int kind, int ms, uint32_t id, int channel, void *cb, int a, int b, int c) {
    Job *j = malloc(sizeof *j);
    *j = (Job){kind, ms, channel, a, b, c, cb, id};
    pthread_t t;
    pthread_create(&t, NULL, run_job, j);
    pthread_detach(t);
}

static void set_status(uint32_t id, int status) {
    pthread_mutex_lock(&lock);
    Mocap *m = get(id);
    if (m && m->connected) m->status = status;
    pthread_mutex_unlock(&lock);
}

static void *run_job(void *arg) {
    Job *j = arg;
    usleep(j->ms * 1000);
    switch (j->kind) {
    case J_CONNECT:
        pthread_mutex_lock(&lock);
        Mocap *m = get(j->id);
        if (m && j->a == 1) { m->connected = 1; m->status = 2; }
        if (m && j->a != 1) { m->connected = 0; m->status = 0; }
        if (m) m->bootloader = j->a == -2;
        const char *path = m ? m->file_path : "";
        pthread_mutex_unlock(&lock);
        ((ConnectionCb)j->cb)(j->channel, j->a, j->channel < 0 ? (intptr_t)path : 0);
        break;
    case J_CHECK:
        set_status(j->id, 4);
        ((CheckDeviceCb)j->cb)(j->channel, (uint8_t)j->a, j->b, 0);
        break;
    case J_CALIBRATE: {
        static const int order[] = {1, 2, 3, 4, 5, 6, 7, 8, 9, 10, 11, 12, 13, 16, 17};
        int last = 0;
        pthread_mutex_lock(&lock);
        Mocap *c = get(j->id);
        for (int i = 0; c && i < 15; i++) if (device_present(c, order[i])) last = order[i];
        pthread_mutex_unlock(&lock);
        for (int i = 0; i < 15; i++) {
            pthread_mutex_lock(&lock);
            c = get(j->id);
            int running = c && c->status == 10, present = c && device_present(c, order[i]);
            int ok = present && order[i] != fail_sensor();
            if (c && ok) c->calibrated[order[i]] = 1;
            if (c && running && order[i] == last) c->status = 11; /* the last sensor's answer ends the calibration */
            int link = c ? c->link : 0;
            pthread_mutex_unlock(&lock);
            if (!running) return free(j), NULL;
            if (!present) continue;
            ((CalibrationCb)j->cb)(j->channel, (uint8_t)link, order[i], ok, 0);
            usleep(120 * 1000);
        }
        break;
    }
    case J_POSE: {
        int failing = fail_sensor();
        pthread_mutex_lock(&lock);
        Mocap *c = get(j->id);
        ErrorCb ecb = c ? c->error_cb : NULL;
        int present = c && failing && device_present(c, failing);
        pthread_mutex_unlock(&lock);
        if (!c) break;
        if (present && failing <= 10) {
            /* type 3, size 2: garment (0 upper, 1 lower) and the bit of the sensor */
            static const uint8_t bits[] = {0, 0x20, 0x02, 0x01, 0x08, 0x04};
            uint8_t data[2] = {(uint8_t)(failing > 5), bits[failing > 5 ? failing - 5 : failing]};
            if (ecb) ecb(j->channel, 3, 2, (intptr_t)data, 0);
        }
        int result = present ? 2 : env_int("MOXISDK_POSE_RESULT", 0);
        pthread_mutex_lock(&lock);
        if ((c = get(j->id)) && c->status == 20) { c->status = 21; c->t0 = now(); }
        pthread_mutex_unlock(&lock);
        ((StartMocapCb)j->cb)(j->channel, 1, result, 0);
        break;
    }
    case J_STOP:
        pthread_mutex_lock(&lock);
        Mocap *st = get(j->id);
        if (st && st->status == j->b) st->status = j->a; /* unless a newer command moved on */
        pthread_mutex_unlock(&lock);
        ((StopCb)j->cb)(j->channel, 1);
        break;
    case J_RECOVER: {
        /* the 8-byte sensor map: a set bit is a working sensor */
        uint8_t data[8] = {0, 0x11, 0x11, 0x10, 0, 0x11, 0x11, 0x10};
        int f = fail_sensor();
        static const int byte_of[] = {0, 3, 2, 2, 1, 1, 7, 6, 6, 5, 5};
        static const int bit_of[] = {0, 0x10, 0x10, 0x01, 0x10, 0x01, 0x10, 0x10, 0x01, 0x10, 0x01};
        if (f >= 1 && f <= 10) data[byte_of[f]] &= (uint8_t)~bit_of[f];
        ((RecoverCb)j->cb)(j->channel, !(f >= 1 && f <= 10), 8, (intptr_t)data);
        break;
    }
    case J_FIRMWARE: {
        /* part 0 both garments, 1 upper (or the transponder, 3) in slot 0, 2 lower in slot 1 */
        int part = j->a, first = part == 2 ? 1 : 0, last = part == 0 ? 1 : first, gen = j->c;
        usleep(300 * 1000);
        for (int s = first; s <= last && gen == fw_generation; s++) fw_status[s] = 1;
        usleep(300 * 1000);
        for (int step = 0; step <= 20 && gen == fw_generation; step++) {
            for (int s = first; s <= last; s++) { fw_status[s] = 2; fw_progress[s] = step / 20.0f; }
            usleep(100 * 1000);
        }
        pthread_mutex_lock(&lock);   /* the updated part of the suit reports the file's version */
        for (int i = 1; i <= MAX_IDS && gen == fw_generation; i++)
            for (int v = 0; v < 3; v++)
                if (ids[i].used && (part == 0 ? v < 2 : part == v + 1)) strcpy(ids[i].versions[v], fw_version);
        pthread_mutex_unlock(&lock);
        for (int s = first; s <= last && gen == fw_generation; s++) { fw_status[s] = 3; fw_progress[s] = 1; }
        break;
    }
    }
    free(j);
    return NULL;
}

/* ---------- set-up ---------- */
EXPORT uint32_t MxCSetupNetworkConfig(int port) { logf_("MOXISDK stand-in: transponder TCP port %d", port); return 1; }
EXPORT void MxCBindDebugLogCallback(DebugCb cb) { debug_cb = cb; }
EXPORT void MxCSetAppDataPath(const char *path) { snprintf(app_path, sizeof app_path, "%s", path ? path : "."); }

EXPORT uint32_t MxCStartMocap(int channel, int sensorType) {
    pthread_mutex_lock(&lock);
    uint32_t id = 0;
    for (uint32_t i = 1; i <= MAX_IDS && !id; i++)
        if (!ids[i].used) {
            id = next_id++;
            memset(&ids[i], 0, sizeof ids[i]);
            ids[i].id = id;
            ids[i].used = 1;
            ids[i].channel = channel;
            ids[i].link = env_int("MOXISDK_LINK", 3);
            for (int v = 0; v < 3; v++) strcpy(ids[i].versions[v], "B010");
        }
    pthread_mutex_unlock(&lock);
    return id;
}

EXPORT void MxCFinishMocap(uint32_t id) {
    pthread_mutex_lock(&lock);
    Mocap *m = get(id);
    if (m) { free(m->frames); free(m->file_data); memset(m, 0, sizeof *m); }
    pthread_mutex_unlock(&lock);
}

EXPORT void MxCAssignChannelID(uint32_t id, int channel) { Mocap *m = get(id); if (m) m->channel = channel; }
EXPORT void MxCBindMocapErrorCallback(uint32_t id, ErrorCb cb) { Mocap *m = get(id); if (m) m->error_cb = cb; }
EXPORT int MxCGetDeviceStatus(uint32_t id) { Mocap *m = get(id); return m ? m->status : -1; }

/* ---------- skeleton ---------- */
EXPORT void MxCBeginSkeleton(uint32_t id, int n) { Mocap *m = get(id); if (m) m->njoints = 0; }

EXPORT int MxCAddUnityBoneJoint(uint32_t id, const char *name, const char *parent, const float *q, const float *p) {
    Mocap *m = get(id);
    if (!m || m->njoints >= MAX_JOINTS) return -1;
    Joint *j = &m->joints[m->njoints];
    memset(j, 0, sizeof *j);
    snprintf(j->name, sizeof j->name, "%s", name);
    j->parent = -1;
    for (int i = 0; i < m->njoints && parent; i++)
        if (strcmp(m->joints[i].name, parent) == 0) j->parent = i;
    memcpy(j->defq, q, sizeof j->defq);
    memcpy(j->defp, p, sizeof j->defp);
    memcpy(j->q, q, sizeof j->q);
    memcpy(j->p, p, sizeof j->p);
    return m->njoints++;
}
EXPORT void MxCAttachControllerToJoint(uint32_t id, int device, int joint) {
    Mocap *m = get(id);
    if (m && joint >= 0 && joint < m->njoints) m->joints[joint].device = device;
}
EXPORT void MxCAddJointRadius(uint32_t id, int joint, float r) {
    Mocap *m = get(id);
    if (m && joint >= 0 && joint < m->njoints) m->joints[joint].radius = r;
}
EXPORT void MxCEndSkeleton(uint32_t id) { Mocap *m = get(id); if (m) logf_("MOXISDK stand-in: skeleton of %d joints on channel %d", m->njoints, m->channel); }
EXPORT void MxCSetUnityBaseInitialMotionData(uint32_t id, const float *q, const float *p) { } /* nothing reads the base back */

/* ---------- connection ---------- */
static int newest_mxs(char *out, size_t size) {
    char dir[1100];
    snprintf(dir, sizeof dir, "%s/MOXI", app_path);
    DIR *d = opendir(dir);
    if (!d) return 0;
    struct dirent *e;
    time_t best = 0;
    while ((e = readdir(d))) {
        size_t n = strlen(e->d_name);
        if (n < 4 || strcmp(e->d_name + n - 4, ".mxs")) continue;
        char path[1400];
        snprintf(path, sizeof path, "%s/%s", dir, e->d_name);
        struct stat st;
        if (stat(path, &st) == 0 && st.st_mtime >= best) { best = st.st_mtime; snprintf(out, size, "%s", path); }
    }
    closedir(d);
    return best != 0;
}

static int load_mxs(Mocap *m, const char *path) {
    FILE *f = fopen(path, "r");
    if (!f) return 0;
    int n = 0, frames = 0, ok = 1;
    float fps = 60;
    ok = fscanf(f, "MXS 1\nfps %f\njoints %d\n", &fps, &n) == 2 && n > 0 && n <= MAX_JOINTS;
    for (int i = 0; ok && i < n; i++) {
        Joint *j = &m->file_joints[i];
        memset(j, 0, sizeof *j);
        ok = fscanf(f, "%63s %d %d %f %f %f %f %f %f %f\n", j->name, &j->parent, &j->device, &j->defq[0], &j->defq[1],
                    &j->defq[2], &j->defq[3], &j->defp[0], &j->defp[1], &j->defp[2]) == 10;
    }
    ok = ok && fscanf(f, "frames %d\n", &frames) == 1 && frames > 0;
    int stride = 3 + 4 * n;
    float *data = ok ? malloc(sizeof(float) * stride * frames) : NULL;
    for (int i = 0; ok && i < stride * frames; i++) ok = fscanf(f, "%f", &data[i]) == 1;
    fclose(f);
    if (!ok) { free(data); return 0; }
    free(m->file_data);
    m->file_data = data;
    m->file_njoints = n;
    m->file_frames = frames;
    m->file_fps = fps;
    m->file_frame = 0;
    m->file_playing = 0;
    return 1;
}

EXPORT int32_t MxCConnect(uint32_t id, ConnectionCb cb) {
    Mocap *m = get(id);
    if (!m || !cb) return 0;
    const char *mode = getenv("MOXISDK_CONNECT");
    int code = 1;
    if (mode && !strcmp(mode, "notfound")) code = -1;
    if (mode && !strcmp(mode, "bootloader")) code = -2;
    const char *channels = getenv("MOXISDK_CHANNELS");
    if (channels && *channels && !in_list(channels, m->channel)) code = -1;
    m->file_mode = 0;
    m->status = 1;
    m->connection_cb = cb;
    logf_("MOXISDK stand-in: connecting channel %d", m->channel);
    post(J_CONNECT, 200, id, m->channel, (void *)cb, code, 0, 0);
    return 1;
}

EXPORT int32_t MxCConnectFile(uint32_t id, const char *file, ConnectionCb cb) {
    Mocap *m = get(id);
    if (!m || !cb) return 0;
    char path[1024] = "";
    if (file && *file) snprintf(path, sizeof path, "%s", file);
    else if (getenv("MOXISDK_MXS_FILE")) snprintf(path, sizeof path, "%s", getenv("MOXISDK_MXS_FILE"));
    else newest_mxs(path, sizeof path);
    snprintf(m->file_path, sizeof m->file_path, "%s", path);
    m->file_mode = 1;
    m->status = 1;
    m->connection_cb = cb;
    int ok = *path && load_mxs(m, path);
    logf_("MOXISDK stand-in: file %s %s", path, ok ? "opened" : "not found");
    post(J_CONNECT, 100, id, m->channel, (void *)cb, ok ? 1 : -1, 0, 0);
    return 1;
}

EXPORT void MxCDisconnect(uint32_t id) {
    Mocap *m = get(id);
    if (!m) return;
    int linked = m->connected || m->status;
    m->connected = 0;
    m->status = 0;
    m->file_playing = 0;
    /* the connection callback given to connect also reports the end of a link or of a try */
    if (linked && m->connection_cb) post(J_CONNECT, 100, id, m->channel, (void *)m->connection_cb, 0, 0, 0);
}

EXPORT int32_t MxCIsDeviceConnected(uint32_t id, int device) {
    Mocap *m = get(id);
    return m && device_present(m, device) && device != fail_sensor();
}

EXPORT int32_t MxCCheckDevice(uint32_t id, CheckDeviceCb cb) {
    Mocap *m = get(id);
    if (!m || !cb || !m->connected) return 0;
    int link = m->file_mode ? 0x10 : m->link;
    if (!m->file_mode) m->status = 3;
    post(J_CHECK, 150, id, m->channel, (void *)cb, link, m->file_mode ? 0 : moti_count(), 0);
    return 1;
}

/* ---------- calibration and capture ---------- */
EXPORT int32_t MxCDoCalibration(uint32_t id, CalibrationCb cb) {
    Mocap *m = get(id);
    if (!m || !cb || !m->connected || m->file_mode) return 0;
    memset(m->calibrated, 0, sizeof m->calibrated);
    m->status = 10;
    post(J_CALIBRATE, 100, id, m->channel, (void *)cb, 0, 0, 0);
    return 1;
}
EXPORT int32_t MxCIsDeviceCalibration(uint32_t id, int device) {
    Mocap *m = get(id);
    return m && device >= 0 && device < 18 && m->calibrated[device];
}
EXPORT int32_t MxCStopCalibration(uint32_t id, StopCb cb) {
    Mocap *m = get(id);
    if (!m || !cb) return 0;
    m->status = 101;
    post(J_STOP, 100, id, m->channel, (void *)cb, 101, 101, 0);
    return 1;
}
EXPORT int32_t MxCSetCaptureDataFormat(uint32_t id, int format, int32_t gait, int latency, int mode) { return get(id) != NULL; }
EXPORT int32_t MxCSetupNaturalPose(uint32_t id, StartMocapCb cb) {
    Mocap *m = get(id);
    if (!m || !cb || !m->connected || m->file_mode) return 0;
    m->status = 20;
    memset(m->hip_origin, 0, sizeof m->hip_origin);
    post(J_POSE, 800, id, m->channel, (void *)cb, 0, 0, 0);
    return 1;
}
EXPORT int32_t MxCStopCapture(uint32_t id, StopCb cb) {
    Mocap *m = get(id);
    if (!m || !cb) return 0;
    m->status = 30;
    post(J_STOP, 200, id, m->channel, (void *)cb, m->connected ? 4 : 0, 30, 0);
    return 1;
}
EXPORT int32_t MxCRecoverDevice(uint32_t id, RecoverCb cb) {
    Mocap *m = get(id);
    if (!m || !cb) return 0;
    post(J_RECOVER, 300, id, m->channel, (void *)cb, 0, 0, 0);
    return 1;
}

/* ---------- motion ---------- */
static void qmul(const float *a, const float *b, float *r) {
    float w = a[0] * b[0] - a[1] * b[1] - a[2] * b[2] - a[3] * b[3];
    float x = a[0] * b[1] + a[1] * b[0] + a[2] * b[3] - a[3] * b[2];
    float y = a[0] * b[2] + a[2] * b[0] + a[3] * b[1] - a[1] * b[3];
    float z = a[0] * b[3] + a[3] * b[0] + a[1] * b[2] - a[2] * b[1];
    r[0] = w; r[1] = x; r[2] = y; r[3] = z;
}

static void push_frame(Mocap *m) {
    int stride = 3 + 4 * m->njoints;
    if (m->nframes == m->cap_frames) {
        m->cap_frames = m->cap_frames ? m->cap_frames * 2 : 256;
        m->frames = realloc(m->frames, sizeof(float) * stride * m->cap_frames);
    }
    float *f = m->frames + (size_t)stride * m->nframes++;
    memcpy(f, m->hip_offset, sizeof m->hip_offset);
    for (int i = 0; i < m->njoints; i++) memcpy(f + 3 + 4 * i, m->joints[i].q, sizeof(float) * 4);
}

EXPORT int32_t MxCAcquireDeviceData(uint32_t id, int32_t extrapolate) {
    pthread_mutex_lock(&lock);
    Mocap *m = get(id);
    int ok = 0;
    if (m && m->file_mode) {
        ok = m->connected && m->file_frames > 0;
        if (ok && m->file_playing) m->file_frame = (m->file_frame + 1) % m->file_frames;
    } else if (m) ok = m->status == 21;
    pthread_mutex_unlock(&lock);
    return ok;
}

static int hip_joint(Mocap *m) {
    for (int i = 0; i < m->njoints; i++) if (m->joints[i].device == 6) return i;
    return -1;
}

EXPORT int32_t MxCGenerateMotionFromMocapData(uint32_t id, int32_t basePos, int32_t baseDir, int32_t toeIK,
                                              int32_t multiContact, int32_t devicePos, int32_t g) {
    pthread_mutex_lock(&lock);
    Mocap *m = get(id);
    if (!m) { pthread_mutex_unlock(&lock); return 0; }
    int hip = hip_joint(m);
    if (m->file_mode) {
        const float *f = m->file_data + (size_t)(3 + 4 * m->file_njoints) * m->file_frame;
        memcpy(m->hip_offset, f, sizeof m->hip_offset);
        for (int i = 0; i < m->njoints; i++) {
            Joint *j = &m->joints[i];
            memcpy(j->q, j->defq, sizeof j->q);
            memcpy(j->p, j->defp, sizeof j->p);
            /* the recorded joint of the same name, else the one that carried the same device */
            int match = -1;
            for (int k = 0; k < m->file_njoints && match < 0; k++)
                if (!strcmp(m->file_joints[k].name, j->name)) match = k;
            for (int k = 0; k < m->file_njoints && match < 0 && j->device; k++)
                if (m->file_joints[k].device == j->device) match = k;
            if (match >= 0) memcpy(j->q, f + 3 + 4 * match, sizeof j->q);
        }
    } else {
        float t = (float)(now() - m->t0);
        /* the wearer sways the hips while moving */
        float sway[3] = {0.08f * sinf(0.9f * t), 0.02f * sinf(1.8f * t), 0.05f * sinf(0.6f * t)};
        for (int k = 0; k < 3; k++) m->hip_offset[k] = basePos ? sway[k] - m->hip_origin[k] : 0;
        for (int i = 0; i < m->njoints; i++) {
            Joint *j = &m->joints[i];
            memcpy(j->q, j->defq, sizeof j->q);
            memcpy(j->p, j->defp, sizeof j->p);
            if (!j->device || !device_present(m, j->device) || j->device == fail_sensor()) continue;
            float a = 0.35f * sinf(2 * PI * 0.5f * t + 0.7f * j->device) * 0.5f;
            float axis = j->device % 3;
            float d[4] = {cosf(a), axis == 0 ? sinf(a) : 0, axis == 1 ? sinf(a) : 0, axis == 2 ? sinf(a) : 0};
            qmul(j->defq, d, j->q);
        }
    }
    if (hip >= 0)
        for (int k = 0; k < 3; k++) m->joints[hip].p[k] = m->joints[hip].defp[k] + m->hip_offset[k];
    if (m->recording) push_frame(m);
    pthread_mutex_unlock(&lock);
    return 1;
}

EXPORT void MxCGetUnityBoneJointMotionData(uint32_t id, int joint, float *data) {
    pthread_mutex_lock(&lock);
    Mocap *m = get(id);
    if (m && joint >= 0 && joint < m->njoints) {
        memcpy(data, m->joints[joint].q, sizeof(float) * 4);
        memcpy(data + 4, m->joints[joint].p, sizeof(float) * 3);
    }
    pthread_mutex_unlock(&lock);
}

EXPORT void MxCResetCharacterPosition(uint32_t id, int32_t base, int32_t root) {
    pthread_mutex_lock(&lock);
    Mocap *m = get(id);
    if (m) for (int k = 0; k < 3; k++) m->hip_origin[k] += m->hip_offset[k];
    pthread_mutex_unlock(&lock);
}

/* ---------- recorded file playback ---------- */
EXPORT int32_t MxCPlayFile(uint32_t id, int32_t play) {
    Mocap *m = get(id);
    if (!m || !m->file_mode || !m->connected) return 0;
    m->file_playing = play;
    return 1;
}
EXPORT int32_t MxCIsFilePlaying(uint32_t id) { Mocap *m = get(id); return m && m->file_mode && m->file_playing; }
EXPORT void MxCGotoFileFrame(uint32_t id, int frame) {
    Mocap *m = get(id);
    if (m && m->file_mode && frame >= 0 && frame < m->file_frames) m->file_frame = frame;
}
EXPORT int MxCGetFileFrame(uint32_t id) { Mocap *m = get(id); return m && m->file_mode ? m->file_frame : 0; }
EXPORT int MxCGetFileTotalFrame(uint32_t id) { Mocap *m = get(id); return m && m->file_mode ? m->file_frames : 0; }

/* ---------- recording ---------- */
EXPORT int32_t MxCStartRecordMotionData(uint32_t id, const char *file, float fps, int format, float scale) {
    pthread_mutex_lock(&lock);
    Mocap *m = get(id);
    int ok = m && m->njoints > 0 && file && *file;
    if (ok) {
        snprintf(m->rec_path, sizeof m->rec_path, "%s", file);
        m->rec_fps = fps > 0 ? fps : 60;
        m->rec_format = format;
        m->rec_scale = scale > 0 ? scale : 1;
        m->nframes = 0;
        m->recording = 1;
    }
    pthread_mutex_unlock(&lock);
    return ok;
}

/* Unity's Euler angles (degrees) of a w,x,y,z quaternion: rotation = Y * X * Z */
static void euler(const float *q, float *e) {
    float w = q[0], x = q[1], y = q[2], z = q[3];
    float sx = 2 * (w * x - y * z);
    sx = sx > 1 ? 1 : sx < -1 ? -1 : sx;
    e[0] = asinf(sx) * 180 / PI;
    e[1] = atan2f(2 * (x * z + w * y), 1 - 2 * (x * x + y * y)) * 180 / PI;
    e[2] = atan2f(2 * (x * y + w * z), 1 - 2 * (x * x + z * z)) * 180 / PI;
}

static void bvh_joint(FILE *f, Mocap *m, int i, int depth) {
    char pad[64];
    memset(pad, '\t', depth);
    pad[depth] = 0;
    Joint *j = &m->joints[i];
    fprintf(f, "%s%s %s\n%s{\n", pad, depth ? "JOINT" : "ROOT", j->name, pad);
    fprintf(f, "%s\tOFFSET %f %f %f\n", pad, j->defp[0] * m->rec_scale, j->defp[1] * m->rec_scale, j->defp[2] * m->rec_scale);
    if (depth == 0) fprintf(f, "%s\tCHANNELS 6 Xposition Yposition Zposition Yrotation Xrotation Zrotation\n", pad);
    else fprintf(f, "%s\tCHANNELS 3 Yrotation Xrotation Zrotation\n", pad);
    int children = 0;
    for (int c = i + 1; c < m->njoints; c++)
        if (m->joints[c].parent == i) { bvh_joint(f, m, c, depth + 1); children++; }
    if (!children) fprintf(f, "%s\tEnd Site\n%s\t{\n%s\t\tOFFSET 0 0 0\n%s\t}\n", pad, pad, pad, pad);
    fprintf(f, "%s}\n", pad);
}

static void write_bvh(FILE *f, Mocap *m) {
    int stride = 3 + 4 * m->njoints, hip = hip_joint(m);
    fprintf(f, "HIERARCHY\n");
    for (int i = 0; i < m->njoints; i++) if (m->joints[i].parent < 0) bvh_joint(f, m, i, 0);
    fprintf(f, "MOTION\nFrames: %d\nFrame Time: %f\n", m->nframes, 1.0f / m->rec_fps);
    for (int n = 0; n < m->nframes; n++) {
        const float *fr = m->frames + (size_t)stride * n;
        for (int i = 0; i < m->njoints; i++) {
            float e[3];
            euler(fr + 3 + 4 * i, e);
            if (m->joints[i].parent < 0) {
                const float *p = m->joints[i].defp;
                float off[3] = {0, 0, 0};
                if (hip >= 0) memcpy(off, fr, sizeof off);
                fprintf(f, "%f %f %f ", (p[0] + off[0]) * m->rec_scale, (p[1] + off[1]) * m->rec_scale, (p[2] + off[2]) * m->rec_scale);
            }
            fprintf(f, "%f %f %f%s", e[1], e[0], e[2], i + 1 < m->njoints ? " " : "\n");
        }
    }
}

#define FBX_KTIME 46186158000LL /* FBX time units a second */

/* a joint's animation curve node and its X, Y, Z curves: its rotation (R, Euler degrees) or, for a root, its
   position with the hips' sway (T) */
static void fbx_curve_node(FILE *f, Mocap *m, int i, int t) {
    int stride = 3 + 4 * m->njoints, node = (t ? 4000 : 3000) + i;
    fprintf(f, "\tAnimationCurveNode: %d, \"AnimCurveNode::%c\", \"\" {\n\t\tProperties70:  {\n", node, t ? 'T' : 'R');
    fprintf(f, "\t\t\tP: \"d|X\", \"Number\", \"\", \"A\",0\n\t\t\tP: \"d|Y\", \"Number\", \"\", \"A\",0\n\t\t\tP: \"d|Z\", \"Number\", \"\", \"A\",0\n\t\t}\n\t}\n");
    for (int axis = 0; axis < 3; axis++) {
        fprintf(f, "\tAnimationCurve: %d, \"AnimCurve::\", \"\" {\n\t\tDefault: 0\n\t\tKeyVer: 4009\n", node * 10 + axis);
        fprintf(f, "\t\tKeyTime: *%d {\n\t\t\ta: ", m->nframes);
        for (int n = 0; n < m->nframes; n++) fprintf(f, "%s%lld", n ? "," : "", (long long)(n / m->rec_fps * FBX_KTIME));
        fprintf(f, "\n\t\t}\n\t\tKeyValueFloat: *%d {\n\t\t\ta: ", m->nframes);
        for (int n = 0; n < m->nframes; n++) {
            const float *fr = m->frames + (size_t)stride * n;
            float e[3];
            euler(fr + 3 + 4 * i, e);
            fprintf(f, "%s%f", n ? "," : "", t ? (m->joints[i].defp[axis] + fr[axis]) * m->rec_scale : e[axis]);
        }
        fprintf(f, "\n\t\t}\n\t}\n");
    }
}

static void write_fbx(FILE *f, Mocap *m) {
    fprintf(f, "; FBX 7.4.0 project file\n; MOXISDK stand-in export\n\n");
    fprintf(f, "FBXHeaderExtension:  {\n\tFBXHeaderVersion: 1003\n\tFBXVersion: 7400\n\tCreator: \"MOXISDK stand-in\"\n}\n");
    fprintf(f, "GlobalSettings:  {\n\tVersion: 1000\n\tProperties70:  {\n\t\tP: \"UpAxis\", \"int\", \"Integer\", \"\",1\n");
    fprintf(f, "\t\tP: \"CustomFrameRate\", \"double\", \"Number\", \"\",%f\n\t}\n}\n", m->rec_fps);
    fprintf(f, "Objects:  {\n");
    for (int i = 0; i < m->njoints; i++) {
        Joint *j = &m->joints[i];
        float e[3];
        euler(j->defq, e);
        fprintf(f, "\tModel: %d, \"Model::%s\", \"LimbNode\" {\n\t\tVersion: 232\n\t\tProperties70:  {\n", 1000 + i, j->name);
        fprintf(f, "\t\t\tP: \"Lcl Translation\", \"Lcl Translation\", \"\", \"A\",%f,%f,%f\n", j->defp[0] * m->rec_scale, j->defp[1] * m->rec_scale, j->defp[2] * m->rec_scale);
        fprintf(f, "\t\t\tP: \"Lcl Rotation\", \"Lcl Rotation\", \"\", \"A\",%f,%f,%f\n\t\t}\n\t}\n", e[0], e[1], e[2]);
    }
    fprintf(f, "\tAnimationStack: 1, \"AnimStack::Take 001\", \"\" {\n\t\tProperties70:  {\n");
    fprintf(f, "\t\t\tP: \"LocalStop\", \"KTime\", \"Time\", \"\",%lld\n\t\t}\n\t}\n", (long long)(m->nframes / m->rec_fps * FBX_KTIME));
    fprintf(f, "\tAnimationLayer: 2, \"AnimLayer::BaseLayer\", \"\" {\n\t}\n");
    for (int i = 0; i < m->njoints; i++) {
        fbx_curve_node(f, m, i, 0);
        if (m->joints[i].parent < 0) fbx_curve_node(f, m, i, 1);
    }
    fprintf(f, "}\nConnections:  {\n");
    for (int i = 0; i < m->njoints; i++) {
        int parent = m->joints[i].parent;
        fprintf(f, "\tC: \"OO\",%d,%d\n", 1000 + i, parent < 0 ? 0 : 1000 + parent);
        for (int t = 0; t <= (parent < 0); t++) {
            int node = (t ? 4000 : 3000) + i;
            fprintf(f, "\tC: \"OO\",%d,2\n\tC: \"OP\",%d,%d, \"Lcl %s\"\n", node, node, 1000 + i, t ? "Translation" : "Rotation");
            for (int axis = 0; axis < 3; axis++)
                fprintf(f, "\tC: \"OP\",%d,%d, \"d|%c\"\n", node * 10 + axis, node, "XYZ"[axis]);
        }
    }
    fprintf(f, "\tC: \"OO\",2,1\n}\n");
}

static void write_mxs(FILE *f, Mocap *m) {
    int stride = 3 + 4 * m->njoints;
    fprintf(f, "MXS 1\nfps %f\njoints %d\n", m->rec_fps, m->njoints);
    for (int i = 0; i < m->njoints; i++) {
        Joint *j = &m->joints[i];
        fprintf(f, "%s %d %d %f %f %f %f %f %f %f\n", j->name, j->parent, j->device, j->defq[0], j->defq[1], j->defq[2],
                j->defq[3], j->defp[0], j->defp[1], j->defp[2]);
    }
    fprintf(f, "frames %d\n", m->nframes);
    for (int n = 0; n < m->nframes; n++) {
        for (int k = 0; k < stride; k++) fprintf(f, "%f%c", m->frames[(size_t)stride * n + k], k + 1 < stride ? ' ' : '\n');
    }
}

EXPORT int32_t MxCFinishRecordMotionData(uint32_t id) {
    pthread_mutex_lock(&lock);
    Mocap *m = get(id);
    int ok = m && m->recording;
    if (ok) {
        m->recording = 0;
        FILE *f = fopen(m->rec_path, "w");
        ok = f != NULL;
        if (f) {
            if (m->rec_format == 1) write_bvh(f, m);
            else if (m->rec_format == 2) write_fbx(f, m);
            else write_mxs(f, m);
            fclose(f);
        }
        logf_("MOXISDK stand-in: %d frames written to %s", m->nframes, m->rec_path);
    }
    pthread_mutex_unlock(&lock);
    return ok;
}

/* ---------- device information ---------- */
EXPORT int32_t MxCGetHubVersion(uint32_t id, char *out) {
    Mocap *m = get(id);
    if (m && m->bootloader) { strcpy(out, "BL_B05"); return 1; }   /* the hub's boot loader answers its own version */
    if (!m || !m->connected || m->file_mode) { out[0] = 0; return 0; }
    out[0] = 0;
    if (m->link & 1) sprintf(out + strlen(out), "1,IR23071,%s;", m->versions[0]);
    if (m->link & 2) sprintf(out + strlen(out), "2,IR23071,%s;", m->versions[1]);
    return 1;
}
EXPORT int32_t MxCGetTransponderVersion(uint32_t id, char *out) {
    Mocap *m = get(id);
    int ok = m && m->connected && !m->file_mode;   /* the transponder carries the link, by USB or Wi-Fi */
    if (ok) sprintf(out, "IR23072,%s,B005,0", m->versions[2]); else out[0] = 0;
    return ok;
}
EXPORT int32_t MxCGetMOTiVersion(uint32_t id, char *out) {
    static const int motis[] = {11, 12, 13, 16, 17};
    Mocap *m = get(id);
    out[0] = 0;
    if (!m || !m->connected || m->file_mode) return 0;
    for (int i = 0; i < 5; i++)
        if (moti_present(motis[i])) sprintf(out + strlen(out), "%d,MT2,B054,IR23072;", motis[i]);
    return 1;
}
EXPORT uint8_t MxCGetTransponderBattery(uint32_t id) { Mocap *m = get(id); return m && m->connected && m->channel > 0 ? 87 : 0; }
EXPORT uint8_t MxCGetMOTiBattery(uint32_t id, int device) { Mocap *m = get(id); return m && device_present(m, device) ? 76 : 0; }
EXPORT int32_t MxCSwitchTransponderSettingMode(uint32_t id) {
    Mocap *m = get(id);
    logf_("MOXISDK stand-in: transponder in Bluetooth setting mode");
    return m != NULL;
}

/* ---------- firmware ---------- */
EXPORT int32_t MxCUpdateDeviceFirmware(const char *path, const char *name, int32_t block, int part, int type) {
    /* the firmware file (as the update server stand-in serves it) reads "MOXI firmware MODEL-TYPE VERSION ..." */
    FILE *f = path ? fopen(path, "r") : NULL;
    char version[16] = "";
    if (f) { if (fscanf(f, "MOXI firmware %*s %15s", version) != 1) version[0] = 0; fclose(f); }
    if (!version[0]) {
        fw_generation++;
        fw_status[0] = fw_status[1] = -1; /* eFirmwareUpdateStatus.ERROR_FIRMWARE */
        return 0;
    }
    logf_("MOXISDK stand-in: updating part %d to %s with %s", part, version, name ? name : path);
    strcpy(fw_version, version);
    for (int s = 0; s < 2; s++) { fw_status[s] = 0; fw_progress[s] = 0; } /* finding the device */
    post(J_FIRMWARE, 0, 0, 0, NULL, part, type, ++fw_generation);
    return 1;
}
EXPORT void MxCQueryFirmwareUpdateStatus(int *status, float *progress) {
    for (int s = 0; s < 2; s++) { status[s] = fw_status[s]; progress[s] = fw_progress[s]; }
}
