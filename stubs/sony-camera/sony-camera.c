/* Stands in for Windows Portable Devices with one Sony camera attached.
   Wine has no WPD, so this COM in-proc server serves the four classes src/Camera/Wpd.cs creates
   (device manager, device, values, PROPVARIANT collection). Its one device answers the
   MTP-extension commands src/Camera/Ptp.cs sends with a small simulated Sony camera (PTP plus the
   SDIO operations SonyCamera.cs uses). Live view pictures are the .jpg files of the folder the
   environment variable MELVEVO_SONY_DIR names, cycled; a photo is the picture showing at the
   shutter. Build and register: stubs/sony-camera/build.sh.
   Debian's mingw has no portabledeviceapi.h, so the vtables follow the slot order of
   src/Camera/IPortableDevice.cs. */
#define COBJMACROS
#include <windows.h>
#include <objbase.h>
#include <propidl.h>
#include <wchar.h>
#include <stdio.h>
#include <stdlib.h>

static const GUID CLSID_Manager = {0x0af10cec, 0x2ecd, 0x4b92, {0x95, 0x81, 0x34, 0xf6, 0xae, 0x06, 0x37, 0xf3}};
static const GUID CLSID_DeviceFTM = {0xf7c0039a, 0x4762, 0x488a, {0xb4, 0xb3, 0x76, 0x0e, 0xf9, 0xa1, 0xba, 0x9b}};
static const GUID CLSID_Values = {0x0c15d503, 0xd017, 0x47ce, {0x90, 0x16, 0x7b, 0x3f, 0x97, 0x87, 0x21, 0xcc}};
static const GUID CLSID_PvCollection = {0x08a99e2f, 0x6d6d, 0x4b80, {0xaf, 0x5a, 0xba, 0xf2, 0xbc, 0xbe, 0x4c, 0xb9}};
static const GUID IID_Manager = {0xa1567595, 0x4c2f, 0x4574, {0xa6, 0xfa, 0xec, 0xef, 0x91, 0x7b, 0x9a, 0x40}};
static const GUID IID_Device = {0x625e2df8, 0x6392, 0x4cf0, {0x9a, 0xd1, 0x3c, 0xfa, 0x5f, 0x17, 0x77, 0x5c}};
static const GUID IID_Values = {0x6848f6f2, 0x3155, 0x4f86, {0xb6, 0xf5, 0x26, 0x3e, 0xee, 0xab, 0x31, 0x43}};
static const GUID IID_PvCollection = {0x89b2e422, 0x4f1b, 0x4316, {0xbc, 0xef, 0xa4, 0x4a, 0xfe, 0xa8, 0x3e, 0xb3}};
static const GUID IID_Unknown = {0x00000000, 0x0000, 0x0000, {0xc0, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x46}};
static const GUID IID_ClassFactory = {0x00000001, 0x0000, 0x0000, {0xc0, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x46}};
static const GUID IID_Marshal = {0x00000003, 0x0000, 0x0000, {0xc0, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x46}};
/* Property key sets of Wpd.cs: Common (command category/id, HRESULT) and the MTP extension. */
static const GUID Common = {0xF0422A9C, 0x5DC8, 0x4440, {0xB5, 0xBD, 0x5D, 0xF2, 0x88, 0x35, 0x65, 0x8A}};
static const GUID MtpExt = {0x4D545058, 0x1A2E, 0x4106, {0xA3, 0x57, 0x77, 0x1E, 0x08, 0x19, 0xFC, 0x56}};
enum { K_CATEGORY = 1001, K_COMMAND = 1002, K_HRESULT = 1003 };
enum { K_OPCODE = 1001, K_PARAMS = 1002, K_RESPCODE = 1003, K_CONTEXT = 1006, K_TOTAL = 1007,
       K_TOREAD = 1008, K_READ = 1009, K_TOWRITE = 1010, K_WRITTEN = 1011, K_DATA = 1012, K_OPTIMAL = 1013 };
enum { CMD_SEND = 12, CMD_START_READ = 13, CMD_START_WRITE = 14, CMD_READ = 15, CMD_WRITE = 16, CMD_END = 17 };

#define E_NOT_FOUND HRESULT_FROM_WIN32(ERROR_NOT_FOUND)
#define E_DEVICE_NOT_OPEN ((HRESULT)0x80042002)
#define E_DEVICE_ALREADY_OPEN ((HRESULT)0x80042003)

/* The one attached camera, as the manager lists it. */
static const WCHAR DEV_ID[] = L"\\\\?\\usb#vid_054c&pid_0e6f#00000000d0a1b2c3#{6ac27878-a6fa-4155-ba85-f98f491d4f33}";
static const WCHAR DEV_NAME[] = L"ZV-E10";
static const WCHAR DEV_MAKER[] = L"Sony Corporation";
static const WCHAR DEV_FIRMWARE[] = L"2.01";

static CRITICAL_SECTION cs;   /* camera state: the web routes and the live view thread call at once */

/* ---- COM object heads ---- */

typedef struct Head Head;
struct Head { void **vt; LONG ref; const GUID *iid; void (*destroy)(Head *); IUnknown *ftm; };

