/*
 * Stand-in for Valdedor's native SDK library (ValdedorSDK.dylib) and for the Valdedor app behind it:
 * not Valdedor's code, written from the calls in ValdedorSDKPlugin3DDLL.cs.
 * The library side keeps the core object, the callback handle, the callbacks and what the plug-in tells it.
 * The app side takes Valdedor's requests as text lines (ValdedorApp_request) and calls the started plug-in's
 * callbacks with the kept handle. Each step comes back as a text line to the output that the host sets.
 * A C# bool crosses as a 4-byte int, a UIntPtr as size_t; strings come with their byte lengths.
 */
#include <stdarg.h>
#include <stdint.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>
#include <sys/stat.h>

typedef int (*pan_t)(void *handle, float dx, float dy);
typedef int (*zoom_t)(void *handle, float zoom_scale);
typedef int (*orbit_t)(void *handle, float azimuth, float elevation);
typedef int (*screenshot_t)(void *handle, void *request, uint32_t width, uint32_t height, uint32_t quality);
typedef int (*dimensions_t)(void *handle, uint32_t *x, uint32_t *y, uint32_t *width, uint32_t *height);
typedef int (*menu_t)(void *handle, uint32_t opcode, const char *command, size_t command_size, const char *label, size_t label_size);
typedef int (*view_t)(void *handle, uint32_t view_type, int zoom_extents);
typedef int (*action_t)(void *handle, const char *domain, size_t domain_size, const char *code, size_t code_size);

typedef struct {
    void *cb_handle;
    pan_t pan;
    zoom_t zoom;
    orbit_t orbit;
    screenshot_t screenshot;
    dimensions_t dimensions;
    menu_t menu;
    view_t view;
    action_t action;
    char name[64];
    int screenshots, started;
    unsigned thread;
} Core;

static Core *core;                         /* the core that the app talks to: the last constructed */
static void (*output)(const char *line);
static uintptr_t requests;                 /* screenshot requests handed out */

static void say(const char *format, ...)
{
    va_list args;
    va_start(args, format);
    int size = vsnprintf(NULL, 0, format, args);
    va_end(args);
    char *line = malloc(size + 1);
    va_start(args, format);
    vsnprintf(line, size + 1, format, args);
    va_end(args);
    if (output) output(line);
    free(line);
}

static const char *yes(int b) { return b ? "true" : "false"; }

/* ---- the library that the plug-in loads ---- */

void *ValdedorSDK3DImpl_Construct(void)
{
    core = calloc(1, sizeof *core);
    say("Construct");
    return core;
}

void ValdedorSDK3DImpl_Release(Core *c)
{
    say("Release %s", c->name);
    if (core == c) core = NULL;
    free(c);
}

int ValdedorSDK3DImpl_setExecutionThread(Core *c, unsigned thread)
{
    c->thread = thread;
    say("setExecutionThread %u", thread);
    return 1;
}

int ValdedorSDK3DImpl_setPluginName(Core *c, const char *name, size_t size)
{
    snprintf(c->name, sizeof c->name, "%.*s", (int)size, name);
    say("setPluginName %s", c->name);
    return 1;
}

int ValdedorSDK3DImpl_setWillHandleScreenshots(Core *c)
{
    c->screenshots = 1;
    say("setWillHandleScreenshots");
    return 1;
}

int ValdedorSDK3DImpl_registerMenuJSON(Core *c, const char *json, size_t size)
{
    say("registerMenuJSON %.*s", (int)size, json);
    return 1;
}

int ValdedorSDK3DImpl_startPlugin(Core *c)
{
    c->started = 1;
    say("startPlugin %s", c->name);
    return 1;
}

static int deliver(const char *what, void *request, const char *file, size_t size, int compressable, const char *rect)
{
    struct stat st;
    char path[4096];
    snprintf(path, sizeof path, "%.*s", (int)size, file);
    int exists = stat(path, &st) == 0;
    say("%s request=%lu file=\"%s\" (%s, %lld bytes) compressable=%d%s", what, (unsigned long)(uintptr_t)request,
        path, exists ? "exists" : "missing", exists ? (long long)st.st_size : 0LL, compressable, rect);
    return exists;
}

int ValdedorSDK3DImpl_deliverScreenshot(Core *c, void *request, const char *file, size_t size, int compressable)
{
    return deliver("deliverScreenshot", request, file, size, compressable, "");
}

int ValdedorSDK3DImpl_deliverScreenshot2(Core *c, void *request, const char *file, size_t size, int compressable,
                                         uint32_t x, uint32_t y, uint32_t width, uint32_t height)
{
    char rect[96];
    snprintf(rect, sizeof rect, " rect=%u,%u %ux%u", x, y, width, height);
    return deliver("deliverScreenshot2", request, file, size, compressable, rect);
}

