/* Stand-in for MelveVo_Camera.dll, the virtual camera driver (a DirectShow device driver that is
   not rebuilt here). It takes the frames the program sends and hands them to a viewer you can look
   at: the latest frame is written as a .bmp to the file the environment variable MELVEVO_VCAM_BMP
   names, and the camera reports a connected viewer while that variable is set. */
#include <windows.h>
#include <stdbool.h>
#include <stdlib.h>
#include <string.h>

typedef struct { int w, h; float fps; ULONGLONG lastWrite; unsigned char *file; } Camera;

/* Read on every call, so a caller can set or clear the viewer while the camera runs. */
static bool ViewerPath(wchar_t *path, DWORD size)
{
    DWORD n = GetEnvironmentVariableW(L"MELVEVO_VCAM_BMP", path, size);
    return n > 0 && n < size;
}

__declspec(dllexport) void *scCreateCamera(int w, int h, float fps)
{
    if (w <= 0 || h <= 0) return NULL;
    Camera *c = calloc(1, sizeof(Camera));
    if (!c) return NULL;
    c->w = w; c->h = h; c->fps = fps;
    int row = (w * 3 + 3) & ~3;
    c->file = malloc(54 + (size_t)row * h);
    if (!c->file) { free(c); return NULL; }
    return c;
}

__declspec(dllexport) void scDeleteCamera(void *cam)
{
    Camera *c = cam;
    if (!c) return;
    free(c->file);
    free(c);
}

static void Put32(unsigned char *p, unsigned v) { p[0] = v; p[1] = v >> 8; p[2] = v >> 16; p[3] = v >> 24; }

/* bgr: w*h*3 bytes, top-down rows without padding. */
__declspec(dllexport) void scSendFrame(void *cam, const void *bgr)
{
    Camera *c = cam;
    wchar_t path[MAX_PATH], tmp[MAX_PATH + 8];
    if (!c || !bgr || !ViewerPath(path, MAX_PATH)) return;
    /* A file on disk is a slow viewer: at most ten pictures a second, the newest one wins. */
    ULONGLONG now = GetTickCount64();
    if (c->lastWrite && now - c->lastWrite < 100) return;
    c->lastWrite = now;

    int row = (c->w * 3 + 3) & ~3, size = 54 + row * c->h;
    unsigned char *f = c->file;
    memset(f, 0, 54);
    f[0] = 'B'; f[1] = 'M'; Put32(f + 2, size); Put32(f + 10, 54);
    Put32(f + 14, 40); Put32(f + 18, c->w); Put32(f + 22, c->h);
    f[26] = 1; f[28] = 24; Put32(f + 34, row * c->h);
    /* BMP rows go bottom-up, each padded to whole 32-bit words. */
    const unsigned char *src = bgr;
    for (int y = 0; y < c->h; y++)
    {
        unsigned char *dst = f + 54 + (size_t)(c->h - 1 - y) * row;
        memcpy(dst, src + (size_t)y * c->w * 3, c->w * 3);
        memset(dst + c->w * 3, 0, row - c->w * 3);
    }

    /* Written beside the target and moved over it, so a reader never sees half a picture. */
    wcscpy(tmp, path); wcscat(tmp, L".tmp");
    HANDLE h = CreateFileW(tmp, GENERIC_WRITE, 0, NULL, CREATE_ALWAYS, FILE_ATTRIBUTE_NORMAL, NULL);
    if (h == INVALID_HANDLE_VALUE) return;
    DWORD done = 0;
    BOOL ok = WriteFile(h, f, size, &done, NULL) && done == (DWORD)size;
    CloseHandle(h);
    if (!ok || !MoveFileExW(tmp, path, MOVEFILE_REPLACE_EXISTING)) DeleteFileW(tmp);
}

__declspec(dllexport) bool scIsConnected(void *cam)
{
    wchar_t path[MAX_PATH];
    return cam && ViewerPath(path, MAX_PATH);
}
