/* Stand-in for Windows' dxgi.dll and d3d11.dll, so that DxgiCapture runs on Linux under Mono.
   It is not the real API and no display driver: it serves a desktop made of binary PPM files
   (STUB_DXGI_DESKTOP, paths separated by ':', one per monitor, placed left to right) through the
   COM members DxgiCapture calls; every other vtable slot answers E_NOTIMPL. MapDesktopSurface
   answers DXGI_ERROR_UNSUPPORTED unless STUB_DXGI_SYSMEM=1. */
#include <stdint.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>
#include <time.h>

typedef int32_t HRESULT;
typedef struct { uint32_t a; uint16_t b, c; uint8_t d[8]; } IID;
typedef struct { int32_t left, top, right, bottom; } RECT;

#define E_NOTIMPL ((HRESULT)0x80004001)
#define E_NOINTERFACE ((HRESULT)0x80004002)
#define DXGI_ERROR_INVALID_CALL ((HRESULT)0x887A0001)
#define DXGI_ERROR_NOT_FOUND ((HRESULT)0x887A0002)
#define DXGI_ERROR_MORE_DATA ((HRESULT)0x887A0003)
#define DXGI_ERROR_UNSUPPORTED ((HRESULT)0x887A0004)
#define DXGI_ERROR_ACCESS_LOST ((HRESULT)0x887A0026)
#define DXGI_ERROR_WAIT_TIMEOUT ((HRESULT)0x887A0027)

enum { FACTORY, ADAPTER, OUTPUT, DUPLICATION, DEVICE, CONTEXT, TEXTURE, KINDS };
#define SLOTS 115 /* ID3D11DeviceContext, the largest vtable */

static const IID iids[KINDS][2] = {
    [FACTORY] = {{0x770aae78, 0xf26f, 0x4dba, {0xa8, 0x29, 0x25, 0x3c, 0x83, 0xd1, 0xb3, 0x87}}},
    [ADAPTER] = {{0x29038f61, 0x3839, 0x4626, {0x91, 0xfd, 0x08, 0x68, 0x79, 0x01, 0x1a, 0x05}}},
    [OUTPUT] = {{0xae02eedb, 0xc735, 0x4690, {0x8d, 0x52, 0x5a, 0x8d, 0xc2, 0x02, 0x13, 0xaa}},
                {0x00cddea8, 0x939b, 0x4b83, {0xa3, 0x40, 0xa6, 0x85, 0x22, 0x66, 0x66, 0xcc}}},
    [DUPLICATION] = {{0x191cfac3, 0xa341, 0x470d, {0xb2, 0x6e, 0xa8, 0x64, 0xf4, 0x28, 0x31, 0x9c}}},
    [TEXTURE] = {{0x6f15aaf2, 0xd208, 0x4e89, {0x9a, 0xb4, 0x48, 0x95, 0x35, 0xd3, 0x4f, 0x9c}}},
};
static const IID iid_unknown = {0, 0, 0, {0xc0, 0, 0, 0, 0, 0, 0, 0x46}};
static void *vtables[KINDS][SLOTS];
static int live[KINDS]; /* objects not yet freed, by kind */

/* Every object starts with its vtable pointer. An output has its left edge x and size w, h; a texture w, h; a
   duplication holds its output's number and size, the last image delivered and its dirty rects. */
typedef struct {
    void **vtbl;
    int kind, refs, held, rect_count;
    int32_t x, w, h;
    unsigned index;
    uint8_t *pixels, *mapped;
    RECT *rects;
} Obj;

static Obj *make(int kind)
{
    Obj *o = calloc(1, sizeof *o);
    o->vtbl = vtables[kind];
    o->kind = kind;
    o->refs = 1;
    __atomic_add_fetch(&live[kind], 1, __ATOMIC_SEQ_CST);
    return o;
}

