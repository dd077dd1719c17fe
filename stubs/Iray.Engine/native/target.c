/*
 * Stand-in for the native render engine module: render targets, their buffers, and the render of
 * one iteration, which gives the Beauty canvas the backplate colour of the scene's camera and
 * every other canvas zeros. A zero handle is ignored.
 */
#include "engine.h"
#include <stdlib.h>
#include <string.h>

typedef struct {
    char *name;
    const char *format;
    int components, bytes;
    unsigned char *layers[2];
} Canvas;

/* A render target; a buffer is a target that holds a copy. */
typedef struct {
    int hdr, width, height, descaling, stereo;
    Canvas *canvases;
    int count, active;
    int toon_enabled;
    char *toon_base;
    float toon_edge[3], toon_detail;
} Target;

static Target *target_new(int hdr)
{
    Target *t = calloc(1, sizeof *t);
    t->hdr = hdr;
    t->descaling = 1;
    t->toon_base = strdup("");
    return t;
}

static int layer_count(const Target *t)
{
    return t->stereo ? 2 : 1;
}

static size_t layer_size(const Target *t, const Canvas *c)
{
    return (size_t)(t->width / t->descaling) * (t->height / t->descaling) * c->components * c->bytes;
}

/* Gives every canvas zeroed layers of the descaled size. */
static void allocate(Target *t)
{
    for (int i = 0; i < t->count; i++)
        for (int l = 0; l < 2; l++) {
            free(t->canvases[i].layers[l]);
            t->canvases[i].layers[l] = l < layer_count(t) ? calloc(layer_size(t, &t->canvases[i]) + 1, 1) : NULL;
        }
}

static void clear(Target *t)
{
    for (int i = 0; i < t->count; i++) {
        free(t->canvases[i].name);
        free(t->canvases[i].layers[0]);
        free(t->canvases[i].layers[1]);
    }
    free(t->canvases);
    t->canvases = NULL;
    t->count = t->active = 0;
}

static void set_canvases(Target *t, const char **names, int count)
{
    LOCK();
    clear(t);
    t->canvases = calloc(count + 1, sizeof *t->canvases);
    for (int i = 0; i < count; i++) {
        Canvas *c = &t->canvases[t->count++];
        c->name = strdup(names[i]);
        if (!strcmp(c->name, "Depth"))
            *c = (Canvas){ c->name, "Depth_Float32", 1, 4 };
        else if (!strcmp(c->name, "Alpha"))
            *c = (Canvas){ c->name, "Float32", 1, 4 };
        else if (!strcmp(c->name, "Normal"))
            *c = (Canvas){ c->name, "Float32<3>", 3, 4 };
        else
            *c = t->hdr ? (Canvas){ c->name, "Color", 4, 4 } : (Canvas){ c->name, "Rgba", 4, 1 };
    }
    allocate(t);
    UNLOCK();
}

static const Canvas *canvas(const Target *t, int index)
{
    return t && index >= 0 && index < t->count ? &t->canvases[index] : NULL;
}

void *RenderTargetLDR_Constructor(void)
{
    return target_new(0);
}

void *RenderTargetHDR_Constructor(void)
{
    return target_new(1);
}

void RenderTarget_DisposeTarget(Target *t)
{
    if (!t)
        return;
    LOCK();
    clear(t);
    UNLOCK();
}

void RenderTarget_Destructor(Target *t)
{
    if (!t)
        return;
    LOCK();
    clear(t);
    free(t->toon_base);
    free(t);
    UNLOCK();
}

void RenderTarget_SetSize(Target *t, int width, int height)
{
    if (!t)
        return;
    LOCK();
    t->width = width;
    t->height = height;
    allocate(t);
    UNLOCK();
}

