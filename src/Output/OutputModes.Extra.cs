/*
 * Recolours 24-bit bitmaps in place using Oklab colour math, and records BGR frames to an H.264
 * MP4 file through Windows Media Foundation. Recolor fills its lookup tables and per-hue gamut
 * cusps once in its static constructor. Apply then converts each pixel to Oklab, derives a
 * lightness and a tint chroma from the pixel's own chroma, pulls that chroma back inside the sRGB
 * gamut and writes the pixel back. Recorder must be started before frames arrive: Start opens the
 * sink writer and launches an encode thread, Push converts frames to BGRA and queues them with
 * increasing timestamps, Run turns queued buffers into samples, and Stop queues an empty buffer as
 * an end marker before finalising the file.
 */
using System;
using System.Collections.Concurrent;
using System.Diagnostics;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.Numerics;
using System.Runtime.InteropServices;
using System.Threading;
using System.Threading.Tasks;

namespace BrimeDor.Output;

/// <summary>
/// Multi-luminance tint recolouring in Oklab ⇄ Oklch, using a precomputed gamut-cusp table
/// indexed by hue angle. Chroma that leaves the gamut is scaled back until it fits.
/// </summary>
public static class Recolor
{
    // sRGB-to-linear and back: 256-entry + 4k-entry LUTs
    private static readonly float[] ToLinear = new float[256];
    /// <summary>
    /// FromLinear has 4097 entries so that index 4096, which Enc produces for linear 1.0, is valid.
    /// </summary>
    private static readonly byte[] FromLinear = new byte[4097];

    // For every integer hue angle 0..360°, the gamut cusp (L_cusp, C_cusp) in Oklab
    private static readonly float[] CuspL = new float[361];
    /// <summary>
    /// Both tables have 361 entries so that a hue rounded up to 360° has its own slot, computed
    /// exactly as for 0°.
    /// </summary>
    private static readonly float[] CuspC = new float[361];

    // Reference colour for the tint (HSL hue 346°, full saturation) expressed in Oklch
    private static readonly float refHue;
    /// <summary>
    /// refL and refC come from the cusp table at the reference hue; Apply treats an input chroma
    /// equal to refC as chromaFrac 1.
    /// </summary>
    private static readonly float refL;
    private static readonly float refC;

    /// <summary>
    /// Runs once before Recolor is first used, so Apply always reads finished tables; the cusp
    /// search costs 361 hues × 94 lightness steps × 14 InGamut bisections.
    /// </summary>
    static Recolor()
    {
        for (int i = 0; i < 256; i++)
        {
            double c = i / 255.0;
            // Standard sRGB decoding; for example code 128 gives c ≈ 0.502 and a linear value of
            // about 0.216.
            ToLinear[i] = (float)(c <= 0.04045 ? c / 12.92 : Math.Pow((c + 0.055) / 1.055, 2.4));
        }
        for (int i = 0; i <= 4096; i++)
        {
            double c = i / 4096.0;
            // Inverse sRGB curve; rounding and clamping keep every entry a valid byte code.
            double s = c <= 0.0031308 ? c * 12.92 : 1.055 * Math.Pow(c, 1.0 / 2.4) - 0.055;
            FromLinear[i] = (byte)Math.Clamp((int)Math.Round(s * 255.0), 0, 255);
        }
        for (int h = 0; h <= 360; h++)
        {
            // Degrees become radians, and the cos/sin pair is the unit a/b direction, so chroma m
            // sits at (m·cos, m·sin).
            float a = h * MathF.PI / 180f;
            float ca = MathF.Cos(a), sa = MathF.Sin(a);
            // for each L on a coarse grid, bisect the largest in-gamut chroma at this hue;
            // the smallest L reaching the largest chroma is the cusp
            float bestC = 0f, bestL = 0.6f;
            // Lightness grid from 0.05 to 0.98 in steps of 0.01.
            for (int i = 5; i <= 98; i++)
            {
                float l = i / 100f;
                // bisect chroma between 0 and 0.4
                float lo = 0f, hi = 0.4f;
                // Fourteen halvings of the 0.4-wide range leave about 0.000024 of uncertainty; lo
                // only ever holds its starting 0 or a chroma that passed InGamut.
                for (int k = 0; k < 14; k++)
                {
                    float m = (lo + hi) / 2;
                    if (InGamut(l, m * ca, m * sa)) lo = m; else hi = m;
                }
                // The strict comparison keeps the first, smallest L on a tie; if no L gives
                // positive chroma, the defaults 0 and 0.6 remain.
                if (lo > bestC) { bestC = lo; bestL = l; }
            }
            CuspL[h] = bestL;
            CuspC[h] = bestC;
        }

        // Reference tint at HSL hue 346°
        Color pure = Tint.FromHsl(346.0, 1.0, 0.5);
        // Only the hue angle of the pure colour is used; its lightness is discarded.
        ToOklab(pure.R, pure.G, pure.B, out float _, out float pa, out float pb);
        refHue = MathF.Atan2(pb, pa);
        // Atan2 returns radians in (-π, π]; adding 360° and taking the remainder gives [0, 360),
        // and rounding can still reach 360, as in -0.3° → 359.7 → 360.
        int refIdx = Math.Clamp((int)MathF.Round((refHue * 180f / MathF.PI + 360f) % 360f), 0, 360);
        refL = CuspL[refIdx];
        refC = CuspC[refIdx];
    }

