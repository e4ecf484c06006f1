/* A plain stand-in for the native engine PixelShareCore.dll, not the maker's engine.
 * It has no capture, codec, network, rendering or input: it answers as a board that lets this PC
 * in at once, so that the app's sessions run without the maker's binary. It exports the ps_*
 * functions that src/Native/CoreApi.cs imports. Events are JSON with the key "e", raised from
 * inside the call that causes them, before it returns. */
#include <stdarg.h>
#include <stdint.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>
#include <sys/stat.h>
#ifdef _WIN32
#include <windows.h>
#define API __declspec(dllexport)
#define CALL __stdcall
#else
#include <unistd.h>
#define API
#define CALL
#endif

typedef void (CALL *ps_callback)(void *user, const char *json);

/* One sender, viewer or file transfer. */
typedef struct {
    ps_callback callback;
    void *user;
    char fingerprint[65];
    int control;
    int hevc;
    double zoom;
} session;

static ps_callback log_callback;
static void *log_user;

static char *copy(const char *text)
{
    char *out = malloc(strlen(text) + 1);
    if (out) strcpy(out, text);
    return out;
}

/* The text as the inside of a JSON string, allocated. */
static char *escape(const char *text)
{
    char *out = malloc(strlen(text) * 6 + 1), *o = out;
    if (!out) return NULL;
    for (const unsigned char *c = (const unsigned char *)text; *c; c++) {
        if (*c == '"' || *c == '\\') { *o++ = '\\'; *o++ = (char)*c; }
        else if (*c < 0x20) o += sprintf(o, "\\u%04x", *c);
        else *o++ = (char)*c;
    }
    *o = 0;
    return out;
}

/* Raises one event, formatted, to the session's callback. */
static void emit(session *s, const char *fmt, ...)
{
    va_list args, again;
    va_start(args, fmt);
    va_copy(again, args);
    int length = vsnprintf(NULL, 0, fmt, args);
    char *json = malloc((size_t)length + 1);
    if (json) {
        vsnprintf(json, (size_t)length + 1, fmt, again);
        s->callback(s->user, json);
        free(json);
    }
    va_end(again);
    va_end(args);
}

static void state(session *s, const char *value, const char *detail)
{
    emit(s, "{\"e\":\"state\",\"state\":\"%s\",\"detail\":\"%s\"}", value, detail);
}

/* 64 lowercase hex digits worked out from the text: four FNV-1a hashes with other seeds. */
static void hex64(const char *text, char out[65])
{
    for (int k = 0; k < 4; k++) {
        uint64_t h = 14695981039346656037ULL ^ ((uint64_t)k * 0x9E3779B97F4A7C15ULL);
        for (const unsigned char *c = (const unsigned char *)text; *c; c++) {
            h ^= *c;
            h *= 1099511628211ULL;
        }
        for (int i = 15; i >= 0; i--, h >>= 4) out[k * 16 + i] = "0123456789abcdef"[h & 15];
    }
    out[64] = 0;
}

/* Where the value of the key starts in the compact JSON object that System.Text.Json writes, or
 * NULL. Inside a string a quote is always escaped, so ,"key": or {"key": is only ever a key. */
static const char *find(const char *json, const char *key)
{
    size_t length = strlen(key);
    for (const char *p = strchr(json, '"'); p; p = strchr(p + 1, '"')) {
        if (p > json && (p[-1] == '{' || p[-1] == ',') && strncmp(p + 1, key, length) == 0
            && p[length + 1] == '"' && p[length + 2] == ':')
            return p + length + 3;
    }
    return NULL;
}