static HRESULT STDMETHODCALLTYPE obj_qi(Head *o, REFIID riid, void **pp)
{
    if (IsEqualGUID(riid, &IID_Unknown) || IsEqualGUID(riid, o->iid))
    {
        *pp = o;
        InterlockedIncrement(&o->ref);
        return S_OK;
    }
    /* The device is free-threaded like the real one, so .NET may call it from any apartment. */
    if (o->ftm && IsEqualGUID(riid, &IID_Marshal)) return IUnknown_QueryInterface(o->ftm, riid, pp);
    *pp = NULL;
    return E_NOINTERFACE;
}
static ULONG STDMETHODCALLTYPE obj_addref(Head *o) { return InterlockedIncrement(&o->ref); }
static ULONG STDMETHODCALLTYPE obj_release(Head *o)
{
    LONG r = InterlockedDecrement(&o->ref);
    if (r == 0) o->destroy(o);
    return r;
}
static HRESULT STDMETHODCALLTYPE notimpl(void) { return E_NOTIMPL; }

static void *new_obj(size_t size, void **vt, const GUID *iid, void (*destroy)(Head *))
{
    Head *o = calloc(1, size);
    o->vt = vt; o->ref = 1; o->iid = iid; o->destroy = destroy;
    return o;
}

/* ---- PROPVARIANT collection ---- */

typedef struct { Head h; ULONG n, cap; PROPVARIANT *v; } PvColl;

static void pv_destroy(Head *h)
{
    PvColl *o = (PvColl *)h;
    for (ULONG i = 0; i < o->n; i++) PropVariantClear(&o->v[i]);
    free(o->v); free(o);
}
static HRESULT STDMETHODCALLTYPE pv_count(PvColl *o, DWORD *c) { *c = o->n; return S_OK; }
static HRESULT STDMETHODCALLTYPE pv_at(PvColl *o, DWORD i, PROPVARIANT *v)
{
    if (i >= o->n) return E_INVALIDARG;
    return PropVariantCopy(v, &o->v[i]);
}
static HRESULT STDMETHODCALLTYPE pv_add(PvColl *o, const PROPVARIANT *v)
{
    if (o->n == o->cap) { o->cap = o->cap * 2 + 4; o->v = realloc(o->v, o->cap * sizeof *o->v); }
    PropVariantInit(&o->v[o->n]);
    HRESULT hr = PropVariantCopy(&o->v[o->n], v);
    if (SUCCEEDED(hr)) o->n++;
    return hr;
}
static void *pv_vt[] = { obj_qi, obj_addref, obj_release,
    pv_count, pv_at, pv_add, notimpl /* GetType */, notimpl /* ChangeType */, notimpl /* Clear */, notimpl /* RemoveAt */ };

/* ---- Values: a store keyed by PROPERTYKEY ---- */

typedef struct { PROPERTYKEY k; PROPVARIANT v; } Entry;
typedef struct { Head h; ULONG n, cap; Entry *e; } Values;

static void values_destroy(Head *h)
{
    Values *o = (Values *)h;
    for (ULONG i = 0; i < o->n; i++) PropVariantClear(&o->e[i].v);
    free(o->e); free(o);
}
static PROPVARIANT *find(Values *o, const PROPERTYKEY *k)
{
    for (ULONG i = 0; i < o->n; i++)
        if (o->e[i].k.pid == k->pid && IsEqualGUID(&o->e[i].k.fmtid, &k->fmtid)) return &o->e[i].v;
    return NULL;
}
static HRESULT put(Values *o, const PROPERTYKEY *k, const PROPVARIANT *v)
{
    PROPVARIANT *d = find(o, k);
    if (d) PropVariantClear(d);
    else
    {
        if (o->n == o->cap) { o->cap = o->cap * 2 + 8; o->e = realloc(o->e, o->cap * sizeof *o->e); }
        o->e[o->n].k = *k;
        d = &o->e[o->n++].v;
        PropVariantInit(d);
    }
    return PropVariantCopy(d, v);
}
/* The stored value of key k when it has type vt; a missing key answers ERROR_NOT_FOUND as WPD does. */
static HRESULT get(Values *o, const PROPERTYKEY *k, VARTYPE vt, PROPVARIANT **v)
{
    *v = find(o, k);
    if (!*v) return E_NOT_FOUND;
    return (*v)->vt == vt ? S_OK : DISP_E_TYPEMISMATCH;
}