int RenderTarget_GetWidth(Target *t) { return t ? t->width : 0; }
int RenderTarget_GetHeight(Target *t) { return t ? t->height : 0; }
int RenderTarget_GetDescaledWidth(Target *t) { return t ? t->width / t->descaling : 0; }
int RenderTarget_GetDescaledHeight(Target *t) { return t ? t->height / t->descaling : 0; }
int RenderTarget_GetDescaling(Target *t) { return t ? t->descaling : 0; }
int RenderTarget_GetStereo(Target *t) { return t ? t->stereo : 0; }
int RenderTarget_GetCanvasCount(Target *t) { return t ? t->count : 0; }
int RenderTarget_IsHdr(Target *t) { return t ? t->hdr : 0; }
int RenderTarget_GetActiveCanvasIndex(Target *t) { return t ? t->active : 0; }
int RenderTarget_GetLayerCount(Target *t, int index) { return canvas(t, index) ? layer_count(t) : 0; }
int RenderTarget_GetComponentsPerPixel(Target *t, int index) { return canvas(t, index) ? canvas(t, index)->components : 0; }
int RenderTarget_GetBytesPerComponent(Target *t, int index) { return canvas(t, index) ? canvas(t, index)->bytes : 0; }

void RenderTarget_SetDescaling(Target *t, int divisor)
{
    if (!t)
        return;
    LOCK();
    t->descaling = divisor > 1 ? divisor : 1;
    allocate(t);
    UNLOCK();
}

void RenderTarget_SetStereo(Target *t, int stereo)
{
    if (!t)
        return;
    LOCK();
    t->stereo = stereo != 0;
    allocate(t);
    UNLOCK();
}

void RenderTarget_GetActiveCanvas(Target *t, const char **name)
{
    *name = canvas(t, t ? t->active : 0) ? t->canvases[t->active].name : "";
}

void RenderTarget_SetActiveCanvas(Target *t, const char *name)
{
    for (int i = 0; t && i < t->count; i++)
        if (!strcmp(t->canvases[i].name, name))
            t->active = i;
}

void RenderTarget_SetActiveCanvasIndex(Target *t, int index)
{
    if (canvas(t, index))
        t->active = index;
}

void RenderTarget_GetCanvasName(Target *t, int index, const char **name)
{
    *name = canvas(t, index) ? canvas(t, index)->name : "";
}

void RenderTarget_GetPixelFormat(Target *t, int index, const char **format)
{
    *format = canvas(t, index) ? canvas(t, index)->format : "";
}

void RenderTarget_SetSingleCanvas(Target *t, const char *name)
{
    if (t)
        set_canvases(t, &name, 1);
}

typedef struct { int Count; const char **Strings; } ArrayOfStringsStruct;

void RenderTarget_SetMultiCanvases(Target *t, ArrayOfStringsStruct names)
{
    if (t)
        set_canvases(t, names.Strings, names.Count);
}

void *RenderTarget_GetData(Target *t, int index, int layer)
{
    return canvas(t, index) && layer >= 0 && layer < layer_count(t) ? t->canvases[index].layers[layer] : NULL;
}

int RenderTarget_GetToonEnabled(Target *t) { return t ? t->toon_enabled : 0; }
float RenderTarget_GetToonDetailLevel(Target *t) { return t ? t->toon_detail : 0; }

void RenderTarget_SetToonEnabled(Target *t, int on)
{
    if (t)
        t->toon_enabled = on != 0;
}

void RenderTarget_SetToonDetailLevel(Target *t, float level)
{
    if (t)
        t->toon_detail = level;
}

void RenderTarget_GetToonBaseCanvas(Target *t, const char **name)
{
    *name = t ? t->toon_base : "";
}

void RenderTarget_SetToonBaseCanvas(Target *t, const char *name)
{
    if (!t)
        return;
    LOCK();
    free(t->toon_base);
    t->toon_base = strdup(name ? name : "");
    UNLOCK();
}

/* The three channels as floats, as the setter takes them. */
void RenderTarget_GetToonEdgeColor(Target *t, float *r, float *g, float *b)
{
    *r = t ? t->toon_edge[0] : 0;
    *g = t ? t->toon_edge[1] : 0;
    *b = t ? t->toon_edge[2] : 0;
}

void RenderTarget_SetToonEdgeColor(Target *t, Float3 color)
{
    if (t)
        memcpy(t->toon_edge, &color, sizeof t->toon_edge);
}