static void put_utf8(char **o, unsigned long code)
{
    unsigned char *b = (unsigned char *)*o;
    if (code < 0x80) *b++ = (unsigned char)code;
    else if (code < 0x800) { *b++ = (unsigned char)(0xC0 | code >> 6); *b++ = (unsigned char)(0x80 | (code & 0x3F)); }
    else if (code < 0x10000) {
        *b++ = (unsigned char)(0xE0 | code >> 12); *b++ = (unsigned char)(0x80 | (code >> 6 & 0x3F));
        *b++ = (unsigned char)(0x80 | (code & 0x3F));
    } else {
        *b++ = (unsigned char)(0xF0 | code >> 18); *b++ = (unsigned char)(0x80 | (code >> 12 & 0x3F));
        *b++ = (unsigned char)(0x80 | (code >> 6 & 0x3F)); *b++ = (unsigned char)(0x80 | (code & 0x3F));
    }
    *o = (char *)b;
}

static unsigned long hex4(const char *p)
{
    char digits[5] = { p[0], p[1], p[2], p[3], 0 };
    return strtoul(digits, NULL, 16);
}

/* The JSON string at p (its opening quote), unescaped and allocated; *end is set past it. */
static char *read_string(const char *p, const char **end)
{
    if (!p || *p != '"') return copy("");
    char *out = malloc(strlen(p) + 1), *o = out;
    if (!out) return NULL;
    for (p++; *p && *p != '"'; p++) {
        if (*p != '\\') { *o++ = *p; continue; }
        switch (*++p) {
        case 'b': *o++ = '\b'; break;
        case 'f': *o++ = '\f'; break;
        case 'n': *o++ = '\n'; break;
        case 'r': *o++ = '\r'; break;
        case 't': *o++ = '\t'; break;
        case 'u': {
            unsigned long code = hex4(p + 1);
            p += 4;
            if (code >= 0xD800 && code < 0xDC00 && p[1] == '\\' && p[2] == 'u') {
                code = 0x10000 + ((code - 0xD800) << 10) + (hex4(p + 3) - 0xDC00);
                p += 6;
            }
            put_utf8(&o, code);
            break;
        }
        default: *o++ = *p; break; /* \" \\ \/ */
        }
    }
    *o = 0;
    if (end) *end = *p ? p + 1 : p;
    return out;
}

static char *config_string(const char *json, const char *key) { return read_string(find(json, key), NULL); }

static int config_true(const char *json, const char *key)
{
    const char *p = find(json, key);
    return p && strncmp(p, "true", 4) == 0;
}

static session *new_session(ps_callback callback, void *user)
{
    session *s = calloc(1, sizeof *s);
    if (!s) return NULL;
    s->callback = callback;
    s->user = user;
    s->zoom = 1;
    return s;
}

/* A sender or viewer: it connects at once and names the board. */
static session *open_session(const char *config, ps_callback callback, void *user)
{
    session *s = new_session(callback, user);
    if (!s) return NULL;
    char *expected = config_string(config, "expectedBoard"), *host = config_string(config, "host");
    int hex = expected && strlen(expected) == 64 && strspn(expected, "0123456789abcdefABCDEF") == 64;
    if (hex) strcpy(s->fingerprint, expected);
    else hex64(host ? host : "", s->fingerprint);
    state(s, "connecting", "");
    char *name = escape(host ? host : "");
    emit(s, "{\"e\":\"board\",\"name\":\"%s\",\"fingerprint\":\"%s\"}", name ? name : "", s->fingerprint);
    free(name);
    free(expected);
    free(host);
    return s;
}

API const char *CALL ps_version(void) { return "PixelShareCore stand-in 1.0 (no capture, codecs or network)"; }

API void CALL ps_free(void *text) { free(text); }

API void CALL ps_init(ps_callback log, void *user)
{
    log_callback = log;
    log_user = user;
    if (log_callback)
        log_callback(log_user, "{\"level\":\"info\",\"text\":\"The stand-in engine is in use: no capture, codec, "
                               "network, rendering or input.\"}");
}