    /// <summary>
    /// Looks up linear RGB, takes cube roots of three linear mixes, then mixes those into L, a and
    /// b; a and b are zero for greys.
    /// </summary>
    private static void ToOklab(int r8, int g8, int b8, out float L, out float a, out float b)
    {
        float r = ToLinear[r8], g = ToLinear[g8], bl = ToLinear[b8];
        float l = MathF.Cbrt(0.4122214708f * r + 0.5363325363f * g + 0.0514459929f * bl);
        float m = MathF.Cbrt(0.2119034982f * r + 0.6806995451f * g + 0.1073969566f * bl);
        float s = MathF.Cbrt(0.0883024619f * r + 0.2817188376f * g + 0.6299787005f * bl);
        L = 0.2104542553f * l + 0.7936177850f * m - 0.0040720468f * s;
        a = 1.9779984951f * l - 2.4285922050f * m + 0.4505937099f * s;
        b = 0.0259040371f * l + 0.7827717662f * m - 0.8086757660f * s;
    }

    /// <summary>
    /// Inverse of ToOklab with no clamping, so a colour outside the gamut yields linear components
    /// below 0 or above 1, which InGamut tests.
    /// </summary>
    private static void ToLinearRgb(float L, float a, float b, out float r, out float g, out float bl)
    {
        float l = L + 0.3963377774f * a + 0.2158037573f * b;
        float m = L - 0.1055613458f * a - 0.0638541728f * b;
        float s = L - 0.0894841775f * a - 1.2914855480f * b;
        float l3 = l * l * l, m3 = m * m * m, s3 = s * s * s;
        r = 4.0767416621f * l3 - 3.3077115913f * m3 + 0.2309699292f * s3;
        g = -1.2684380046f * l3 + 2.6097574011f * m3 - 0.3413193965f * s3;
        bl = -0.0041960863f * l3 - 0.7034186147f * m3 + 1.7076147010f * s3;
    }

    private static bool InGamut(float L, float a, float b)
    {
        ToLinearRgb(L, a, b, out float r, out float g, out float bl);
        // Components up to 0.0005 outside [0, 1] are accepted, which lets colours lying on the
        // boundary pass despite float rounding.
        return r >= -0.0005f && r <= 1.0005f && g >= -0.0005f && g <= 1.0005f && bl >= -0.0005f && bl <= 1.0005f;
    }

    /// <summary>
    /// Clamps to [0, 1] and rounds to the nearest of 4097 table steps; for example 0.5 gives index
    /// 2048.
    /// </summary>
    private static byte Enc(float lin) => FromLinear[(int)(Math.Clamp(lin, 0f, 1f) * 4096f + 0.5f)];