void RenderTarget_UpdateToon(Target *t, int on, const char *canvas, Float3 color, float level)
{
    RenderTarget_SetToonEnabled(t, on);
    RenderTarget_SetToonBaseCanvas(t, canvas);
    RenderTarget_SetToonEdgeColor(t, color);
    RenderTarget_SetToonDetailLevel(t, level);
}

/* ---- buffers: the same queries over a copy ---- */

void *RenderTargetBuffer_Constructor(void) { return target_new(0); }
void RenderTargetBuffer_Destructor(Target *b) { RenderTarget_Destructor(b); }
int RenderTargetBuffer_GetWidth(Target *b) { return RenderTarget_GetWidth(b); }
int RenderTargetBuffer_GetHeight(Target *b) { return RenderTarget_GetHeight(b); }
int RenderTargetBuffer_GetCanvasCount(Target *b) { return RenderTarget_GetCanvasCount(b); }
int RenderTargetBuffer_GetLayerCount(Target *b, int index) { return RenderTarget_GetLayerCount(b, index); }
void *RenderTargetBuffer_GetData(Target *b, int index, int layer) { return RenderTarget_GetData(b, index, layer); }
int RenderTargetBuffer_IsHdr(Target *b) { return RenderTarget_IsHdr(b); }
int RenderTargetBuffer_GetComponentsPerPixel(Target *b, int index) { return RenderTarget_GetComponentsPerPixel(b, index); }
int RenderTargetBuffer_GetBytesPerComponent(Target *b, int index) { return RenderTarget_GetBytesPerComponent(b, index); }
void RenderTargetBuffer_GetPixelFormat(Target *b, int index, const char **format) { RenderTarget_GetPixelFormat(b, index, format); }

void RenderTargetBuffer_StoreFromRenderTarget(Target *b, Target *t)
{
    if (!b || !t)
        return;
    LOCK();
    const char *names[t->count + 1];
    for (int i = 0; i < t->count; i++)
        names[i] = t->canvases[i].name;
    b->hdr = t->hdr;
    b->width = t->width;
    b->height = t->height;
    b->descaling = t->descaling;
    b->stereo = t->stereo;
    set_canvases(b, names, t->count);
    for (int i = 0; i < t->count; i++)
        for (int l = 0; l < layer_count(t); l++)
            memcpy(b->canvases[i].layers[l], t->canvases[i].layers[l], layer_size(t, &t->canvases[i]));
    UNLOCK();
}

/* ---- rendering ---- */

/* One iteration of the committed scene into the target: 0, or -2 when there is no such scene. */
int Renderer_RenderIteration(const char *scene, Target *t)
{
    float color[4] = { 0, 0, 0, 0 };
    unsigned char beauty[16];
    int hdr = t && t->hdr;
    LOCK();
    const char *kind = db_kind(scene);
    if (!kind || strcmp(kind, "scene")) {
        UNLOCK();
        return -2;
    }
    const char *camera = db_field(db_field(scene, "CameraInstance"), "Attached");
    const char *backplate = db_field(camera, "backplate_color");
    if (backplate)
        sscanf(backplate, "%f %f %f %f", &color[0], &color[1], &color[2], &color[3]);
    /* One Beauty pixel: four floats in HDR, four bytes of the colour clamped to 0..1 in LDR. */
    for (int k = 0; k < 4; k++) {
        float v = color[k] < 0 ? 0 : color[k] > 1 && !hdr ? 1 : color[k];
        if (hdr)
            memcpy(beauty + k * 4, &v, 4);
        else
            beauty[k] = (unsigned char)(v * 255 + 0.5f);
    }
    for (int i = 0; t && i < t->count; i++) {
        Canvas *c = &t->canvases[i];
        size_t size = layer_size(t, c), pixel = (size_t)c->components * c->bytes;
        int is_beauty = !strcmp(c->name, "Beauty");
        for (int l = 0; l < layer_count(t); l++) {
            memset(c->layers[l], 0, size);
            for (size_t p = 0; is_beauty && p < size; p += pixel)
                memcpy(c->layers[l] + p, beauty, pixel);
        }
    }
    UNLOCK();
    return 0;
}
