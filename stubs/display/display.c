/*
 * Stand-in for the native display.dll (WebRTC client, video renderer, Spout receiver), which
 * can't be had here. Built with gcc into libdisplay.dll.so, which .NET loads for
 * DllImport("display.dll"). No video is decoded or shown: a P2P client talks to the signaling
 * stand-in over TCP in lines of text, and the Spout receiver reads a binary PPM (P6) file.
 *   reader: "<type> <id> <data>" goes to the status callback; stream events (2 to 6) from ids that
 *           are not allowed are dropped; the server closing gives (1, "", reason).
 *   SendData writes "<id> 0 <msg>", PublishStream "<r> 2 <id>" and UnpublishStream "<r> 3 <id>"
 *           to each allowed remote id r.
 * BOOL results and bool arguments are 4-byte ints; strings are UTF-8.
 */
#define _GNU_SOURCE
#include <netdb.h>
#include <pthread.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>
#include <sys/socket.h>
#include <unistd.h>

#define EXPORT __attribute__((visibility("default")))
#define MAX_IDS 64

typedef void (*success_cb)(const char *id);
typedef void (*error_cb)(const char *id, const char *error_msg);
typedef void (*status_cb)(int type, const char *id, const char *data);

#pragma pack(push, 1)
typedef struct {
    const char *role;
    const char *monitor;
    const char *monitor_from_window;
    int use_ffmpeg_decode;
    int report_conn_stats;
} configure_parameter;

typedef struct {
    const char *url;
    const char *account;
    const char *password;
} ice_server;

typedef struct {
    int x, y;
    unsigned int width, height;
    int fullscreen;
} video_mode;
#pragma pack(pop)

typedef struct {
    pthread_mutex_t lock;
    int sock;
    int closing;
    pthread_t reader;
    int has_reader;
    status_cb callback;
    char *allowed[MAX_IDS];
    int allowed_count;
    char *published[MAX_IDS];
    int published_count;
    char *role, *vcodecs, *acodecs, *window_name, *presenter, *compositor, *log_dir;
    int ice_server_count, video, audio, spout, fullscreen, log_severity, log_max_size;
    void *hwnd;
} p2p_client;

static void set_string(char **field, const char *value)
{
    free(*field);
    *field = value ? strdup(value) : NULL;
}

static int find_id(char **ids, int count, const char *id)
{
    for (int i = 0; i < count; i++)
        if (strcmp(ids[i], id) == 0) return i;
    return -1;
}

static int add_id(char **ids, int *count, const char *id)
{
    if (find_id(ids, *count, id) >= 0) return 1;
    if (*count == MAX_IDS) return 0;
    ids[(*count)++] = strdup(id);
    return 1;
}

static int remove_id(char **ids, int *count, const char *id)
{
    int i = find_id(ids, *count, id);
    if (i < 0) return 0;
    free(ids[i]);
    ids[i] = ids[--*count];
    return 1;
}

/* Writes one line; the caller holds the lock. */
static int write_line(p2p_client *c, const char *to, int type, const char *data)
{
    if (c->sock < 0) return 0;
    char *line = NULL;
    int n = asprintf(&line, "%s %d %s\n", to, type, data ? data : "");
    int ok = n > 0 && send(c->sock, line, n, MSG_NOSIGNAL) == n;
    free(line);
    return ok;
}

static void dispatch(p2p_client *c, char *line)
{
    char *id = strchr(line, ' ');
    if (!id) return;
    *id++ = '\0';
    char *data = strchr(id, ' ');
    if (data) *data++ = '\0'; else data = "";
    int type = atoi(line);

    pthread_mutex_lock(&c->lock);
    int allowed = find_id(c->allowed, c->allowed_count, id) >= 0;
    status_cb callback = c->callback;
    pthread_mutex_unlock(&c->lock);

    if (type >= 2 && type <= 6 && !allowed) return;
    if (callback) callback(type, id, data);
}