API char *CALL ps_list_monitors(void)
{
    return copy("[{\"index\":0,\"name\":\"Stand-in monitor\",\"adapter\":\"\",\"x\":0,\"y\":0,"
                "\"width\":1920,\"height\":1080,\"primary\":true}]");
}

API char *CALL ps_device_fingerprint(void)
{
    char name[256] = "", out[65];
#ifdef _WIN32
    const char *computer = getenv("COMPUTERNAME");
    if (computer) snprintf(name, sizeof name, "%s", computer);
#else
    gethostname(name, sizeof name - 1);
#endif
    hex64(name, out);
    return copy(out);
}

API char *CALL ps_files_default_folder(void)
{
#ifdef _WIN32
    const char *home = getenv("USERPROFILE"), *downloads = "\\Downloads";
#else
    const char *home = getenv("HOME"), *downloads = "/Downloads";
#endif
    if (!home) home = "";
    char *out = malloc(strlen(home) + strlen(downloads) + 1);
    if (out) strcat(strcpy(out, home), downloads);
    return out;
}

static void stream(session *s)
{
    emit(s, "{\"e\":\"stream\",\"codec\":\"%s\",\"width\":1920,\"height\":1080,\"fps\":30}",
         s->hevc ? "video/hevc" : "video/avc");
    state(s, "casting", "");
}

API session *CALL ps_sender_start(const char *config, ps_callback callback, void *user)
{
    session *s = open_session(config, callback, user);
    if (!s) return NULL;
    char *codec = config_string(config, "preferCodec");
    s->hevc = codec && strcmp(codec, "hevc") == 0;
    free(codec);
    state(s, "ready", "");
    if (config_true(config, "autoCast")) stream(s);
    emit(s, "{\"e\":\"control\",\"active\":%s}", config_true(config, "allowControl") ? "true" : "false");
    return s;
}

API void CALL ps_sender_start_cast(session *s) { stream(s); }

API void CALL ps_sender_stop_cast(session *s) { state(s, "ready", "stopped_by_user"); }

API void CALL ps_sender_set_control(session *s, int allow, int mouse_mode)
{
    (void)mouse_mode;
    emit(s, "{\"e\":\"control\",\"active\":%s}", allow ? "true" : "false");
}

API void CALL ps_sender_set_audio(session *s, int on) { emit(s, "{\"e\":\"audio\",\"active\":%s}", on ? "true" : "false"); }

API int CALL ps_sender_send_pin(session *s, const char *pin) { (void)s; (void)pin; return 1; }

API char *CALL ps_sender_board_fingerprint(session *s) { return copy(s->fingerprint); }

API int CALL ps_sender_quality_level(session *s) { (void)s; return 0; }

API void CALL ps_sender_close(session *s) { free(s); }

static void control_state(session *s)
{
    emit(s, "{\"e\":\"control_state\",\"state\":\"%s\"}", s->control ? "granted" : "view_only");
}

static void picture(session *s) { emit(s, "{\"e\":\"picture\",\"width\":1920,\"height\":1080}"); }

API session *CALL ps_viewer_start(const char *config, ps_callback callback, void *user)
{
    session *s = open_session(config, callback, user);
    if (!s) return NULL;
    s->control = config_true(config, "control");
    state(s, "viewing", "");
    emit(s, "{\"e\":\"view\",\"codec\":\"video/avc\",\"width\":1920,\"height\":1080,\"fps\":30,\"prompt\":false}");
    control_state(s);
    picture(s);
    return s;
}

API void *CALL ps_viewer_create_view(session *s, void *parent) { (void)s; (void)parent; return NULL; }

API void CALL ps_viewer_destroy_view(session *s) { (void)s; }

API void CALL ps_viewer_set_move_mode(session *s, int on) { (void)s; (void)on; }

API void CALL ps_viewer_request_control(session *s) { s->control = 1; control_state(s); }

API void CALL ps_viewer_release_control(session *s) { s->control = 0; control_state(s); }

