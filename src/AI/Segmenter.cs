/*
 * Runs a person-matting ONNX model on its own background thread and publishes an alpha matte for
 * the background blur effect. Start must be called once; the thread then waits until "blur" is
 * selected and loads the model. To load it, it times each DirectML graphics chip and keeps the
 * fastest, falling back to the CPU. While blur is on and CameraVisible returns true, it takes each
 * new source frame and packs it into a planar RGB tensor. It then runs the model, smooths the
 * alpha against earlier frames, and swaps a fresh MatteData into Current while bumping MatteId.
 */
using Microsoft.ML.OnnxRuntime;
using Microsoft.ML.OnnxRuntime.Tensors;
using BrimeDor.Capture;

namespace BrimeDor.AI;

/// <summary>
/// Background person separation. While an effect is armed it asks the source
/// for one frame at a time and returns alpha at MatteW x MatteH. The source is
/// not asked for anything between those - see PictureSource.FrameCounter.
/// </summary>
public sealed class Segmenter
{
    /// <summary>
    /// Data is row-major with W*H entries; each published instance gets its own cloned array, so a
    /// reader's copy never changes under it.
    /// </summary>
    public sealed record MatteData(int W, int H, float[] Data);  // alpha 0..1

    private readonly PictureSource tj;
    private readonly Settings tk;
    /// <summary>
    /// Set to null whenever the effect is not needed, so readers must handle a missing matte.
    /// </summary>
    public volatile MatteData? Current;
    /// <summary>
    /// Incremented with Interlocked only after Current is replaced, so a changed value means a
    /// newer matte is available.
    /// </summary>
    public long MatteId;
    public volatile bool Ready;
    /// <summary>
    /// Error is "missing" or "load" after a failed load and is cleared on success; Device names the
    /// chosen chip or "CPU".
    /// </summary>
    public volatile string Device = "", Error = "";
    public Func<bool> CameraVisible = () => true;
    public double Ms;
    private float[]? smooth;

    public Segmenter(PictureSource src, Settings settings) { tj = src; tk = settings; }
    /// <summary>
    /// Until a matte exists, MatteW and MatteH report the size the current quality setting would
    /// produce.
    /// </summary>
    public int MatteW => Current?.W ?? Size(tk).W;
    public int MatteH => Current?.H ?? Size(tk).H;

    public event Action<string>? Log;

    public void Start()
    {
        new Thread(Run) { IsBackground = true, Name = "segmenter", Priority = ThreadPriority.AboveNormal }.Start();
    }

    private bool Needed => tk.Effects.Background == "blur" && CameraVisible();

    private void Run()
    {
        var file = Path.Combine(AppContext.BaseDirectory, "models", "modnet.onnx");

        InferenceSession? s;
        // A failed load is not retried while blur stays selected; the loop waits for blur to be
        // switched off and on again.
        while (true)
        {
            while (tk.Effects.Background != "blur") Thread.Sleep(250);
            s = Load(file);
            if (s != null) break;
            while (tk.Effects.Background == "blur") Thread.Sleep(250);   // try again once the effect is switched off and on
        }

        Loop(s);
    }

    private InferenceSession? Load(string file)
    {
        InferenceSession? backup = null;
        if (!File.Exists(file))
        {
            Error = "missing";
            Log?.Invoke($"Background AI model missing: {file}");
            return null;
        }

        // Zero-filled probe at the default 512x288 size, used only to time each chip.
        var probe = new DenseTensor<float>(new[] { 1, 3, 288, 512 });
        double best = double.MaxValue;
        const int runs = 4;

        // The first chip id that throws ends the search, so chips after a gap in the ids are never
        // tried.
        for (int id = 0; id < 4; id++)                           // each graphics card, in the order windows lists them
        {
            InferenceSession? s = null;
            try
            {
                using var so = new SessionOptions { GraphOptimizationLevel = GraphOptimizationLevel.ORT_ENABLE_ALL };
                so.AppendExecutionProvider_DML(id);
                s = new InferenceSession(file, so);
                string inp = s.InputMetadata.Keys.First();
                var sw = System.Diagnostics.Stopwatch.StartNew();
                for (int i = 0; i < runs; i++)
                {
                    if (i == 1)                                  // not counting the first one, so it isn't waiting on the card to wake up
                        sw.Restart();
                    using var r = s.Run(new[] { NamedOnnxValue.CreateFromTensor(inp, probe) });
                }
                // The timer restarts at i == 1, so three of the four runs are timed; for example,
                // 45 ms elapsed gives 15 ms per run.
                double ms = sw.Elapsed.TotalMilliseconds / (runs - 1);
                Log?.Invoke($"Background AI on graphics chip {id}: {ms:0} ms");
                // Only the fastest session so far is kept; the previous best is disposed so at
                // most one extra session stays open.
                if (ms < best) { backup?.Dispose(); backup = s; best = ms; Device = $"GPU {id}"; }
                else s.Dispose();
            }
            catch { s?.Dispose(); break; }                       // no more graphics chips, or the probe failed
        }

        if (backup == null)
        {
            try
            {
                // The CPU session is only built when no graphics chip produced a working session.
                using var cpu = new SessionOptions { IntraOpNumThreads = 8 };
                backup = new InferenceSession(file, cpu);
                Device = "CPU";
            }
            catch (Exception ex)
            {
                Error = "load";
                Log?.Invoke($"Background AI failed to load: {ex.Message}");
                return null;
            }
        }

        Error = "";
        Ready = true;
        Log?.Invoke($"Background AI ready ({Device})");
        return backup;
    }