static void *read_lines(void *arg)
{
    p2p_client *c = arg;
    char buffer[8192];
    size_t used = 0;
    ssize_t n;
    while ((n = recv(c->sock, buffer + used, sizeof(buffer) - 1 - used, 0)) > 0) {
        used += n;
        buffer[used] = '\0';
        char *start = buffer, *end;
        while ((end = strchr(start, '\n'))) {
            *end = '\0';
            if (end > start && end[-1] == '\r') end[-1] = '\0';
            dispatch(c, start);
            start = end + 1;
        }
        used -= start - buffer;
        memmove(buffer, start, used);
        if (used == sizeof(buffer) - 1) used = 0;
    }

    pthread_mutex_lock(&c->lock);
    int closing = c->closing;
    close(c->sock);
    c->sock = -1;
    status_cb callback = c->callback;
    pthread_mutex_unlock(&c->lock);
    if (!closing && callback) callback(1, "", "The signaling server closed the connection.");
    return NULL;
}

EXPORT void *P2PClient_Alloc(void)
{
    p2p_client *c = calloc(1, sizeof(p2p_client));
    if (!c) return NULL;
    pthread_mutex_init(&c->lock, NULL);
    c->sock = -1;
    c->video = c->audio = 1;
    return c;
}

EXPORT int P2PClient_DisconnectToSingalingServer(p2p_client *c)
{
    pthread_mutex_lock(&c->lock);
    int was_connected = c->sock >= 0;
    c->closing = 1;
    if (c->sock >= 0) shutdown(c->sock, SHUT_RDWR);
    int has_reader = c->has_reader;
    c->has_reader = 0;
    pthread_mutex_unlock(&c->lock);
    if (has_reader) pthread_join(c->reader, NULL);
    return was_connected;
}

EXPORT void P2PClient_Free(p2p_client *c)
{
    if (!c) return;
    P2PClient_DisconnectToSingalingServer(c);
    for (int i = 0; i < c->allowed_count; i++) free(c->allowed[i]);
    for (int i = 0; i < c->published_count; i++) free(c->published[i]);
    free(c->role); free(c->vcodecs); free(c->acodecs); free(c->window_name);
    free(c->presenter); free(c->compositor); free(c->log_dir);
    pthread_mutex_destroy(&c->lock);
    free(c);
}

EXPORT int P2PClient_Configure(p2p_client *c, configure_parameter *parameter)
{
    set_string(&c->role, parameter->role);
    return 1;
}

EXPORT int P2PClient_Initialize(p2p_client *c, const char *vcodecs, const char *acodecs, int ice_server_count, ice_server *ice_servers)
{
    (void)ice_servers;
    set_string(&c->vcodecs, vcodecs);
    set_string(&c->acodecs, acodecs);
    c->ice_server_count = ice_server_count;
    return 1;
}

/* url: tcp://host:port */
EXPORT int P2PClient_ConnectToSingalingServer(p2p_client *c, const char *url, const char *token)
{
    P2PClient_DisconnectToSingalingServer(c);

    char host[256];
    char port[16];
    if (!url || sscanf(url, "tcp://%255[^:]:%15s", host, port) != 2) return 0;
    struct addrinfo hints = { .ai_family = AF_UNSPEC, .ai_socktype = SOCK_STREAM }, *addresses;
    if (getaddrinfo(host, port, &hints, &addresses) != 0) return 0;
    int sock = -1;
    for (struct addrinfo *a = addresses; a && sock < 0; a = a->ai_next) {
        sock = socket(a->ai_family, a->ai_socktype, a->ai_protocol);
        if (sock >= 0 && connect(sock, a->ai_addr, a->ai_addrlen) != 0) {
            close(sock);
            sock = -1;
        }
    }
    freeaddrinfo(addresses);
    if (sock < 0) return 0;

    char *line = NULL;
    int n = asprintf(&line, "%s\n", token ? token : "");
    int ok = n > 0 && send(sock, line, n, MSG_NOSIGNAL) == n;
    free(line);

    pthread_mutex_lock(&c->lock);
    c->sock = sock;
    c->closing = 0;
    if (ok) ok = c->has_reader = pthread_create(&c->reader, NULL, read_lines, c) == 0;
    if (!ok) {
        close(sock);
        c->sock = -1;
    }
    pthread_mutex_unlock(&c->lock);
    return ok;
}