static HRESULT STDMETHODCALLTYPE v_set_str(Values *o, const PROPERTYKEY *k, LPCWSTR s)
{
    PROPVARIANT v = { .vt = VT_LPWSTR };
    v.pwszVal = (LPWSTR)s;
    return put(o, k, &v);
}
static HRESULT STDMETHODCALLTYPE v_get_str(Values *o, const PROPERTYKEY *k, LPWSTR *s)
{
    PROPVARIANT *v;
    HRESULT hr = get(o, k, VT_LPWSTR, &v);
    if (FAILED(hr)) return hr;
    size_t n = (wcslen(v->pwszVal) + 1) * sizeof(WCHAR);
    *s = CoTaskMemAlloc(n);
    memcpy(*s, v->pwszVal, n);
    return S_OK;
}
static HRESULT STDMETHODCALLTYPE v_set_u4(Values *o, const PROPERTYKEY *k, DWORD x)
{
    PROPVARIANT v = { .vt = VT_UI4 };
    v.ulVal = x;
    return put(o, k, &v);
}
static HRESULT STDMETHODCALLTYPE v_get_u4(Values *o, const PROPERTYKEY *k, DWORD *x)
{
    PROPVARIANT *v;
    HRESULT hr = get(o, k, VT_UI4, &v);
    if (SUCCEEDED(hr)) *x = v->ulVal;
    return hr;
}
static HRESULT STDMETHODCALLTYPE v_set_u8(Values *o, const PROPERTYKEY *k, ULONGLONG x)
{
    PROPVARIANT v = { .vt = VT_UI8 };
    v.uhVal.QuadPart = x;
    return put(o, k, &v);
}
static HRESULT STDMETHODCALLTYPE v_get_u8(Values *o, const PROPERTYKEY *k, ULONGLONG *x)
{
    PROPVARIANT *v;
    HRESULT hr = get(o, k, VT_UI8, &v);
    if (SUCCEEDED(hr)) *x = v->uhVal.QuadPart;
    return hr;
}
static HRESULT STDMETHODCALLTYPE v_set_err(Values *o, const PROPERTYKEY *k, HRESULT x)
{
    PROPVARIANT v = { .vt = VT_ERROR };
    v.scode = x;
    return put(o, k, &v);
}
static HRESULT STDMETHODCALLTYPE v_get_err(Values *o, const PROPERTYKEY *k, HRESULT *x)
{
    PROPVARIANT *v;
    HRESULT hr = get(o, k, VT_ERROR, &v);
    if (SUCCEEDED(hr)) *x = v->scode;
    return hr;
}
static HRESULT STDMETHODCALLTYPE v_set_guid(Values *o, const PROPERTYKEY *k, const GUID *g)
{
    PROPVARIANT v = { .vt = VT_CLSID };
    v.puuid = (GUID *)g;
    return put(o, k, &v);
}
static HRESULT STDMETHODCALLTYPE v_get_guid(Values *o, const PROPERTYKEY *k, GUID *g)
{
    PROPVARIANT *v;
    HRESULT hr = get(o, k, VT_CLSID, &v);
    if (SUCCEEDED(hr)) *g = *v->puuid;
    return hr;
}
static HRESULT STDMETHODCALLTYPE v_set_buf(Values *o, const PROPERTYKEY *k, const BYTE *b, DWORD n)
{
    PROPVARIANT v = { .vt = VT_VECTOR | VT_UI1 };
    v.caub.cElems = n;
    v.caub.pElems = (BYTE *)b;
    return put(o, k, &v);
}
/* The caller owns the returned copy (Ptp.Read frees it with CoTaskMemFree). */
static HRESULT STDMETHODCALLTYPE v_get_buf(Values *o, const PROPERTYKEY *k, BYTE **b, DWORD *n)
{
    PROPVARIANT *v;
    HRESULT hr = get(o, k, VT_VECTOR | VT_UI1, &v);
    if (FAILED(hr)) return hr;
    *n = v->caub.cElems;
    *b = CoTaskMemAlloc(*n ? *n : 1);
    memcpy(*b, v->caub.pElems, *n);
    return S_OK;
}
static HRESULT STDMETHODCALLTYPE v_set_pvc(Values *o, const PROPERTYKEY *k, IUnknown *c)
{
    PROPVARIANT v = { .vt = VT_UNKNOWN };
    v.punkVal = c;
    return put(o, k, &v);
}
static HRESULT STDMETHODCALLTYPE v_get_pvc(Values *o, const PROPERTYKEY *k, void **c)
{
    PROPVARIANT *v;
    HRESULT hr = get(o, k, VT_UNKNOWN, &v);
    if (FAILED(hr)) return hr;
    return IUnknown_QueryInterface(v->punkVal, &IID_PvCollection, c);
}
static void *values_vt[] = { obj_qi, obj_addref, obj_release,
    notimpl /* GetCount */, notimpl /* GetAt */, notimpl /* SetValue */, notimpl /* GetValue */,
    v_set_str, v_get_str, v_set_u4, v_get_u4,
    notimpl /* SetSignedIntegerValue */, notimpl /* GetSignedIntegerValue */,
    v_set_u8, v_get_u8,
    notimpl /* SetSignedLargeIntegerValue */, notimpl /* GetSignedLargeIntegerValue */,
    notimpl /* SetFloatValue */, notimpl /* GetFloatValue */,
    v_set_err, v_get_err,
    notimpl /* SetKeyValue */, notimpl /* GetKeyValue */, notimpl /* SetBoolValue */, notimpl /* GetBoolValue */,
    notimpl /* SetIUnknownValue */, notimpl /* GetIUnknownValue */,
    v_set_guid, v_get_guid, v_set_buf, v_get_buf,
    notimpl /* SetIPortableDeviceValuesValue */, notimpl /* GetIPortableDeviceValuesValue */,
    v_set_pvc, v_get_pvc };

static Values *new_values(void) { return new_obj(sizeof(Values), values_vt, &IID_Values, values_destroy); }
static PROPERTYKEY key(const GUID *g, DWORD pid) { PROPERTYKEY k = { *g, pid }; return k; }

/* ---- Device manager ---- */

static HRESULT STDMETHODCALLTYPE m_devices(Head *o, LPWSTR *ids, DWORD *count)
{
    if (ids && *count >= 1)
    {
        ids[0] = CoTaskMemAlloc(sizeof DEV_ID);
        memcpy(ids[0], DEV_ID, sizeof DEV_ID);
    }
    *count = 1;
    return S_OK;
}
static HRESULT STDMETHODCALLTYPE m_refresh(Head *o) { return S_OK; }
/* A null buffer asks for the length in characters, terminator included. */
static HRESULT text(LPCWSTR id, WCHAR *buf, DWORD *len, const WCHAR *s)
{
    if (!id || _wcsicmp(id, DEV_ID)) return E_NOT_FOUND;
    DWORD need = wcslen(s) + 1;
    if (buf && *len < need) { *len = need; return HRESULT_FROM_WIN32(ERROR_INSUFFICIENT_BUFFER); }
    if (buf) memcpy(buf, s, need * sizeof(WCHAR));
    *len = need;
    return S_OK;
}
static HRESULT STDMETHODCALLTYPE m_name(Head *o, LPCWSTR id, WCHAR *b, DWORD *n) { return text(id, b, n, DEV_NAME); }
static HRESULT STDMETHODCALLTYPE m_desc(Head *o, LPCWSTR id, WCHAR *b, DWORD *n) { return text(id, b, n, DEV_NAME); }
static HRESULT STDMETHODCALLTYPE m_maker(Head *o, LPCWSTR id, WCHAR *b, DWORD *n) { return text(id, b, n, DEV_MAKER); }
static void *manager_vt[] = { obj_qi, obj_addref, obj_release,
    m_devices, m_refresh, m_name, m_desc, m_maker, notimpl /* GetDeviceProperty */, notimpl /* GetPrivateDevices */ };