void ValdedorSDK3DImpl_setCBHandle(Core *c, void *handle) { c->cb_handle = handle; }
void ValdedorSDK3DImpl_registerCB_handlePan(Core *c, pan_t cb) { c->pan = cb; }
void ValdedorSDK3DImpl_registerCB_handleZoom(Core *c, zoom_t cb) { c->zoom = cb; }
void ValdedorSDK3DImpl_registerCB_handleOrbit(Core *c, orbit_t cb) { c->orbit = cb; }
void ValdedorSDK3DImpl_registerCB_handleScreenshot(Core *c, screenshot_t cb) { c->screenshot = cb; }
void ValdedorSDK3DImpl_registerCB_provideViewportDimentions(Core *c, dimensions_t cb) { c->dimensions = cb; }
void ValdedorSDK3DImpl_registerCB_handleMenuOperation(Core *c, menu_t cb) { c->menu = cb; }
void ValdedorSDK3DImpl_registerCB_handleViewportSwitch(Core *c, view_t cb) { c->view = cb; }
void ValdedorSDK3DImpl_registerCB_handleActionItem(Core *c, action_t cb) { c->action = cb; }

int ValdedorSDK3DImpl_deliverDefaultActionItemSet(Core *c, const char *title, size_t title_size,
                                                  const char *description, size_t description_size,
                                                  const char *json, size_t json_size, const char *domain, size_t domain_size)
{
    say("deliverDefaultActionItemSet title=\"%.*s\" description=\"%.*s\" domain=\"%.*s\" items=%.*s",
        (int)title_size, title, (int)description_size, description, (int)domain_size, domain, (int)json_size, json);
    return 1;
}

int ValdedorSDK3DImpl_deliverActionItem(Core *c, const char *title, size_t title_size,
                                        const char *description, size_t description_size,
                                        const char *code, size_t code_size, const char *domain, size_t domain_size, int default_item)
{
    say("deliverActionItem title=\"%.*s\" description=\"%.*s\" actionCode=\"%.*s\" domain=\"%.*s\" default=%d",
        (int)title_size, title, (int)description_size, description, (int)code_size, code, (int)domain_size, domain, default_item);
    return 1;
}

/* ---- the Valdedor app ---- */

void ValdedorApp_setOutput(void (*line_output)(const char *line)) { output = line_output; }

static const char *requestNames[] = { "pan", "zoom", "orbit", "view", "screenshot", "dimensions", "menu", "action" };
/* in the order of ValdedorSDKPlugin3DExtern.ViewportViewType */
static const char *viewTypes[] = { "perspective", "top", "right", "bottom", "left", "front", "back", "extents" };

/* Returns 0 when the line is no request, else hands it to the started plug-in and returns 1. */
int ValdedorApp_request(const char *line)
{
    char word[16], text[2][256];
    float a, b;
    unsigned n, w, h, q;
    size_t i;
    if (sscanf(line, "%15s", word) != 1) return 0;
    for (i = 0; i < 8 && strcmp(word, requestNames[i]) != 0; i++) {}
    if (i == 8) return 0;
    Core *c = core;
    if (!c || !c->started) {
        say("%s: no plug-in is started", word);
    } else if (i == 0 && sscanf(line, "pan %f %f", &a, &b) == 2) {
        say("pan %.9g %.9g -> %s", a, b, yes(c->pan(c->cb_handle, a, b)));
    } else if (i == 1 && sscanf(line, "zoom %f", &a) == 1) {
        say("zoom %.9g -> %s", a, yes(c->zoom(c->cb_handle, a)));
    } else if (i == 2 && sscanf(line, "orbit %f %f", &a, &b) == 2) {
        say("orbit %.9g %.9g -> %s", a, b, yes(c->orbit(c->cb_handle, a, b)));
    } else if (i == 3 && sscanf(line, "view %255s", text[0]) == 1) {
        for (n = 0; n < 8 && strcmp(text[0], viewTypes[n]) != 0; n++) {}
        if (n == 8) say("view: unknown type %s", text[0]);
        else say("view %s -> %s", text[0], yes(c->view(c->cb_handle, n, n == 7)));
    } else if (i == 4 && sscanf(line, "screenshot %u %u %u", &w, &h, &q) == 3) {
        if (!c->screenshots) say("screenshot: %s handles no screenshots", c->name);
        else say("screenshot %ux%u quality %u -> %s", w, h, q, yes(c->screenshot(c->cb_handle, (void *)++requests, w, h, q)));
    } else if (i == 5) {
        uint32_t x = 0, y = 0, width = 0, height = 0;
        int done = c->dimensions(c->cb_handle, &x, &y, &width, &height);
        say("dimensions -> %s x=%u y=%u width=%u height=%u", yes(done), x, y, width, height);
    } else if (i == 6 && (n = sscanf(line, "menu %u %255s %255[^\n]", &w, text[0], text[1])) >= 2) {
        int done = c->menu(c->cb_handle, w, text[0], strlen(text[0]), n == 3 ? text[1] : NULL, n == 3 ? strlen(text[1]) : 0);
        say("menu %u %s -> %s", w, text[0], yes(done));
    } else if (i == 7 && sscanf(line, "action %255s %255[^\n]", text[0], text[1]) == 2) {
        int done = c->action(c->cb_handle, text[0], strlen(text[0]), text[1], strlen(text[1]));
        say("action %s %s -> %s", text[0], text[1], yes(done));
    } else {
        say("%s: usage: pan DX DY | zoom SCALE | orbit AZIMUTH ELEVATION | view TYPE | screenshot WIDTH HEIGHT QUALITY"
            " | dimensions | menu OPCODE COMMAND [LABEL] | action DOMAIN CODE", word);
    }
    return 1;
}