EXPORT void P2PClient_SetDisplayStatusCallback(p2p_client *c, status_cb callback)
{
    pthread_mutex_lock(&c->lock);
    c->callback = callback;
    pthread_mutex_unlock(&c->lock);
}

EXPORT int P2PClient_SendData(p2p_client *c, const char *id, const char *message)
{
    pthread_mutex_lock(&c->lock);
    int ok = write_line(c, id, 0, message);
    pthread_mutex_unlock(&c->lock);
    return ok;
}

EXPORT void P2PClient_SendDataAsync(p2p_client *c, const char *id, const char *data, success_cb on_success, error_cb on_error)
{
    if (P2PClient_SendData(c, id, data)) on_success(id);
    else on_error(id, "Not connected to the signaling server.");
}

/* Tells every allowed remote id of a stream event; the caller holds the lock. */
static int tell_allowed(p2p_client *c, int type, const char *stream_id)
{
    if (c->sock < 0) return 0;
    for (int i = 0; i < c->allowed_count; i++)
        if (!write_line(c, c->allowed[i], type, stream_id)) return 0;
    return 1;
}

EXPORT int P2PClient_PublishStream(p2p_client *c, const char *id)
{
    pthread_mutex_lock(&c->lock);
    int ok = tell_allowed(c, 2, id) && add_id(c->published, &c->published_count, id);
    pthread_mutex_unlock(&c->lock);
    return ok;
}

EXPORT void P2PClient_PublishStreamAsync(p2p_client *c, const char *id, success_cb on_success, error_cb on_error)
{
    if (P2PClient_PublishStream(c, id)) on_success(id);
    else on_error(id, "Not connected to the signaling server.");
}

EXPORT int P2PClient_UnpublishStream(p2p_client *c, const char *id)
{
    pthread_mutex_lock(&c->lock);
    int ok = tell_allowed(c, 3, id);
    remove_id(c->published, &c->published_count, id);
    pthread_mutex_unlock(&c->lock);
    return ok;
}

EXPORT int P2PClient_UnpublishAllStream(p2p_client *c)
{
    pthread_mutex_lock(&c->lock);
    int ok = c->sock >= 0;
    while (c->published_count > 0) {
        ok = tell_allowed(c, 3, c->published[0]) && ok;
        remove_id(c->published, &c->published_count, c->published[0]);
    }
    pthread_mutex_unlock(&c->lock);
    return ok;
}

EXPORT int P2PClient_AddAllowedRemoteId(p2p_client *c, const char *id)
{
    pthread_mutex_lock(&c->lock);
    int ok = add_id(c->allowed, &c->allowed_count, id);
    pthread_mutex_unlock(&c->lock);
    return ok;
}

EXPORT int P2PClient_RemoveAllowedRemoteId(p2p_client *c, const char *id)
{
    pthread_mutex_lock(&c->lock);
    int ok = remove_id(c->allowed, &c->allowed_count, id);
    pthread_mutex_unlock(&c->lock);
    return ok;
}

EXPORT int P2PClient_EnableVideo(p2p_client *c, int enable) { c->video = enable; return 1; }
EXPORT int P2PClient_EnableAudio(p2p_client *c, int enable) { c->audio = enable; return 1; }
EXPORT int P2PClient_EnableSpout(p2p_client *c, int enable) { c->spout = enable; return 1; }

EXPORT void P2PClient_SetupVideoRenderer(p2p_client *c, const char *window_name, void *hwnd, const char *presenter_type)
{
    set_string(&c->window_name, window_name);
    set_string(&c->presenter, presenter_type);
    c->hwnd = hwnd;
}

EXPORT void P2PClient_SetupVideoCompositor(p2p_client *c, const char *compositor_type)
{
    set_string(&c->compositor, compositor_type);
}

EXPORT void P2PClient_CloseVideoRenderer(p2p_client *c)
{
    set_string(&c->window_name, NULL);
    c->hwnd = NULL;
}

EXPORT void P2PClient_NotifyRemoteUnpublishStream(p2p_client *c) { (void)c; }