static void plain_destroy(Head *h) { free(h); }

/* ---- The simulated camera ---- */

typedef struct { BYTE *p; DWORD n, cap; } Buf;
static void put_bytes(Buf *b, const void *s, DWORD n)
{
    if (b->n + n > b->cap) { b->cap = (b->n + n) * 2 + 64; b->p = realloc(b->p, b->cap); }
    memcpy(b->p + b->n, s, n);
    b->n += n;
}
static void put16(Buf *b, WORD v) { put_bytes(b, &v, 2); }
static void put32(Buf *b, DWORD v) { put_bytes(b, &v, 4); }
static void put64(Buf *b, ULONGLONG v) { put_bytes(b, &v, 8); }
/* PTP string: a count of UTF-16 units with the terminator, 0 for an empty string. */
static void put_str(Buf *b, const WCHAR *s)
{
    BYTE n = s[0] ? wcslen(s) + 1 : 0;
    put_bytes(b, &n, 1);
    put_bytes(b, s, n * 2);
}
static void put_codes(Buf *b, const WORD *c, DWORD n) { put32(b, n); put_bytes(b, c, n * 2); }
/* PTP datatypes 1-8: INT8, UINT8, INT16, UINT16, INT32, UINT32, INT64, UINT64. */
static DWORD type_size(WORD t) { return t <= 2 ? 1 : t <= 4 ? 2 : t <= 6 ? 4 : 8; }
static void put_val(Buf *b, WORD t, LONGLONG v) { put_bytes(b, &v, type_size(t)); }
static LONGLONG get_val(const BYTE *d, DWORD n)
{
    /* Read as signed by size: control values (zoom, steps) are signed, property values fit anyway. */
    switch (n)
    {
    case 1: return (signed char)d[0];
    case 2: return *(const short *)d;
    case 4: return *(const int *)d;
    default: return *(const LONGLONG *)d;
    }
}

enum { RC_OK = 0x2001, RC_GENERAL = 0x2002, RC_NO_SESSION = 0x2003, RC_OP_UNSUPPORTED = 0x2005,
       RC_BAD_HANDLE = 0x2009, RC_PROP_UNSUPPORTED = 0x200A, RC_ACCESS_DENIED = 0x200F,
       RC_BAD_PROP_FORMAT = 0x201B, RC_BAD_PROP_VALUE = 0x201C, RC_BAD_PARAMETER = 0x201D };
enum { OP_DEVICE_INFO = 0x1001, OP_OBJECT_INFO = 0x1008, OP_OBJECT = 0x1009,
       SDIO_CONNECT = 0x9201, SDIO_EXT_INFO = 0x9202, SDIO_SET = 0x9205, SDIO_CONTROL = 0x9207, SDIO_ALL_PROPS = 0x9209 };
enum { LIVE_VIEW = 0xFFFFC002, CAPTURED = 0xFFFFC001 };
enum { BTN_HALF = 0xD2C1, BTN_SHUTTER = 0xD2C2, BTN_MOVIE = 0xD2C8, MOVIE_ZOOM = 0xD2DD, FIELD_OF_VIEW = 0xD247,
       APERTURE = 0x5007, ZOOM = 0xD215, RECORDING = 0xD21D };
enum { FORM_NONE, FORM_RANGE, FORM_ENUM };

