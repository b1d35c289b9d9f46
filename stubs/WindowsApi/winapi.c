/*
 * Stand-in for the four Windows API calls that BitmapExporter makes (kernel32 LoadLibrary and
 * FreeLibrary, user32 LoadBitmap, gdi32 DeleteObject), which Mono on Linux does not have. A Mono
 * dllmap beside the library (Evmeto.Surveyor.Library.dll.config) points those DLLs here.
 *
 * LoadLibrary reads a PE file and keeps it; LoadBitmap finds an RT_BITMAP resource by name or
 * "#number" and returns it as a libgdiplus bitmap, which Mono's Image.FromHbitmap takes as the
 * HBITMAP; DeleteObject disposes that bitmap and FreeLibrary the module. Each returns zero on
 * failure, as Windows does.
 */
#include <stdint.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>
#include <ctype.h>

typedef struct {
    uint32_t GdiplusVersion;
    void *DebugEventCallback;
    int SuppressBackgroundThread;
    int SuppressExternalCodecs;
} GdiplusStartupInput;

extern int GdiplusStartup(uintptr_t *token, const GdiplusStartupInput *input, void *output);
extern int GdipCreateBitmapFromScan0(int width, int height, int stride, int format, uint8_t *scan0, void **bitmap);
extern int GdipCloneImage(void *image, void **clone);
extern int GdipDisposeImage(void *image);

#define PIXEL_FORMAT_32BPP_RGB 0x00022009
#define RT_BITMAP 2

typedef struct {
    uint8_t *data;
    size_t size;
    uint32_t resource_offset; /* file offset of the resource directory */
    uint32_t resource_rva;
    uint32_t resource_delta;  /* file offset = rva - resource_delta */
} Module;

static uint16_t u16(const Module *m, size_t at) { return at + 2 <= m->size ? (uint16_t)(m->data[at] | m->data[at + 1] << 8) : 0; }
static uint32_t u32(const Module *m, size_t at) { return at + 4 <= m->size ? (uint32_t)u16(m, at) | (uint32_t)u16(m, at + 2) << 16 : 0; }

void *LoadLibrary(const char *file_name)
{
    char *path = strdup(file_name);
    for (char *c = path; *c; c++)
        if (*c == '\\')
            *c = '/';
    FILE *file = fopen(path, "rb");
    free(path);
    if (!file)
        return NULL;

    Module *m = calloc(1, sizeof(Module));
    fseek(file, 0, SEEK_END);
    m->size = (size_t)ftell(file);
    fseek(file, 0, SEEK_SET);
    m->data = malloc(m->size ? m->size : 1);
    size_t read = fread(m->data, 1, m->size, file);
    fclose(file);

    /* DOS header, PE signature, COFF header, optional header, then the section table. */
    uint32_t pe = u32(m, 0x3C);
    if (read != m->size || u16(m, 0) != 0x5A4D || u32(m, pe) != 0x00004550) {
        free(m->data);
        free(m);
        return NULL;
    }
    uint16_t sections = u16(m, pe + 6);
    uint16_t optional_size = u16(m, pe + 20);
    size_t optional = pe + 24;
    size_t directories = optional + (u16(m, optional) == 0x20B ? 112 : 96);
    m->resource_rva = u32(m, directories + 2 * 8);
    for (uint16_t i = 0; i < sections && m->resource_rva; i++) {
        size_t section = optional + optional_size + (size_t)i * 40;
        uint32_t virtual_size = u32(m, section + 8), address = u32(m, section + 12);
        uint32_t raw_size = u32(m, section + 16), raw = u32(m, section + 20);
        uint32_t extent = virtual_size > raw_size ? virtual_size : raw_size;
        if (m->resource_rva >= address && m->resource_rva < address + extent) {
            m->resource_delta = address - raw;
            m->resource_offset = m->resource_rva - m->resource_delta;
        }
    }
    return m;
}

int FreeLibrary(void *module)
{
    Module *m = module;
    if (!m)
        return 0;
    free(m->data);
    free(m);
    return 1;
}

/* Does the directory entry's name, a counted UTF-16 string, equal the name given, ignoring case? */
static int same_name(const Module *m, uint32_t at, const char *name)
{
    uint16_t length = u16(m, at);
    if (strlen(name) != length)
        return 0;
    for (uint16_t i = 0; i < length; i++)
        if (toupper(u16(m, at + 2 + 2u * i)) != toupper((unsigned char)name[i]))
            return 0;
    return 1;
}