static HRESULT QueryInterface(Obj *o, const IID *riid, void **out)
{
    const IID *own = iids[o->kind];
    if (memcmp(riid, &iid_unknown, sizeof *riid) && (!own[0].a || memcmp(riid, &own[0], sizeof *riid))
        && (!own[1].a || memcmp(riid, &own[1], sizeof *riid))) { *out = NULL; return E_NOINTERFACE; }
    __atomic_add_fetch(&o->refs, 1, __ATOMIC_SEQ_CST);
    *out = o;
    return 0;
}

static uint32_t AddRef(Obj *o) { return __atomic_add_fetch(&o->refs, 1, __ATOMIC_SEQ_CST); }

static uint32_t Release(Obj *o)
{
    int left = __atomic_sub_fetch(&o->refs, 1, __ATOMIC_SEQ_CST);
    if (left == 0) { __atomic_sub_fetch(&live[o->kind], 1, __ATOMIC_SEQ_CST); free(o->pixels); free(o->mapped); free(o->rects); free(o); }
    return left;
}

static HRESULT NotImplemented(void) { return E_NOTIMPL; }

/* Reads monitor i's PPM file as B8G8R8A8 with alpha 255; NULL when it can't be read. */
static uint8_t *read_desktop(unsigned i, int32_t *w, int32_t *h)
{
    const char *s = getenv("STUB_DXGI_DESKTOP");
    for (; s && i; i--) if ((s = strchr(s, ':'))) s++;
    if (!s) return NULL;
    char path[4096];
    snprintf(path, sizeof path, "%.*s", (int)strcspn(s, ":"), s);
    FILE *f = fopen(path, "rb");
    if (!f) return NULL;
    int max;
    uint8_t *rgb = NULL, *px = NULL;
    if (fscanf(f, "P6 %d %d %d", w, h, &max) == 3 && max == 255 && *w > 0 && *h > 0 && fgetc(f) != EOF) {
        size_t n = (size_t)*w * *h;
        rgb = malloc(n * 3);
        if (fread(rgb, 3, n, f) == n) {
            px = malloc(n * 4);
            for (size_t p = 0; p < n; p++) {
                px[p * 4] = rgb[p * 3 + 2]; px[p * 4 + 1] = rgb[p * 3 + 1];
                px[p * 4 + 2] = rgb[p * 3]; px[p * 4 + 3] = 255;
            }
        }
    }
    free(rgb);
    fclose(f);
    return px;
}

static Obj *make_texture(int32_t w, int32_t h, const uint8_t *pixels)
{
    Obj *t = make(TEXTURE);
    t->w = w; t->h = h;
    t->pixels = calloc((size_t)w * h, 4);
    if (pixels) memcpy(t->pixels, pixels, (size_t)w * h * 4);
    return t;
}

static HRESULT EnumAdapters1(Obj *factory, unsigned i, Obj **adapter)
{
    *adapter = i == 0 ? make(ADAPTER) : NULL;
    return i == 0 ? 0 : DXGI_ERROR_NOT_FOUND;
}

static HRESULT EnumOutputs(Obj *adapter, unsigned i, Obj **output)
{
    int32_t x = 0, w, h;
    *output = NULL;
    for (unsigned j = 0; j <= i; j++) {
        uint8_t *px = read_desktop(j, &w, &h);
        if (!px) return DXGI_ERROR_NOT_FOUND;
        free(px);
        if (j < i) x += w;
    }
    Obj *o = *output = make(OUTPUT);
    o->index = i; o->x = x; o->w = w; o->h = h;
    return 0;
}

typedef struct {
    uint16_t DeviceName[32];
    RECT DesktopCoordinates;
    int32_t AttachedToDesktop, Rotation;
    void *Monitor;
} DXGI_OUTPUT_DESC;

static HRESULT GetDesc(Obj *o, DXGI_OUTPUT_DESC *d)
{
    memset(d, 0, sizeof *d);
    d->DesktopCoordinates = (RECT){o->x, 0, o->x + o->w, o->h};
    d->AttachedToDesktop = 1;
    d->Rotation = 1; /* DXGI_MODE_ROTATION_IDENTITY */
    return 0;
}