typedef struct
{
    WORD code, type; BYTE settable; LONGLONG factory, cur;
    BYTE form; const LONGLONG *vals; int nvals; LONGLONG min, max, step;
} Prop;
#define SH(den) (0x10000 | (den))   /* shutter 1/den: numerator high word, denominator low word */
static const LONGLONG modes[] = { 1, 2, 3, 4, 0x8000, 0x8001, 0x8050, 0x8051, 0x8052, 0x8053, 0x8054 };
static const LONGLONG isos[] = { 0xFFFFFF, 100, 125, 160, 200, 250, 320, 400, 500, 640, 800, 1000, 1250, 1600, 2000, 2500, 3200, 6400, 12800 };
static const LONGLONG shutters[] = { SH(25), SH(30), SH(50), SH(60), SH(100), SH(125), SH(250), SH(500), SH(1000), SH(2000) };
static const LONGLONG apertures[] = { 350, 400, 450, 500, 560, 630, 710, 800, 900, 1000, 1100, 1300, 1600, 2000, 2200 };
static const LONGLONG comps[] = { -3000, -2700, -2300, -2000, -1700, -1300, -1000, -700, -300, 0, 300, 700, 1000, 1300, 1700, 2000, 2300, 2700, 3000 };
static const LONGLONG wbs[] = { 2, 4, 0x8011, 0x8010, 6, 0x8001, 0x8002, 0x8003, 0x8004, 7, 0x8012, 0x8020, 0x8021, 0x8022 };
static const LONGLONG focus[] = { 2, 0x8005, 0x8004, 0x8006, 1 };
static const LONGLONG fovs[] = { 0, 1 };
#define ENUM(a) FORM_ENUM, a, sizeof a / sizeof *a
static Prop props[] = {
    { 0xD218, 1, 0, 76, 76 },                     /* battery % (INT8) */
    { 0x500E, 4, 1, 0x8050, 0x8050, ENUM(modes) },  /* exposure mode */
    { 0xD226, 6, 1, 800, 800, ENUM(isos) },
    { 0xD229, 6, 1, SH(60), SH(60), ENUM(shutters) },
    { APERTURE, 4, 1, 400, 400, ENUM(apertures) },
    { 0xD224, 3, 1, 0, 0, ENUM(comps) },           /* exposure comp, 1/1000 EV */
    { 0x5005, 4, 1, 4, 4, ENUM(wbs) },
    { 0xD20F, 4, 1, 5500, 5500, FORM_RANGE, NULL, 0, 2500, 9900, 100 },  /* colour temp K */
    { 0x500A, 4, 1, 2, 2, ENUM(focus) },
    { FIELD_OF_VIEW, 2, 1, 1, 1, ENUM(fovs) },
    { ZOOM, 4, 0, 0, 0 },                          /* zoom position 0-100, driven by MOVIE_ZOOM */
    { RECORDING, 2, 0, 0, 0 },                     /* 1 while a movie records (movie button) */
    { 0xD221, 2, 0, 1, 1 },                        /* live view available */
};
#define NPROPS (sizeof props / sizeof *props)
static const WORD controls[] = { BTN_HALF, BTN_SHUTTER, BTN_MOVIE, MOVIE_ZOOM, FIELD_OF_VIEW };
static const WORD operations[] = { OP_DEVICE_INFO, OP_OBJECT_INFO, OP_OBJECT, SDIO_CONNECT, SDIO_EXT_INFO,
                                   SDIO_SET, SDIO_CONTROL, SDIO_ALL_PROPS };

static LONGLONG zoom_milli, zoom_speed;   /* position in 1/1000, speed in positions per 100 ms */
static ULONGLONG zoom_tick;
static WCHAR live_path[MAX_PATH];         /* the picture live view showed last */
static ULONG live_index;
static BYTE *photo; static DWORD photo_len; static WCHAR photo_name[16];
static ULONG photo_count;

static Prop *prop(WORD code)
{
    for (DWORD i = 0; i < NPROPS; i++) if (props[i].code == code) return &props[i];
    return NULL;
}
static int allowed(const Prop *p, LONGLONG v)
{
    if (p->form == FORM_RANGE) return v >= p->min && v <= p->max && (v - p->min) % p->step == 0;
    for (int i = 0; i < p->nvals; i++) if (p->vals[i] == v) return 1;
    return 0;
}
/* The zoom moves while driven; its position is brought up to date whenever it is read or redriven. */
static void zoom_update(void)
{
    ULONGLONG now = GetTickCount64();
    zoom_milli += zoom_speed * 10 * (LONGLONG)(now - zoom_tick);
    if (zoom_milli < 0) zoom_milli = 0;
    if (zoom_milli > 100000) zoom_milli = 100000;
    zoom_tick = now;
    prop(ZOOM)->cur = zoom_milli / 1000;
}

static int cmp_names(const void *a, const void *b) { return _wcsicmp(*(WCHAR *const *)a, *(WCHAR *const *)b); }
/* The next picture of MELVEVO_SONY_DIR in name order, read each time so a test can change the folder. */
static BOOL next_picture(WCHAR *path)
{
    WCHAR dir[MAX_PATH], pat[MAX_PATH + 8];
    DWORD n = GetEnvironmentVariableW(L"MELVEVO_SONY_DIR", dir, MAX_PATH);
    if (n == 0 || n >= MAX_PATH) return FALSE;
    swprintf(pat, MAX_PATH + 8, L"%ls\\*.jpg", dir);
    WIN32_FIND_DATAW fd;
    HANDLE h = FindFirstFileW(pat, &fd);
    if (h == INVALID_HANDLE_VALUE) return FALSE;
    WCHAR **names = NULL; int count = 0;
    do
    {
        if (fd.dwFileAttributes & FILE_ATTRIBUTE_DIRECTORY) continue;
        names = realloc(names, (count + 1) * sizeof *names);
        names[count++] = _wcsdup(fd.cFileName);
    } while (FindNextFileW(h, &fd));
    FindClose(h);
    if (count) qsort(names, count, sizeof *names, cmp_names);
    if (count) swprintf(path, MAX_PATH, L"%ls\\%ls", dir, names[live_index++ % count]);
    for (int i = 0; i < count; i++) free(names[i]);
    free(names);
    return count > 0;
}
static BYTE *read_file(const WCHAR *path, DWORD *len)
{
    HANDLE f = CreateFileW(path, GENERIC_READ, FILE_SHARE_READ | FILE_SHARE_WRITE, NULL, OPEN_EXISTING, 0, NULL);
    if (f == INVALID_HANDLE_VALUE) return NULL;
    DWORD size = GetFileSize(f, NULL), got = 0;
    BYTE *d = malloc(size ? size : 1);
    if (!ReadFile(f, d, size, &got, NULL) || got != size) { free(d); d = NULL; }
    CloseHandle(f);
    *len = size;
    return d;
}
/* Shutter: the photo is the picture live view shows at that moment. */
static void take_photo(void)
{
    WCHAR path[MAX_PATH];
    if (live_path[0]) wcscpy(path, live_path);
    else if (!next_picture(path)) return;
    DWORD len;
    BYTE *d = read_file(path, &len);
    if (!d) return;
    free(photo);
    photo = d; photo_len = len;
    swprintf(photo_name, 16, L"DSC%05lu.JPG", ++photo_count);
}