    private void Loop(InferenceSession s)
    {
        int MW = 0, MH = 0;
        DenseTensor<float>? t = null;
        string inp = s.InputMetadata.Keys.First();
        long lastFrame = -1;
        var sw = new System.Diagnostics.Stopwatch();

        while (true)
        {
            // The counter is read atomically; comparing it with lastFrame makes each source frame
            // be processed at most once.
            var n = Interlocked.Read(in tj.FrameCounter);        // a frame from the source...
            if (!Needed || n == lastFrame)                       // ...one it hasn't handed over yet, or we don't want it
            {
                // Resetting lastFrame and smooth means that once blur returns, the next frame is
                // processed and smoothing starts afresh.
                if (!Needed) { Current = null; smooth = null; lastFrame = -1; }
                Thread.Sleep(Needed ? 5 : 120);                  // and let it go back to sleep
                continue;
            }
            lastFrame = n;

            try
            {
                var (W, H) = Size(tk);
                // A changed quality setting reallocates the input tensor and drops the smoothing
                // buffer, whose length would no longer match.
                if (W != MW || H != MH)
                {
                    MW = W; MH = H;
                    t = new DenseTensor<float>(new[] { 1, 3, H, W });
                    smooth = null;
                }

                using VideoFrame? frame = tj.Acquire();
                // lastFrame is already updated, so a null frame is skipped until the counter moves
                // again.
                if (frame == null) continue;
                sw.Restart();
                Fill(frame, t!, MW, MH);

                using var res = s.Run(new[] { NamedOnnxValue.CreateFromTensor(inp, t!) });
                var a = res.First().AsTensor<float>().ToArray();
                // Output whose length is not MW*MH is discarded rather than published with the
                // wrong size.
                if (a.Length != MW * MH) continue;

                // Exponential smoothing at 0.65: a pixel at 0.2 that reads 1.0 becomes 0.2 +
                // 0.8*0.65 = 0.72.
                if (smooth == null || smooth.Length != a.Length) smooth = a;
                else for (int i = 0; i < a.Length; i++)
                        smooth[i] += (a[i] - smooth[i]) * 0.65f;

                Current = new MatteData(MW, MH, (float[])smooth.Clone());
                Interlocked.Increment(ref MatteId);
                Ms = sw.Elapsed.TotalMilliseconds;
            }
            catch (Exception ex)
            {
                Log?.Invoke($"Background AI error: {ex.Message}");
                // Errors are logged and the loop pauses 500 ms before going on, so a failing frame
                // cannot spin the thread.
                Thread.Sleep(500);
            }
        }
    }

    /// <summary>
    /// "full" rounds the capture size down to a multiple of 32, with 32 as the minimum: 1280x720
    /// gives 1280x704.
    /// </summary>
    public static (int W, int H) Size(Settings s) => s.AiQuality switch
    {
        "fast" => (384, 224),
        "full" => (Math.Max(32, s.Width & ~31), Math.Max(32, s.Height & ~31)),
        _      => (512, 288),
    };

    /// <summary>
    /// Writes the frame into the tensor as three planes (R, then G, then B), each value scaled from
    /// 0..255 to -1..1.
    /// </summary>
    private static unsafe void Fill(VideoFrame frame, DenseTensor<float> t, int MW, int MH)
    {
        // Bitmap at the model's own size, then read its pixels.
        using var small = frame.Scaled(MW);
        using var z = new System.Drawing.Bitmap(MW, MH, System.Drawing.Imaging.PixelFormat.Format24bppRgb);
        using (var gr = System.Drawing.Graphics.FromImage(z))
        {
            gr.InterpolationMode = System.Drawing.Drawing2D.InterpolationMode.Bilinear;
            // fill the whole frame, cropping the source if the aspects differ
            float k = Math.Max((float)MW / small.Width, (float)MH / small.Height);
            float w = small.Width * k, h = small.Height * k;
            gr.DrawImage(small, (MW - w) / 2, (MH - h) / 2, w, h);
        }
        var d2 = z.LockBits(new System.Drawing.Rectangle(0, 0, MW, MH),
            System.Drawing.Imaging.ImageLockMode.ReadOnly, System.Drawing.Imaging.PixelFormat.Format24bppRgb);
        var span = t.Buffer.Span;
        int N = MW * MH;
        for (int y = 0; y < MH; y++)
        {
            // Rows are addressed through Stride because bitmap rows may be padded past MW*3 bytes.
            byte* row = (byte*)d2.Scan0 + y * d2.Stride;
            for (int x = 0; x < MW; x++)
            {
                int i = y * MW + x;
                // 24bpp bitmap pixels are stored B, G, R, so byte +2 is red.
                span[i]             = row[x * 3 + 2] / 127.5f - 1f;   // R
                span[N + i]         = row[x * 3 + 1] / 127.5f - 1f;   // G
                span[2 * N + i]     = row[x * 3] / 127.5f - 1f;       // B
            }
        }
        z.UnlockBits(d2);
    }
}