API void CALL ps_viewer_zoom(session *s, double factor)
{
    double zoom = factor <= 0 ? 1 : s->zoom * factor;
    s->zoom = zoom < 1 ? 1 : zoom > 8 ? 8 : zoom;
    emit(s, "{\"e\":\"zoom\",\"zoom\":%.17g}", s->zoom);
}

API int CALL ps_viewer_key(session *s, int down, int key, int modifiers, int repeat)
{
    (void)down; (void)key; (void)modifiers; (void)repeat;
    return s->control;
}

API int CALL ps_viewer_text(session *s, const char *text) { (void)text; return s->control; }

API int CALL ps_viewer_send_pin(session *s, const char *pin) { (void)s; (void)pin; return 1; }

API void CALL ps_viewer_view_again(session *s)
{
    state(s, "viewing", "");
    picture(s);
}

API char *CALL ps_viewer_board_fingerprint(session *s) { return copy(s->fingerprint); }

API int CALL ps_viewer_snapshot(session *s, const char *path) { (void)s; (void)path; return 0; }

API void CALL ps_viewer_close(session *s) { free(s); }

static void files(session *s, const char *value, const char *detail)
{
    emit(s, "{\"e\":\"files\",\"state\":\"%s\",\"detail\":\"%s\"}", value, detail);
}

/* The file's size, or -1 when it cannot be read. */
static long long file_size(const char *path)
{
#ifdef _WIN32
    struct _stat64 info;
    int length = MultiByteToWideChar(CP_UTF8, 0, path, -1, NULL, 0);
    wchar_t *wide = length ? malloc(sizeof(wchar_t) * (size_t)length) : NULL;
    int failed = !wide || !MultiByteToWideChar(CP_UTF8, 0, path, -1, wide, length) || _wstat64(wide, &info) != 0;
    free(wide);
    if (failed) return -1;
#else
    struct stat info;
    if (stat(path, &info) != 0) return -1;
#endif
    return (info.st_mode & S_IFMT) == S_IFREG ? (long long)info.st_size : -1;
}

/* The next string of the JSON array that *q walks (from its '['), allocated, or NULL past its end. */
static char *next_path(const char **q)
{
    if (**q == '[' || **q == ',') (*q)++;
    return **q == '"' ? read_string(*q, q) : NULL;
}

API session *CALL ps_files_start(const char *config, ps_callback callback, void *user)
{
    session *s = new_session(callback, user);
    if (!s) return NULL;
    const char *paths = find(config, "paths"), *q = paths;
    if (!paths) { files(s, "failed", "not_found"); return s; } /* a pull: there is no board to pull from */
    files(s, "connecting", "");
    files(s, "sending", "");
    int count = 0;
    long long total = 0, *sizes = NULL, *grown;
    for (char *path; (path = next_path(&q)); count++) {
        long long size = file_size(path);
        free(path);
        grown = size < 0 ? NULL : realloc(sizes, sizeof *sizes * (size_t)(count + 1));
        if (!grown) { free(sizes); files(s, "failed", "read_failed"); return s; }
        sizes = grown;
        total += sizes[count] = size;
    }
    long long done = 0;
    q = paths;
    for (int index = 0; index < count; index++) {
        char *path = next_path(&q);
        if (!path) break;
        done += sizes[index];
        const char *name = path;
        for (const char *c = path; *c; c++) if (*c == '/' || *c == '\\') name = c + 1;
        char *escaped = escape(name);
        emit(s, "{\"e\":\"files_progress\",\"done\":%lld,\"total\":%lld,\"index\":%d,\"count\":%d,\"name\":\"%s\"}",
             done, total, index, count, escaped ? escaped : "");
        free(escaped);
        free(path);
    }
    free(sizes);
    files(s, "done", "");
    return s;
}

API void CALL ps_files_cancel(session *s) { files(s, "cancelled", ""); }

API void CALL ps_files_close(session *s) { free(s); }