static DWORD set_prop(WORD code, const BYTE *d, DWORD n)
{
    Prop *p = prop(code);
    if (!p) return RC_PROP_UNSUPPORTED;
    if (!p->settable) return RC_ACCESS_DENIED;
    /* The aperture is a stepper: a one-byte value moves it that many allowed stops. */
    if (code == APERTURE && n == 1)
    {
        int i = 0;
        while (i < p->nvals && p->vals[i] != p->cur) i++;
        int j = i + (signed char)d[0];
        if (i == p->nvals || j < 0 || j >= p->nvals) return RC_BAD_PROP_VALUE;
        p->cur = p->vals[j];
        return RC_OK;
    }
    if (n != type_size(p->type)) return RC_BAD_PROP_FORMAT;
    LONGLONG v = get_val(d, n);
    if (p->type % 2 == 0) v &= n == 8 ? -1LL : (1LL << (n * 8)) - 1;  /* unsigned types */
    if (!allowed(p, v)) return RC_BAD_PROP_VALUE;
    p->cur = v;
    return RC_OK;
}

/* Buttons take 2 = down, 1 = up. */
static DWORD control(WORD code, const BYTE *d, DWORD n)
{
    if (n == 0 || n > 8) return RC_BAD_PROP_FORMAT;
    LONGLONG v = get_val(d, n);
    switch (code)
    {
    case BTN_HALF: return v == 1 || v == 2 ? RC_OK : RC_BAD_PARAMETER;
    case BTN_SHUTTER:
        if (v != 1 && v != 2) return RC_BAD_PARAMETER;
        if (v == 2) take_photo();
        return RC_OK;
    case BTN_MOVIE:
        if (v != 1 && v != 2) return RC_BAD_PARAMETER;
        if (v == 2) prop(RECORDING)->cur ^= 1;
        return RC_OK;
    case MOVIE_ZOOM:
        /* Signed speed: above 0 towards tele, below towards wide, 0 stops. */
        zoom_update();
        zoom_speed = v;
        return RC_OK;
    case FIELD_OF_VIEW:
        if (!allowed(prop(code), v)) return RC_BAD_PROP_VALUE;
        prop(code)->cur = v;
        return RC_OK;
    case APERTURE: return set_prop(code, d, n);
    }
    return RC_PROP_UNSUPPORTED;
}

typedef struct { int phase; } Session;

/* Carries out one PTP operation: data in (writes) or out (reads), answering the response code. */
static DWORD run(Session *s, WORD op, const DWORD *prm, DWORD np, const BYTE *in, DWORD inlen, Buf *out)
{
    DWORD p0 = np ? prm[0] : 0;
    if ((op == SDIO_EXT_INFO && s->phase < 2) || ((op == SDIO_SET || op == SDIO_CONTROL || op == SDIO_ALL_PROPS) && s->phase < 3))
        return RC_NO_SESSION;
    switch (op)
    {
    case OP_DEVICE_INFO:
        put16(out, 100); put32(out, 0x11); put16(out, 100); put_str(out, L"");
        put16(out, 0);
        put_codes(out, operations, sizeof operations / sizeof *operations);
        put32(out, 0); put32(out, 0);                 /* events, standard properties */
        put32(out, 1); put16(out, 0x3801);            /* capture formats: JPEG */
        put32(out, 1); put16(out, 0x3801);            /* image formats */
        put_str(out, DEV_MAKER); put_str(out, DEV_NAME); put_str(out, DEV_FIRMWARE); put_str(out, L"00000000D0A1B2C3");
        return RC_OK;
    case SDIO_CONNECT:
        /* Phases 1, 2, 3 in order; 1 starts over. */
        if (p0 == 1 || (p0 == (DWORD)s->phase + 1 && p0 <= 3)) { s->phase = p0; return RC_OK; }
        return RC_BAD_PARAMETER;
    case SDIO_EXT_INFO:
    {
        WORD codes[NPROPS];
        for (DWORD i = 0; i < NPROPS; i++) codes[i] = props[i].code;
        put16(out, 0xC8);
        put_codes(out, codes, NPROPS);
        put_codes(out, controls, sizeof controls / sizeof *controls);
        return RC_OK;
    }
    case SDIO_ALL_PROPS:
        zoom_update();
        put64(out, NPROPS);
        for (DWORD i = 0; i < NPROPS; i++)
        {
            Prop *p = &props[i];
            put16(out, p->code); put16(out, p->type);
            BYTE flags[2] = { p->settable, 1 };       /* get/set, enabled */
            put_bytes(out, flags, 2);
            put_val(out, p->type, p->factory); put_val(out, p->type, p->cur);
            put_bytes(out, &p->form, 1);
            if (p->form == FORM_RANGE) { put_val(out, p->type, p->min); put_val(out, p->type, p->max); put_val(out, p->type, p->step); }
            if (p->form == FORM_ENUM)
            {
                put16(out, p->nvals);
                for (int k = 0; k < p->nvals; k++) put_val(out, p->type, p->vals[k]);
            }
        }
        return RC_OK;
    case SDIO_SET: return set_prop(p0, in, inlen);
    case SDIO_CONTROL: return control(p0, in, inlen);
    case OP_OBJECT:
        if (p0 == LIVE_VIEW)
        {
            /* Live view data: offset of the JPEG, its size, then the JPEG. No picture: busy. */
            WCHAR path[MAX_PATH];
            DWORD len;
            BYTE *d = next_picture(path) ? read_file(path, &len) : NULL;
            if (!d) return 0x2019;
            wcscpy(live_path, path);
            put32(out, 16); put32(out, len); put32(out, 0); put32(out, 0);
            put_bytes(out, d, len);
            free(d);
            return RC_OK;
        }
        if (p0 == CAPTURED && photo)
        {
            /* Handing the photo over empties the camera's buffer. */
            put_bytes(out, photo, photo_len);
            free(photo); photo = NULL;
            return RC_OK;
        }
        return RC_BAD_HANDLE;
    case OP_OBJECT_INFO:
    {
        if (p0 != CAPTURED || !photo) return RC_BAD_HANDLE;
        SYSTEMTIME t;
        WCHAR date[20];
        GetLocalTime(&t);
        swprintf(date, 20, L"%04u%02u%02uT%02u%02u%02u", t.wYear, t.wMonth, t.wDay, t.wHour, t.wMinute, t.wSecond);
        put32(out, 0x00010001); put16(out, 0x3801); put16(out, 0); put32(out, photo_len);
        put16(out, 0); put32(out, 0);                          /* thumbnail format, size */
        for (int i = 0; i < 5; i++) put32(out, 0);             /* thumb w/h, image w/h, bit depth */
        put32(out, 0); put16(out, 0); put32(out, 0); put32(out, 0);  /* parent, association, sequence */
        put_str(out, photo_name); put_str(out, date); put_str(out, date); put_str(out, L"");
        return RC_OK;
    }
    }
    return RC_OP_UNSUPPORTED;
}