static HRESULT DuplicateOutput(Obj *output, void *device, Obj **dup)
{
    Obj *d = *dup = make(DUPLICATION);
    d->index = output->index; d->w = output->w; d->h = output->h;
    d->rects = malloc(sizeof(RECT) * output->h);
    return 0;
}

typedef struct {
    int64_t LastPresentTime, LastMouseUpdateTime;
    uint32_t AccumulatedFrames;
    int32_t RectsCoalesced, ProtectedContentMaskedOut, PointerX, PointerY, PointerVisible;
    uint32_t TotalMetadataBufferSize, PointerShapeBufferSize;
} DXGI_OUTDUPL_FRAME_INFO;

/* One rect for each run of consecutive changed rows, from its leftmost to rightmost changed column. */
static int diff(const uint8_t *a, const uint8_t *b, int32_t w, int32_t h, RECT *rects)
{
    int n = 0;
    for (int32_t y = 0; y < h; y++) {
        int32_t left = w, right = -1;
        for (int32_t x = 0; x < w; x++)
            if (memcmp(a + ((size_t)y * w + x) * 4, b + ((size_t)y * w + x) * 4, 4)) { if (left == w) left = x; right = x; }
        if (right < 0) continue;
        if (n && rects[n - 1].bottom == y) {
            RECT *r = &rects[n - 1];
            r->bottom = y + 1;
            if (left < r->left) r->left = left;
            if (right + 1 > r->right) r->right = right + 1;
        } else rects[n++] = (RECT){left, y, right + 1, y + 1};
    }
    return n;
}

static double now_ms(void)
{
    struct timespec t;
    clock_gettime(CLOCK_MONOTONIC, &t);
    return t.tv_sec * 1e3 + t.tv_nsec / 1e6;
}

static HRESULT AcquireNextFrame(Obj *d, unsigned timeout, DXGI_OUTDUPL_FRAME_INFO *info, Obj **resource)
{
    if (d->held) return DXGI_ERROR_INVALID_CALL;
    memset(info, 0, sizeof *info);
    *resource = NULL;
    double deadline = now_ms() + timeout;
    for (;;) {
        int32_t w, h;
        uint8_t *px = read_desktop(d->index, &w, &h);
        if (!px || w != d->w || h != d->h) { free(px); return DXGI_ERROR_ACCESS_LOST; }
        if (!d->pixels) { d->rects[0] = (RECT){0, 0, w, h}; d->rect_count = 1; }
        else d->rect_count = diff(d->pixels, px, w, h, d->rects);
        if (d->rect_count) { free(d->pixels); d->pixels = px; break; }
        free(px);
        if (now_ms() >= deadline) return DXGI_ERROR_WAIT_TIMEOUT;
        nanosleep(&(struct timespec){0, 10000000}, NULL);
    }
    d->held = 1;
    info->LastPresentTime = (int64_t)now_ms();
    info->AccumulatedFrames = 1;
    info->TotalMetadataBufferSize = d->rect_count * sizeof(RECT);
    *resource = make_texture(d->w, d->h, d->pixels);
    return 0;
}

static HRESULT GetFrameDirtyRects(Obj *d, unsigned size, RECT *buffer, unsigned *required)
{
    *required = d->rect_count * sizeof(RECT);
    if (size < *required) return DXGI_ERROR_MORE_DATA;
    memcpy(buffer, d->rects, *required);
    return 0;
}

typedef struct { int32_t Pitch; uint8_t *pBits; } DXGI_MAPPED_RECT;

static HRESULT MapDesktopSurface(Obj *d, DXGI_MAPPED_RECT *m)
{
    const char *sysmem = getenv("STUB_DXGI_SYSMEM");
    if (!sysmem || strcmp(sysmem, "1")) return DXGI_ERROR_UNSUPPORTED;
    m->Pitch = d->w * 4;
    m->pBits = d->pixels;
    return 0;
}

static HRESULT UnMapDesktopSurface(Obj *d) { return 0; }