    /// <summary>
    /// Pixels are rewritten in place; when the mode isn't "color" no chroma is added, so every
    /// pixel comes out neutral grey with its lightness lifted by chroma.
    /// </summary>
    public static unsafe void Apply(Bitmap bmp, Tint tint)
    {
        int w = bmp.Width, h = bmp.Height;
        // Rows are laid out as B, G, R bytes and may be padded, so each row is addressed through
        // Stride rather than width × 3.
        var data = bmp.LockBits(new Rectangle(0, 0, w, h), ImageLockMode.ReadWrite, PixelFormat.Format24bppRgb);
        long scan0 = data.Scan0;
        int stride = data.Stride;
        bool colored = tint.Mode == "color";
        float strength = colored ? (float)tint.Strength : 0f;

        // Normalises any hue into [0, 360): -30 gives 330, and 725 gives 5.
        Color pure = Tint.FromHsl(((tint.Hue % 360) + 360) % 360, 1.0, 0.5);
        ToOklab(pure.R, pure.G, pure.B, out _, out float tca, out float tcb);
        float tHue = MathF.Atan2(tcb, tca);
        float tCa = MathF.Cos(tHue), tSa = MathF.Sin(tHue);
        int tIdx = Math.Clamp((int)MathF.Round((tHue * 180f / MathF.PI + 360f) % 360f), 0, 360);
        float tL = CuspL[tIdx], tC = CuspC[tIdx];

        // Rows are processed in parallel; each iteration writes only its own row, so no locking is
        // needed.
        Parallel.For(0, h, y =>
        {
            // The long multiply keeps the row offset from overflowing int on large images.
            byte* row = (byte*)(scan0 + y * (long)stride);
            for (int x = 0; x < w; x++)
            {
                int o = x * 3;
                // Byte order is B, G, R, so red is read from o + 2.
                ToOklab(row[o + 2], row[o + 1], row[o], out float L, out float a, out float bk);
                float inC = MathF.Sqrt(a * a + bk * bk);

                // lift lightness towards 0.9 in proportion to the input chroma
                float chromaFrac = Math.Min(1.3f, inC / refC);
                // Example: L = 0.5 and inC = 0.5·refC give chromaFrac 0.5, preserveAmt 0.5 and
                // keepL = 0.5 + 0.75·0.5·0.4 = 0.65; an L above 0.9 is left unchanged.
                float preserveAmt = Math.Min(1f, chromaFrac);
                float keepL = L + 0.75f * preserveAmt * Math.Max(0f, 0.9f - L);
                float tintedL = keepL;
                float tinyA = 0f, tinyB = 0f;

                if (strength > 0f)
                {
                    // target L shifted by the difference between the tint cusp and the reference cusp
                    float targetL = L + (tL - refL) * preserveAmt;
                    // target chroma scaled by the input chroma fraction
                    float targetC = chromaFrac * tC;
                    // Strength blends from keepL (strength 0) to targetL (strength 1); targetL is
                    // built from the original L, not from keepL.
                    tintedL = keepL + (targetL - keepL) * strength;
                    // chromaFrac can reach 1.3, so targetC may exceed the cusp chroma tC, which is
                    // why the gamut check follows.
                    tinyA = targetC * tCa * strength;
                    tinyB = targetC * tSa * strength;
                }

                // Keeps lightness inside the black-to-white range before the gamut test and
                // conversion.
                tintedL = Math.Clamp(tintedL, 0f, 1f);
                // soft gamut: if the requested chroma exits the gamut, scale it back via
                // a few bisections to land just inside
                if ((tinyA != 0f || tinyB != 0f) && !InGamut(tintedL, tinyA, tinyB))
                {
                    // Bisects a scale factor for the chroma vector; nine steps land within 1/512
                    // of the largest scale that fits, and a result of 0 leaves the pixel grey.
                    float lo = 0f, hi = 1f;
                    for (int k = 0; k < 9; k++)
                    {
                        float m = (lo + hi) / 2;
                        if (InGamut(tintedL, tinyA * m, tinyB * m)) lo = m; else hi = m;
                    }
                    tinyA *= lo;
                    tinyB *= lo;
                }
                // Enc clamps any leftover out-of-range component, and the bytes are written back
                // in B, G, R order.
                ToLinearRgb(tintedL, tinyA, tinyB, out float rr, out float gg, out float bb);
                row[o + 2] = Enc(rr);
                row[o + 1] = Enc(gg);
                row[o] = Enc(bb);
            }
        });
        // Releasing the lock commits the edited pixels to the bitmap.
        bmp.UnlockBits(data);
    }
}