/* ---- Device ---- */

typedef struct Transfer Transfer;
struct Transfer { Transfer *next; WCHAR name[16]; WORD op; DWORD prm[5], np; BOOL write; Buf data; DWORD pos, resp; };
typedef struct { Head h; BOOL open; Session s; Transfer *transfers; ULONG next_id; } Device;

static void drop_transfers(Device *d)
{
    while (d->transfers) { Transfer *t = d->transfers; d->transfers = t->next; free(t->data.p); free(t); }
}
static void device_destroy(Head *h)
{
    Device *d = (Device *)h;
    drop_transfers(d);
    if (h->ftm) IUnknown_Release(h->ftm);
    free(d);
}
static HRESULT STDMETHODCALLTYPE d_open(Device *d, LPCWSTR id, IUnknown *client)
{
    if (!id || _wcsicmp(id, DEV_ID)) return HRESULT_FROM_WIN32(ERROR_FILE_NOT_FOUND);
    if (d->open) return E_DEVICE_ALREADY_OPEN;
    d->open = TRUE;
    d->s.phase = 0;
    return S_OK;
}
static HRESULT STDMETHODCALLTYPE d_close(Device *d)
{
    EnterCriticalSection(&cs);
    drop_transfers(d);
    d->open = FALSE;
    LeaveCriticalSection(&cs);
    return S_OK;
}

/* Parameter sets come from this DLL's own values objects (Wpd.NewValues, Wpd.Params). */
static Values *as_values(void *p) { return p && ((Head *)p)->vt == values_vt ? p : NULL; }

static HRESULT read_op(Values *p, WORD *op, DWORD *prm, DWORD *np)
{
    PROPERTYKEY k = key(&MtpExt, K_OPCODE);
    DWORD v;
    HRESULT hr = v_get_u4(p, &k, &v);
    if (FAILED(hr)) return hr;
    *op = v;
    *np = 0;
    k = key(&MtpExt, K_PARAMS);
    PROPVARIANT *pv;
    if (FAILED(get(p, &k, VT_UNKNOWN, &pv))) return S_OK;   /* no parameters */
    PvColl *c = (PvColl *)pv->punkVal;
    if (c->h.vt != pv_vt) return E_INVALIDARG;
    for (ULONG i = 0; i < c->n && i < 5; i++) prm[(*np)++] = c->v[i].ulVal;
    return S_OK;
}
static Transfer *find_transfer(Device *d, Values *p)
{
    PROPERTYKEY k = key(&MtpExt, K_CONTEXT);
    PROPVARIANT *v;
    if (FAILED(get(p, &k, VT_LPWSTR, &v))) return NULL;
    for (Transfer *t = d->transfers; t; t = t->next) if (!wcscmp(t->name, v->pwszVal)) return t;
    return NULL;
}

/* The MTP extension commands: a request without data, or a read/write transfer under a context
   (start, data in chunks, end). Failures of the command itself go in the results' HRESULT. */