static HRESULT ReleaseFrame(Obj *d)
{
    if (!d->held) return DXGI_ERROR_INVALID_CALL;
    d->held = 0;
    return 0;
}

typedef struct { uint32_t Width, Height, MipLevels, ArraySize, Format, SampleCount, SampleQuality,
                 Usage, BindFlags, CPUAccessFlags, MiscFlags; } D3D11_TEXTURE2D_DESC;

static HRESULT CreateTexture2D(Obj *device, const D3D11_TEXTURE2D_DESC *desc, const void *initial, Obj **texture)
{
    *texture = make_texture(desc->Width, desc->Height, NULL);
    return 0;
}

static void CopyResource(Obj *context, Obj *dst, Obj *src)
{
    if (dst->w == src->w && dst->h == src->h) memcpy(dst->pixels, src->pixels, (size_t)src->w * src->h * 4);
}

typedef struct { uint8_t *pData; uint32_t RowPitch, DepthPitch; } D3D11_MAPPED_SUBRESOURCE;

/* Rows are handed out 256-byte aligned, as GPU drivers lay out staging textures. */
static HRESULT Map(Obj *context, Obj *t, unsigned sub, unsigned type, unsigned flags, D3D11_MAPPED_SUBRESOURCE *m)
{
    uint32_t pitch = (t->w * 4 + 255) & ~255u;
    t->mapped = realloc(t->mapped, (size_t)pitch * t->h);
    for (int32_t y = 0; y < t->h; y++) memcpy(t->mapped + (size_t)y * pitch, t->pixels + (size_t)y * t->w * 4, t->w * 4);
    m->pData = t->mapped;
    m->RowPitch = pitch;
    m->DepthPitch = pitch * t->h;
    return 0;
}

static void Unmap(Obj *context, Obj *t, unsigned sub) { free(t->mapped); t->mapped = NULL; }

__attribute__((constructor)) static void fill_vtables(void)
{
    for (int k = 0; k < KINDS; k++) {
        for (int s = 3; s < SLOTS; s++) vtables[k][s] = (void *)NotImplemented;
        vtables[k][0] = (void *)QueryInterface;
        vtables[k][1] = (void *)AddRef;
        vtables[k][2] = (void *)Release;
    }
    vtables[FACTORY][12] = (void *)EnumAdapters1;
    vtables[ADAPTER][7] = (void *)EnumOutputs;
    vtables[OUTPUT][7] = (void *)GetDesc;
    vtables[OUTPUT][22] = (void *)DuplicateOutput;
    vtables[DUPLICATION][8] = (void *)AcquireNextFrame;
    vtables[DUPLICATION][9] = (void *)GetFrameDirtyRects;
    vtables[DUPLICATION][12] = (void *)MapDesktopSurface;
    vtables[DUPLICATION][13] = (void *)UnMapDesktopSurface;
    vtables[DUPLICATION][14] = (void *)ReleaseFrame;
    vtables[DEVICE][5] = (void *)CreateTexture2D;
    vtables[CONTEXT][14] = (void *)Map;
    vtables[CONTEXT][15] = (void *)Unmap;
    vtables[CONTEXT][47] = (void *)CopyResource;
}

HRESULT D3D11CreateDevice(void *adapter, unsigned driver, void *software, unsigned flags, const void *levels,
                          unsigned level_count, unsigned sdk, Obj **device, unsigned *level, Obj **context)
{
    *device = make(DEVICE);
    *level = 0xb000; /* D3D_FEATURE_LEVEL_11_0 */
    *context = make(CONTEXT);
    return 0;
}

HRESULT CreateDXGIFactory1(const IID *riid, void **factory)
{
    Obj *f = make(FACTORY);
    HRESULT hr = QueryInterface(f, riid, factory);
    Release(f);
    return hr;
}

/* Not part of DXGI: how many devices and immediate contexts are still alive, so tests can see them released. */
int StubLiveDevices(void) { return live[DEVICE] + live[CONTEXT]; }