EXPORT void P2PClient_SetWebrtcLoggingConfig(p2p_client *c, int severity, const char *dir, int max_log_size)
{
    c->log_severity = severity;
    set_string(&c->log_dir, dir);
    c->log_max_size = max_log_size;
}

EXPORT int P2PClient_CheckH264HardwareDecoderSupport(p2p_client *c) { (void)c; return 0; }
EXPORT void P2PClient_SetDefaultFullscreenMode(p2p_client *c, int fullscreen) { c->fullscreen = fullscreen; }
EXPORT int P2PClient_ToggleFullscreen(p2p_client *c) { c->fullscreen = !c->fullscreen; return 1; }

EXPORT int P2PClient_GetVideoRendererMode(p2p_client *c, video_mode *mode)
{
    memset(mode, 0, sizeof(*mode));
    mode->fullscreen = c->fullscreen;
    return c->hwnd != NULL;
}

/* The functions without P2PClient_ use one process-wide client. */
static p2p_client *process_client;
static pthread_once_t process_client_once = PTHREAD_ONCE_INIT;

static void alloc_process_client(void) { process_client = P2PClient_Alloc(); }

static p2p_client *the_client(void)
{
    pthread_once(&process_client_once, alloc_process_client);
    return process_client;
}

EXPORT int Configure(configure_parameter *parameter) { return P2PClient_Configure(the_client(), parameter); }
EXPORT int Initialize(const char *vcodecs, const char *acodecs, int ice_server_count, ice_server *ice_servers) { return P2PClient_Initialize(the_client(), vcodecs, acodecs, ice_server_count, ice_servers); }
EXPORT void DeInitialize(void) { P2PClient_DisconnectToSingalingServer(the_client()); }
EXPORT int ConnectToSingalingServer(const char *url, const char *token) { return P2PClient_ConnectToSingalingServer(the_client(), url, token); }
EXPORT int DisconnectToSingalingServer(void) { return P2PClient_DisconnectToSingalingServer(the_client()); }
EXPORT int PublishStream(const char *id) { return P2PClient_PublishStream(the_client(), id); }
EXPORT void PublishStreamAsync(const char *id, success_cb on_success, error_cb on_error) { P2PClient_PublishStreamAsync(the_client(), id, on_success, on_error); }
EXPORT int UnpublishStream(const char *id) { return P2PClient_UnpublishStream(the_client(), id); }
EXPORT int UnpublishAllStream(void) { return P2PClient_UnpublishAllStream(the_client()); }
EXPORT int AddAllowedRemoteId(const char *id) { return P2PClient_AddAllowedRemoteId(the_client(), id); }
EXPORT int RemoveAllowedRemoteId(const char *id) { return P2PClient_RemoveAllowedRemoteId(the_client(), id); }
EXPORT int SendData(const char *id, const char *message) { return P2PClient_SendData(the_client(), id, message); }
EXPORT void SendDataAsync(const char *id, const char *data, success_cb on_success, error_cb on_error) { P2PClient_SendDataAsync(the_client(), id, data, on_success, on_error); }
EXPORT int EnableVideo(int enable) { return P2PClient_EnableVideo(the_client(), enable); }
EXPORT int EnableAudio(int enable) { return P2PClient_EnableAudio(the_client(), enable); }
EXPORT int EnableSpout(int enable) { return P2PClient_EnableSpout(the_client(), enable); }
EXPORT void SetDisplayStatusCallback(status_cb callback) { P2PClient_SetDisplayStatusCallback(the_client(), callback); }
EXPORT void SetupVideoRenderer(const char *window_name, void *hwnd, const char *presenter_type) { P2PClient_SetupVideoRenderer(the_client(), window_name, hwnd, presenter_type); }
EXPORT void SetupVideoCompositor(const char *compositor_type) { P2PClient_SetupVideoCompositor(the_client(), compositor_type); }
EXPORT void CloseVideoRenderer(void) { P2PClient_CloseVideoRenderer(the_client()); }
EXPORT void NotifyRemoteUnpublishStream(void) { P2PClient_NotifyRemoteUnpublishStream(the_client()); }
EXPORT void SetWebrtcLoggingConfig(int severity, const char *dir, int max_log_size) { P2PClient_SetWebrtcLoggingConfig(the_client(), severity, dir, max_log_size); }
EXPORT int CheckH264HardwareDecoderSupport(void) { return P2PClient_CheckH264HardwareDecoderSupport(the_client()); }
EXPORT void SetDefaultFullscreenMode(int fullscreen) { P2PClient_SetDefaultFullscreenMode(the_client(), fullscreen); }
EXPORT int ToggleFullscreen(void) { return P2PClient_ToggleFullscreen(the_client()); }
EXPORT int GetVideoRendererMode(video_mode *mode) { return P2PClient_GetVideoRendererMode(the_client(), mode); }