static HRESULT command(Device *d, Values *p, Values *r)
{
    PROPERTYKEY k = key(&Common, K_CATEGORY);
    GUID cat;
    DWORD cmd;
    if (FAILED(v_get_guid(p, &k, &cat)) || !IsEqualGUID(&cat, &MtpExt)) return E_NOTIMPL;
    k = key(&Common, K_COMMAND);
    HRESULT hr = v_get_u4(p, &k, &cmd);
    if (FAILED(hr)) return hr;

    if (cmd == CMD_SEND || cmd == CMD_START_READ || cmd == CMD_START_WRITE)
    {
        Transfer *t = calloc(1, sizeof *t);
        hr = read_op(p, &t->op, t->prm, &t->np);
        if (FAILED(hr)) { free(t); return hr; }
        if (cmd == CMD_SEND)
        {
            DWORD rc = run(&d->s, t->op, t->prm, t->np, NULL, 0, &t->data);
            free(t->data.p); free(t);
            k = key(&MtpExt, K_RESPCODE); v_set_u4(r, &k, rc);
            return S_OK;
        }
        t->write = cmd == CMD_START_WRITE;
        /* A read runs now and keeps its data for the chunks; a write runs at the end. */
        if (!t->write) t->resp = run(&d->s, t->op, t->prm, t->np, NULL, 0, &t->data);
        swprintf(t->name, 16, L"%lu", ++d->next_id);
        t->next = d->transfers; d->transfers = t;
        k = key(&MtpExt, K_CONTEXT); v_set_str(r, &k, t->name);
        if (!t->write)
        {
            k = key(&MtpExt, K_TOTAL); v_set_u8(r, &k, t->data.n);
            k = key(&MtpExt, K_OPTIMAL); v_set_u4(r, &k, 256 * 1024);
        }
        return S_OK;
    }

    Transfer *t = find_transfer(d, p);
    if (!t) return E_INVALIDARG;
    if (cmd == CMD_READ)
    {
        DWORD want;
        k = key(&MtpExt, K_TOREAD);
        if (t->write || FAILED(v_get_u4(p, &k, &want))) return E_INVALIDARG;
        DWORD n = min(want, t->data.n - t->pos);
        k = key(&MtpExt, K_READ); v_set_u4(r, &k, n);
        k = key(&MtpExt, K_DATA); v_set_buf(r, &k, t->data.p + t->pos, n);
        t->pos += n;
        return S_OK;
    }
    if (cmd == CMD_WRITE)
    {
        PROPVARIANT *v;
        k = key(&MtpExt, K_DATA);
        if (!t->write || FAILED(get(p, &k, VT_VECTOR | VT_UI1, &v))) return E_INVALIDARG;
        put_bytes(&t->data, v->caub.pElems, v->caub.cElems);
        k = key(&MtpExt, K_WRITTEN); v_set_u4(r, &k, v->caub.cElems);
        return S_OK;
    }
    if (cmd == CMD_END)
    {
        if (t->write) t->resp = run(&d->s, t->op, t->prm, t->np, t->data.p, t->data.n, &(Buf){0});
        k = key(&MtpExt, K_RESPCODE); v_set_u4(r, &k, t->resp);
        for (Transfer **q = &d->transfers; *q; q = &(*q)->next)
            if (*q == t) { *q = t->next; break; }
        free(t->data.p); free(t);
        return S_OK;
    }
    return E_NOTIMPL;
}
static HRESULT STDMETHODCALLTYPE d_send(Device *d, DWORD flags, void *params, void **results)
{
    Values *p = as_values(params);
    if (!p) return E_INVALIDARG;
    EnterCriticalSection(&cs);
    HRESULT hr = d->open ? S_OK : E_DEVICE_NOT_OPEN;
    Values *r = NULL;
    if (SUCCEEDED(hr))
    {
        r = new_values();
        PROPERTYKEY k = key(&Common, K_HRESULT);
        v_set_err(r, &k, command(d, p, r));
    }
    LeaveCriticalSection(&cs);
    *results = r;
    return hr;
}
static void *device_vt[] = { obj_qi, obj_addref, obj_release,
    d_open, d_send, notimpl /* Content */, notimpl /* Capabilities */, notimpl /* Cancel */, d_close };

/* ---- Class factory and exports ---- */

typedef struct { void **vt; const GUID *clsid; } Factory;
static HRESULT STDMETHODCALLTYPE f_qi(Factory *f, REFIID riid, void **pp)
{
    if (IsEqualGUID(riid, &IID_Unknown) || IsEqualGUID(riid, &IID_ClassFactory)) { *pp = f; return S_OK; }
    *pp = NULL;
    return E_NOINTERFACE;
}
static ULONG STDMETHODCALLTYPE f_ref(Factory *f) { return 1; }
static HRESULT STDMETHODCALLTYPE f_create(Factory *f, IUnknown *outer, REFIID riid, void **pp)
{
    *pp = NULL;
    if (outer) return CLASS_E_NOAGGREGATION;
    Head *o;
    if (f->clsid == &CLSID_Manager) o = new_obj(sizeof(Head), manager_vt, &IID_Manager, plain_destroy);
    else if (f->clsid == &CLSID_Values) o = (Head *)new_values();
    else if (f->clsid == &CLSID_PvCollection) o = new_obj(sizeof(PvColl), pv_vt, &IID_PvCollection, pv_destroy);
    else
    {
        o = new_obj(sizeof(Device), device_vt, &IID_Device, device_destroy);
        CoCreateFreeThreadedMarshaler((IUnknown *)o, &o->ftm);
    }
    HRESULT hr = obj_qi(o, riid, pp);
    obj_release(o);
    return hr;
}
static HRESULT STDMETHODCALLTYPE f_lock(Factory *f, BOOL lock) { return S_OK; }
static void *factory_vt[] = { f_qi, f_ref, f_ref, f_create, f_lock };
static Factory factories[] = {
    { factory_vt, &CLSID_Manager }, { factory_vt, &CLSID_DeviceFTM },
    { factory_vt, &CLSID_Values }, { factory_vt, &CLSID_PvCollection } };

HRESULT WINAPI DllGetClassObject(REFCLSID clsid, REFIID riid, void **pp)
{
    for (int i = 0; i < 4; i++)
        if (IsEqualGUID(clsid, factories[i].clsid)) return f_qi(&factories[i], riid, pp);
    *pp = NULL;
    return CLASS_E_CLASSNOTAVAILABLE;
}
/* The camera's state lives in this DLL for the life of the process. */
HRESULT WINAPI DllCanUnloadNow(void) { return S_FALSE; }

BOOL WINAPI DllMain(HINSTANCE dll, DWORD reason, void *reserved)
{
    if (reason == DLL_PROCESS_ATTACH) InitializeCriticalSection(&cs);
    return TRUE;
}