/* The entry of a resource directory that matches an id, or a name when name is not NULL; 0 when none. */
static uint32_t find_entry(const Module *m, uint32_t directory, uint32_t id, const char *name)
{
    uint32_t at = m->resource_offset + directory;
    uint32_t count = (uint32_t)u16(m, at + 12) + u16(m, at + 14);
    for (uint32_t i = 0; i < count; i++) {
        uint32_t entry = at + 16 + i * 8, key = u32(m, entry), target = u32(m, entry + 4);
        int named = (key & 0x80000000u) != 0;
        if (name ? named && same_name(m, m->resource_offset + (key & 0x7FFFFFFFu), name) : !named && key == id)
            return target;
    }
    return 0;
}

void *LoadBitmap(void *module, const char *bitmap_name)
{
    Module *m = module;
    if (!m || !m->resource_offset || !bitmap_name)
        return NULL;

    const char *name = bitmap_name[0] == '#' ? NULL : bitmap_name;
    uint32_t id = name ? 0 : (uint32_t)strtoul(bitmap_name + 1, NULL, 10);
    uint32_t types = find_entry(m, 0, RT_BITMAP, NULL);
    if (!(types & 0x80000000u))
        return NULL;
    uint32_t languages = find_entry(m, types & 0x7FFFFFFFu, id, name);
    if (!(languages & 0x80000000u))
        return NULL;
    /* The first language's data entry: where the DIB lies, and its size. */
    uint32_t data_entry = u32(m, m->resource_offset + (languages & 0x7FFFFFFFu) + 16 + 4);
    if (data_entry & 0x80000000u)
        return NULL;
    size_t dib = u32(m, m->resource_offset + data_entry) - m->resource_delta;
    size_t dib_size = u32(m, m->resource_offset + data_entry + 4);
    if (dib + dib_size > m->size || dib_size < 40)
        return NULL;

    int32_t width = (int32_t)u32(m, dib + 4), height = (int32_t)u32(m, dib + 8);
    uint16_t bits = u16(m, dib + 14);
    uint32_t compression = u32(m, dib + 16), colours = u32(m, dib + 32);
    int bottom_up = height > 0;
    if (height < 0)
        height = -height;
    if (width <= 0 || height == 0 || width > 4096 || height > 4096 || (compression != 0 && compression != 3)
        || (bits != 1 && bits != 4 && bits != 8 && bits != 24 && bits != 32))
        return NULL;
    if (bits <= 8 && colours == 0)
        colours = 1u << bits;
    size_t palette = dib + u32(m, dib) + (compression == 3 ? 12 : 0);
    size_t pixels = palette + (bits <= 8 ? (size_t)colours * 4 : 0);
    size_t stride = ((size_t)width * bits + 31) / 32 * 4;
    if (pixels + stride * (size_t)height > dib + dib_size)
        return NULL;

    uint8_t *argb = malloc((size_t)width * height * 4);
    for (int32_t y = 0; y < height; y++) {
        size_t row = pixels + stride * (size_t)(bottom_up ? height - 1 - y : y);
        for (int32_t x = 0; x < width; x++) {
            uint32_t b, g, r;
            if (bits <= 8) {
                uint32_t index = (m->data[row + (size_t)x * bits / 8] >> (8 - bits - (x * bits) % 8)) & ((1u << bits) - 1);
                size_t colour = palette + (size_t)(index < colours ? index : 0) * 4;
                b = m->data[colour], g = m->data[colour + 1], r = m->data[colour + 2];
            } else {
                size_t at = row + (size_t)x * bits / 8;
                b = m->data[at], g = m->data[at + 1], r = m->data[at + 2];
            }
            uint8_t *out = argb + ((size_t)y * width + x) * 4;
            out[0] = (uint8_t)b, out[1] = (uint8_t)g, out[2] = (uint8_t)r, out[3] = 0xFF;
        }
    }

    static uintptr_t token;
    if (!token) {
        GdiplusStartupInput input = { 1, NULL, 0, 0 };
        GdiplusStartup(&token, &input, NULL);
    }
    void *bitmap = NULL, *copy = NULL;
    if (GdipCreateBitmapFromScan0(width, height, width * 4, PIXEL_FORMAT_32BPP_RGB, argb, &bitmap) == 0) {
        GdipCloneImage(bitmap, &copy);
        GdipDisposeImage(bitmap);
    }
    free(argb);
    return copy;
}

int DeleteObject(void *object)
{
    return object && GdipDisposeImage(object) == 0;
}