EXPORT int ActivateWindow(void *hwnd) { (void)hwnd; return 1; }
EXPORT int CreateTestWindow(int x, int y, int width, int height, const char *presenter_type, const char *compositor_type)
{
    (void)x; (void)y; (void)width; (void)height; (void)presenter_type; (void)compositor_type;
    return 1;
}
EXPORT int CloseTestWindow(void) { return 1; }

/* Spout: the receiver name is the path of a binary PPM (P6) file holding the sender's frame. */
typedef struct {
    char *name;
    long last_size;
    int width, height, fps;
} spout_receiver;

/* Opens the file and reads its header; gives NULL when it can't. */
static FILE *open_frame(spout_receiver *r, int *width, int *height, long *size)
{
    FILE *f = r->name ? fopen(r->name, "rb") : NULL;
    int maxval;
    if (!f) return NULL;
    if (fscanf(f, "P6 %d %d %d", width, height, &maxval) != 3 || fgetc(f) == EOF) {
        fclose(f);
        return NULL;
    }
    long data = ftell(f);
    fseek(f, 0, SEEK_END);
    *size = ftell(f);
    fseek(f, data, SEEK_SET);
    return f;
}

EXPORT spout_receiver *Spout_Alloc(void) { return calloc(1, sizeof(spout_receiver)); }

EXPORT void Spout_Free(spout_receiver *r)
{
    if (!r) return;
    free(r->name);
    free(r);
}

EXPORT void Spout_SetReceiverName(spout_receiver *r, const char *sender_name)
{
    set_string(&r->name, sender_name);
    r->last_size = 0;
}

EXPORT int Spout_ReceiveImage(spout_receiver *r, unsigned char *pixels, unsigned int width, unsigned int height, int rgb, int invert)
{
    (void)rgb;
    int w, h;
    long size;
    FILE *f = open_frame(r, &w, &h, &size);
    if (!f) return 0;
    int ok = 1;
    if (pixels) {
        size_t row = (size_t)width * 3;
        ok = (unsigned int)w == width && (unsigned int)h == height;
        for (unsigned int y = 0; ok && y < height; y++)
            ok = fread(pixels + row * (invert ? height - 1 - y : y), 1, row, f) == row;
    }
    fclose(f);
    return ok;
}

EXPORT int Spout_ReceiveTexture(spout_receiver *r, void **texture)
{
    (void)r;
    *texture = NULL;
    return 0;
}

EXPORT int Spout_IsUpdated(spout_receiver *r)
{
    int w, h;
    long size;
    FILE *f = open_frame(r, &w, &h, &size);
    if (!f) return 0;
    fclose(f);
    int updated = size != r->last_size;
    r->last_size = size;
    r->width = w;
    r->height = h;
    return updated;
}

EXPORT void Spout_HoldFps(spout_receiver *r, int fps) { r->fps = fps; }

/* Connected while the frame can be read: what a receive without pixels answers. */
EXPORT int Spout_IsConnected(spout_receiver *r) { return Spout_ReceiveImage(r, NULL, 0, 0, 0, 0); }

EXPORT const char *Spout_GetSenderName(spout_receiver *r) { return r->name; }
EXPORT int Spout_GetSenderWidth(spout_receiver *r) { return r->width; }
EXPORT int Spout_GetSenderHeight(spout_receiver *r) { return r->height; }
EXPORT int Spout_GetSenderFormat(spout_receiver *r) { (void)r; return 0; }