/// <summary>
/// Hardware-encoded MP4 recording through the Windows Media Foundation Sink Writer.
/// The pipeline thread hands over BGR buffers; an encode thread converts, stamps and writes.
/// </summary>
public sealed class Recorder
{
    // --- Windows Media Foundation COM interfaces and entry points, declared to mirror the OS API ---
    [DllImport("mfplat.dll")] private static extern int MFStartup(int version, int flags);
    /// <summary>
    /// Each entry point returns an HRESULT that is negative on failure, and callers pass it to
    /// Check.
    /// </summary>
    [DllImport("mfplat.dll")] private static extern int MFCreateAttributes(out IMFAttributes attrs, int size);
    [DllImport("mfplat.dll")] private static extern int MFCreateMediaType(out IMFAttributes type);
    [DllImport("mfplat.dll")] private static extern int MFCreateMemoryBuffer(int max, out IMFMediaBuffer buf);
    [DllImport("mfplat.dll")] private static extern int MFCreateSample(out IMFSample sample);
    [DllImport("mfreadwrite.dll", CharSet = CharSet.Unicode)]
    private static extern int MFCreateSinkWriterFromURL(string url, nint byteStream, IMFAttributes attrs, out IMFSinkWriter writer);

    /// <summary>
    /// These are passed by ref to SetGUID and SetUINT32/64, so callers copy them into locals first
    /// and any write through the ref lands in the copy, not in the shared field.
    /// </summary>
    private static Guid MF_MT_MAJOR_TYPE = new("48eba18e-f8c9-4687-bf11-0a74c9f96a8f");
    private static Guid MF_MT_SUBTYPE = new("f7e34c9a-42e8-4714-b74b-cb29d72c35e5");
    private static Guid MFMediaType_Video = new("73646976-0000-0010-8000-00AA00389B71");
    private static Guid MFVideoFormat_H264 = new("34363248-0000-0010-8000-00AA00389B71");
    private static Guid MFVideoFormat_RGB32 = new("00000016-0000-0010-8000-00AA00389B71");
    private static Guid MF_MT_AVG_BITRATE = new("20332624-fb0d-4d9e-bd0d-cbf6786c102e");
    private static Guid MF_MT_INTERLACE_MODE = new("e2724bb8-e676-4806-b4b2-a8d6efb44ccd");
    private static Guid MF_MT_FRAME_SIZE = new("1652c33d-d6b2-4012-b834-72030849a37d");
    private static Guid MF_MT_FRAME_RATE = new("c459a2e8-3d2c-4e44-b132-fee5156c7bb0");
    private static Guid MF_MT_PIXEL_ASPECT_RATIO = new("c6376a1e-8d0a-4027-be45-6d9a0ad39bb6");
    private static Guid MF_MT_DEFAULT_STRIDE = new("644b4e48-1e02-4516-b0eb-c01ca9d49ac6");
    private static Guid MF_READWRITE_ENABLE_HARDWARE_TRANSFORMS = new("a634a91c-822b-41b9-a494-4de4643612b0");

    /// <summary>
    /// A ComImport interface is called by vtable slot, so each placeholder method holds the
    /// position of a slot before the used ones; reordering or removing them would send calls to the
    /// wrong method, and placeholders must not be called.
    /// </summary>
    [ComImport, Guid("2cd2d921-c447-44a7-a13c-4adabfc247e3"), InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
    private interface IMFAttributes
    {
        void GetItem(); void GetItemType(); void CompareItem(); void Compare();
        void GetUINT32(); void GetUINT64(); void GetDouble(); void GetGUID(); void GetStringLength();
        void GetString(); void GetAllocatedString(); void GetBlobSize(); void GetBlob();
        void GetAllocatedBlob(); void GetUnknown(); void SetItem(); void DeleteItem();
        void DeleteAllItems();
        [PreserveSig] int SetUINT32(ref Guid key, uint value);
        [PreserveSig] int SetUINT64(ref Guid key, ulong value);
        void SetDouble();
        [PreserveSig] int SetGUID(ref Guid key, ref Guid value);
    }

    [ComImport, Guid("045fa593-8799-42b8-bc8d-8968c6453507"), InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
    private interface IMFMediaBuffer
    {
        [PreserveSig] int Lock(out nint buffer, out int max, out int current);
        [PreserveSig] int Unlock();
        void GetCurrentLength();
        [PreserveSig] int SetCurrentLength(int length);
    }

    /// <summary>
    /// The sample interface extends the attributes interface, and a ComImport declaration must
    /// restate inherited slots, so the placeholders up to CopyAllItems repeat the attribute methods
    /// before the sample's own.
    /// </summary>
    [ComImport, Guid("c40a00f2-b93a-4d80-ae8c-5a1c634f58e4"), InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
    private interface IMFSample
    {
        void GetItem(); void GetItemType(); void CompareItem(); void Compare(); void GetUINT32();
        void GetUINT64(); void GetDouble(); void GetGUID(); void GetStringLength(); void GetString();
        void GetAllocatedString(); void GetBlobSize(); void GetBlob(); void GetAllocatedBlob(); void GetUnknown();
        void SetItem(); void DeleteItem(); void DeleteAllItems(); void SetUINT32(); void SetUINT64();
        void SetDouble(); void SetGUID(); void SetString(); void SetBlob(); void SetUnknown();
        void LockStore(); void UnlockStore(); void GetCount(); void GetItemByIndex();
        void CopyAllItems(); void GetSampleFlags(); void SetSampleFlags();
        void GetSampleTime();
        [PreserveSig] int SetSampleTime(long time);
        void GetSampleDuration();
        [PreserveSig] int SetSampleDuration(long duration);
        void GetBufferCount();
        void GetBufferByIndex(); void ConvertToContiguousBuffer();
        [PreserveSig] int AddBuffer(IMFMediaBuffer buffer);
    }

    [ComImport, Guid("3137f1cd-fe5e-4805-a5d8-fb477448cb3d"), InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
    private interface IMFSinkWriter
    {
        /// <summary>
        /// Use order is AddStream, SetInputMediaType, BeginWriting, WriteSample for each frame, and
        /// Finalize_ last, which is the sequence Start, Run and Stop follow.
        /// </summary>
        [PreserveSig] int AddStream(IMFAttributes mediaType, out int streamIndex);
        [PreserveSig] int SetInputMediaType(int streamIndex, IMFAttributes mediaType, nint encodingParams);
        [PreserveSig] int BeginWriting();
        [PreserveSig] int WriteSample(int streamIndex, IMFSample sample);
        void SendStreamTick(); void PlaceMarker(); void NotifyEndOfSegment(); void Flush();
        [PreserveSig] int Finalize_();
    }

    private IMFSinkWriter? writer;
    private int streamIndex;
    private int w, h;
    private int fps = 30;
    private long frameNo;
    /// <summary>
    /// Capacity 6 makes Push's TryAdd fail instead of waiting once the encoder is six frames
    /// behind, while Stop's Add waits for room.
    /// </summary>
    private readonly BlockingCollection<(byte[] Buf, long Time)> queue = new(boundedCapacity: 6);
    private Thread? worker;
    private readonly Stopwatch clock = new();
    /// <summary>
    /// Starting at -1 lets the first frame take any timestamp of 0 or more.
    /// </summary>
    private long lastTs = -1;
    // pool of converted buffers being reused to avoid allocating a frame-sized array per frame
    private readonly ConcurrentBag<byte[]> spare = new();

    public bool Active => writer != null;
    public string CurrentFile { get; private set; } = "";
    public DateTime StartedAt { get; private set; }
    /// <summary>
    /// Sample times use 100-ns units, like Stopwatch's TimeSpan ticks; at 30 fps this gives 333,333
    /// ticks per frame.
    /// </summary>
    private long frameTicks => 10_000_000L / fps;

    /// <summary>
    /// Compares against the settings of the last Start, with the rate as clamped there.
    /// </summary>
    public bool Matches(int width, int height, int rate) => w == width && h == height && fps == rate;

    public event Action<string>? Log;

    public string Start(string folder, int width, int height, int rate = 30)
    {
        if (Active) return "already recording";
        try
        {
            Directory.CreateDirectory(folder);
            CurrentFile = Path.Combine(folder, $"NeoXLens {DateTime.Now:yyyy-MM-dd HH-mm-ss}.mp4");
            // Clamping the rate to 1..120 keeps frameTicks from dividing by zero.
            w = width; h = height; fps = Math.Clamp(rate, 1, 120); frameNo = 0; lastTs = -1; clock.Restart();
            // A frame pushed while the last Stop ran may still sit behind its stop marker.
            while (queue.TryTake(out _)) { }
            Check(MFStartup(0x2_0070, 0)); // MF_VERSION | MFSTARTUP_FULL

            Check(MFCreateAttributes(out IMFAttributes attrs, 1));
            Guid enableHw = MF_READWRITE_ENABLE_HARDWARE_TRANSFORMS;
            // One attribute asks the sink writer to allow hardware encoders.
            attrs.SetUINT32(ref enableHw, 1);
            Check(MFCreateSinkWriterFromURL(CurrentFile, 0, attrs, out writer));

            Check(MFCreateMediaType(out IMFAttributes outType));
            SetGuid(outType, MF_MT_MAJOR_TYPE, MFMediaType_Video);
            SetGuid(outType, MF_MT_SUBTYPE, MFVideoFormat_H264);
            Guid bitrate = MF_MT_AVG_BITRATE;
            // Example: 1920 × 1080 × 30 × 0.18 ≈ 11.2 Mbit/s; larger frame sizes or rates are
            // capped at 80 Mbit/s.
            outType.SetUINT32(ref bitrate, (uint)Math.Min(80_000_000.0, (double)w * h * fps * 0.18)); // ≈0.18 bit/pixel/frame
            Guid interlace = MF_MT_INTERLACE_MODE;
            outType.SetUINT32(ref interlace, 2); // progressive
            SetSize(outType, MF_MT_FRAME_SIZE, w, h);
            SetSize(outType, MF_MT_FRAME_RATE, fps, 1);
            SetSize(outType, MF_MT_PIXEL_ASPECT_RATIO, 1, 1);
            // The output type is registered first, and the input type set next refers to the
            // stream index it returns.
            Check(writer.AddStream(outType, out streamIndex));

            Check(MFCreateMediaType(out IMFAttributes inType));
            SetGuid(inType, MF_MT_MAJOR_TYPE, MFMediaType_Video);
            SetGuid(inType, MF_MT_SUBTYPE, MFVideoFormat_RGB32);
            inType.SetUINT32(ref interlace, 2);
            SetSize(inType, MF_MT_FRAME_SIZE, w, h);
            SetSize(inType, MF_MT_FRAME_RATE, fps, 1);
            SetSize(inType, MF_MT_PIXEL_ASPECT_RATIO, 1, 1);
            Guid stride = MF_MT_DEFAULT_STRIDE;
            // Push writes four bytes per pixel as B, G, R, 255, so the stride is width × 4; a
            // positive stride means rows run top-down.
            inType.SetUINT32(ref stride, (uint)(w * 4));
            Check(writer.SetInputMediaType(streamIndex, inType, 0));
            // The writer is fully configured before the encode thread starts, so Run never sees a
            // writer that isn't ready.
            Check(writer.BeginWriting());
            StartedAt = DateTime.UtcNow;
            worker = new Thread(Run) { IsBackground = true, Name = "recorder" };
            worker.Start();
            Log?.Invoke("Recording to " + CurrentFile);
            return "ok";
        }
        catch (Exception e)
        {
            // Releasing and clearing the writer closes the file and keeps Active false, so a
            // failed start leaves Push and Stop as no-ops.
            if (writer != null) Marshal.ReleaseComObject(writer);
            writer = null;
            Log?.Invoke("Recording failed: " + e.Message);
            return "recording failed: " + e.Message;
        }
    }

    private static void Check(int hr) { if (hr < 0) Marshal.ThrowExceptionForHR(hr); }
    private static void SetGuid(IMFAttributes a, Guid key, Guid value) { Guid k = key; a.SetGUID(ref k, ref value); }
    /// <summary>
    /// Packs two 32-bit values into one; 1920 and 1080 give 0x00000780_00000438, and the uint casts
    /// keep a negative lo from spilling into the high half.
    /// </summary>
    private static void SetSize(IMFAttributes a, Guid key, int hi, int lo) { Guid k = key; a.SetUINT64(ref k, ((ulong)(uint)hi << 32) | (uint)lo); }

    /// <summary>Copies a BGR frame into a BGRA buffer and queues it for encoding; drops if encoding falls behind.</summary>
    public unsafe void Push(nint bgr, int width, int height)
    {
        // Frames arriving while idle, or with a size other than the started one, are ignored.
        if (!Active || width != w || height != h) return;
        int needed = w * h * 4;
        byte[]? buf = null;
        // Pooled buffers of the wrong length are taken out and dropped; a new array is allocated
        // only when no buffer fits.
        while (spare.TryTake(out var b))
        {
            if (b.Length != needed) continue; // frame size changed mid-stream; discard the pool
            buf = b;
            break;
        }
        buf ??= new byte[needed];
        fixed (byte* dst = buf)
        {
            byte* src = (byte*)bgr;
            int pixels = w * h;
            // Copies B, G, R and sets alpha to 255 for each pixel.
            for (int i = 0; i < pixels; i++)
            {
                dst[i * 4] = src[i * 3];
                dst[i * 4 + 1] = src[i * 3 + 1];
                dst[i * 4 + 2] = src[i * 3 + 2];
                dst[i * 4 + 3] = 255;
            }
        }
        long t = clock.Elapsed.Ticks;
        // Timestamps are taken at push time and forced to rise strictly; two pushes at tick 500
        // become 500 and 501.
        if (t <= lastTs) t = lastTs + 1;
        lastTs = t;
        // A full queue drops the frame, and its buffer goes back to the pool.
        if (!queue.TryAdd((buf, t))) spare.Add(buf); // frame dropped, keep the buffer
    }

    private void Run()
    {
        // Blocks until items arrive, in queue order, and ends the thread at the empty end marker.
        foreach (var (buf, ts) in queue.GetConsumingEnumerable())
        {
            if (buf.Length == 0) return; // sentinel
            IMFMediaBuffer? mb = null;
            IMFSample? sample = null;
            try
            {
                Check(MFCreateMemoryBuffer(buf.Length, out mb));
                Check(mb.Lock(out nint data, out _, out _));
                Marshal.Copy(buf, 0, data, buf.Length);
                mb.Unlock();
                // The length is set after Unlock so the writer sees the full frame.
                mb.SetCurrentLength(buf.Length);
                Check(MFCreateSample(out sample));
                sample.AddBuffer(mb);
                sample.SetSampleTime(ts);
                sample.SetSampleDuration(frameTicks);
                // writer is assigned in Start before this thread is started.
                Check(writer!.WriteSample(streamIndex, sample));
                frameNo++;
                // The buffer is pooled again only after a successful write, and only while fewer
                // than four are held.
                if (spare.Count < 4) spare.Add(buf);
            }
            catch (Exception e) { Log?.Invoke("Recording frame failed: " + e.Message); }
            finally
            {
                // release the COM objects explicitly rather than leaving them to finalizers, also
                // when a step failed
                if (sample != null) Marshal.ReleaseComObject(sample);
                if (mb != null) Marshal.ReleaseComObject(mb);
            }
        }
    }

    public string Stop()
    {
        if (!Active) return "not recording";
        // The end marker queues behind frames already waiting, so those are encoded first; Add
        // blocks while the queue is full.
        queue.Add((Array.Empty<byte>(), 0));
        // Waits up to five seconds for the encode thread to finish.
        worker!.Join(5000);
        // A failing Finalize_ is logged and release still goes ahead.
        try { writer!.Finalize_(); } catch (Exception e) { Log?.Invoke("Finalize failed: " + e.Message); }
        Marshal.ReleaseComObject(writer!);
        // Clearing writer makes Active false, so later Push calls return at once.
        writer = null;
        string file = CurrentFile;
        // Reports time since Start restarted the clock.
        Log?.Invoke($"Recording saved: {file} ({clock.Elapsed.TotalSeconds:0.0} s)");
        return "saved:" + file;
    }
}
