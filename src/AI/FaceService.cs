using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Threading;
using BrimeDor.Capture;

namespace BrimeDor.AI;

/// <summary>
/// Background face AI: finds faces in the live picture and covers it
/// when you leave camera view, stand up or someone else is there - then plays live again when you're back.
/// </summary>
public sealed class FaceService
{
    public record Seen(RectangleF Box, bool IsMe, float Similarity, PointF[] Lm = null);

    private readonly PictureSource source; private readonly Settings settings;
    public bool MePresent { get; private set; }
    public bool Cover { get; private set; }
    public volatile bool Ready;
    public volatile string Error = "";
    public volatile List<Seen> Faces = new();
    public int FrameW = 1024, FrameH = 576;
    public double DetectMs;
    public volatile string Reason = "";
    /// <summary>Boxes to black out over other people while you are in view (recognised only).</summary>
    public volatile List<RectangleF> HideRegions = new();
    public volatile string EnrollState = "";

    /// <summary>
    /// An embedding counts as enrolled only with the model's 128 dimensions. An empty array means
    /// forgotten.
    /// </summary>
    public bool Enrolled => settings.FaceEmbedding?.Length == 128;
    public event Action<string> Log;

    private DateTime lastMe = DateTime.UtcNow, lastAny = DateTime.UtcNow, othersAloneSince = DateTime.MaxValue,
        othersWithMeSince = DateTime.MaxValue, standingSince = DateTime.MinValue, lastMeAt = DateTime.MinValue;
    private RectangleF lastMeBox;
    private volatile bool seatRequest;
    public volatile string SeatState = "";
    public volatile bool InSeat = true;
    private float baseY = -1, baseH = 1;    // learned while seated - standing detection compares against these

    public FaceService(PictureSource src, Settings settings) { source = src; this.settings = settings; }
    public void LearnSeat() { SeatState = "learning"; seatRequest = true; }
    public void ForgetSeat() { settings.SeatBox = Array.Empty<float>(); settings.Save(); SeatState = ""; }

    public void Start() => new Thread(Run) { IsBackground = true, Name = "faces", Priority = ThreadPriority.AboveNormal }.Start();

    /// <summary>Learn the face currently in view as yours (your own embedding).</summary>
    public void StartEnroll() { EnrollState = "learning"; enrollRequest = true; }
    private volatile bool enrollRequest;

    public void Forget() { settings.FaceEmbedding = Array.Empty<float>(); settings.Save(); EnrollState = ""; Log?.Invoke("Face forgotten"); }

    /// <summary>Recently-matched identities, so recognition stays stable across blur/angle changes.</summary>
    private readonly List<(RectangleF Box, bool Me, float Sim, DateTime At)> identities = new();

    private void Run()
    {
        FaceAI ai;
        try { ai = new FaceAI(Path.Combine(AppContext.BaseDirectory, "models")); Ready = true; Log?.Invoke("Face AI ready"); }
        catch (Exception ex) { Error = ex.Message; Log?.Invoke("Face AI failed to load: " + ex.Message); return; }

        long lastFrame = -1;
        var sw = new System.Diagnostics.Stopwatch();
        List<float[]> enrollBuf = null; DateTime enrollEnd = default;
        while (true)
        {
            var fx = settings.Effects;
            bool active = fx.AwayStandby || fx.StandUp || fx.RecognizeMe || fx.FaceFx != "none" || enrollRequest || enrollBuf != null;
            long n = Interlocked.Read(ref source.FrameCounter);
            if (!active || n == lastFrame || !source.HasPicture)
            {
                // With every feature off, state is reset to "present and live", so a later
                // re-enable does not start out covered.
                if (!active) { Cover = false; Reason = ""; MePresent = true; HideRegions = new(); Faces = new(); }
                // Active but no new frame: poll quickly. Inactive: poll slowly.
                Thread.Sleep(active ? 8 : 100);
                continue;
            }
            lastFrame = n;
            try
            {
                using var f = source.Acquire();
                // The loop continues without sleeping here, but lastFrame already holds this
                // frame, so the next pass waits for a new one.
                if (f == null) continue;
                using Bitmap shot = f.Scaled(AnalysisWidth());
                // A change of analysis width invalidates pixel-based state: the head baseline and
                // cached identity boxes are in old-frame pixels, so both are reset.
                if (shot.Width != FrameW) { baseY = -1; identities.Clear(); }
                FrameW = shot.Width; FrameH = shot.Height;
                sw.Restart();
                List<Face> found = ai.Detect(shot, 0.6f);
                DateTime now = DateTime.UtcNow;

                if (enrollRequest) { enrollRequest = false; enrollBuf = new(); enrollEnd = now.AddSeconds(3); }
                if (enrollBuf != null)
                {
                    if (found.Count == 1) enrollBuf.Add(ai.Embed(shot, found[0]));
                    if (now >= enrollEnd)
                    {
                        // At least 8 single-face samples in the 3-second window are required;
                        // frames with zero or several faces add nothing.
                        if (enrollBuf.Count >= 8)
                        {
                            float[] avg = new float[128];
                            foreach (var e in enrollBuf) for (int d = 0; d < avg.Length; d++) avg[d] += e[d];
                            // The summed embeddings are scaled to unit length, so the stored
                            // vector is the normalised mean direction of the samples.
                            float norm = MathF.Sqrt(avg.Sum(v => v * v));
                            for (int d = 0; d < avg.Length; d++) avg[d] /= norm;
                            settings.FaceEmbedding = avg; settings.Save();
                            EnrollState = "done"; Log?.Invoke($"Learned your face ({enrollBuf.Count} samples)");
                        }
                        else EnrollState = enrollBuf.Count == 0 ? "failed: no single face seen" : "failed: hold still, alone in view";
                        // Cached identities are cleared so matches made against the previous
                        // embedding aren't reused.
                        enrollBuf = null; identities.Clear();
                    }
                }

                bool recog = fx.RecognizeMe && Enrolled;
                // Cached identities expire after 0.6 s so a new face in the same place is soon
                // re-checked.
                identities.RemoveAll(p => (now - p.At).TotalSeconds > 0.6);
                var seen = new List<Seen>();
                foreach (var face in found)
                {
                    // Match = same place as a recent match (IoU), else a fresh embedding+threshold.
                    bool isMe = true; float best = 1f;
                    if (recog)
                    {
                        // Reuse a match made within the last 0.6 s at roughly the same place (IoU
                        // above 0.45) instead of re-embedding, which keeps a face's identity
                        // stable and saves an embedding per frame. A default tuple has zero width,
                        // which is how "no match" is detected.
                        var near = identities.FirstOrDefault(p => FaceAI.Iou(p.Box, face.Box) > 0.45f);
                        if (near.Box.Width > 0) { isMe = near.Me; best = near.Sim; }
                        else
                        {
                            best = FaceAI.Cosine(ai.Embed(shot, face), settings.FaceEmbedding);
                            isMe = best >= 0.36f;
                            // Uncertainty guard: blur or a side turn can
                            // dip a true match momentarily. Rather than blank your own picture, hold
                            // recognition while the face stays in roughly the place it was.
                            if (!isMe && best > 0.12f && (now - lastMeAt).TotalSeconds < 1.5 && FaceAI.Iou(lastMeBox, face.Box) > 0.25f) isMe = true;
                            // Only fresh embeddings are cached, so a cached result is never
                            // re-cached and ages out 0.6 s after it was computed.
                            identities.Add((face.Box, isMe, best, now));
                        }
                        if (isMe) { lastMeBox = face.Box; lastMeAt = now; }
                    }
                    seen.Add(new Seen(face.Box, isMe, best, face.Landmarks));
                }
                Faces = seen;
                DetectMs = sw.Elapsed.TotalMilliseconds;

                bool someoneMe = seen.Any(s => s.IsMe);
                bool others = seen.Any(s => !s.IsMe);
                if (seen.Count > 0) lastAny = now;
                if (someoneMe) lastMe = now;
                MePresent = someoneMe;

                // ----- stand-up detection (head height vs. baseline) -----
                var bigMe = seen.Where(s => s.IsMe).OrderByDescending(s => s.Box.Width * s.Box.Height).FirstOrDefault();
                bool standUp = false;
                if (seatRequest && bigMe != null)
                {
                    seatRequest = false;
                    var b = bigMe.Box;
                    // The seat box reaches 0.9 face widths to the left, with width 2.8 face
                    // widths, so it sits roughly centred on the face, and starts 0.35 face heights
                    // above the face top. It is stored as fractions of the frame so it survives a
                    // change of analysis width.
                    float W = b.Width * 2.8f, H = b.Height * 1.9f;          // generous stillness box
                    float X = b.X - b.Width * 0.9f, Y = b.Y - b.Height * 0.35f;
                    settings.SeatBox = new[] { X / FrameW, Y / FrameH, W / FrameW, H / FrameH };
                    settings.Save(); SeatState = "done"; Log?.Invoke("Seat learned");
                }
                if (settings.SeatBox?.Length == 4 && bigMe != null && fx.StandUp)
                {
                    // Learned seat: rising above its top or drifting out sideways counts as standing.
                    float[] seat = settings.SeatBox;
                    float cx = (bigMe.Box.X + bigMe.Box.Width / 2) / FrameW, cy = (bigMe.Box.Y + bigMe.Box.Height / 2) / FrameH;
                    float topY = bigMe.Box.Y / FrameH, headH = bigMe.Box.Height / FrameH;
                    // Tolerance in frame-height fractions: sensitivity 0 allows the face top 0.3
                    // head heights above the seat top, and sensitivity 1 allows none.
                    float tol = (float)(0.3 - 0.3 * Math.Clamp(fx.StandSensitivity, 0, 1)) * headH;
                    bool aboveSeat = topY < seat[1] - tol;
                    bool outHorizontal = cx < seat[0] || cx > seat[0] + seat[2];
                    InSeat = !aboveSeat && !outHorizontal;
                    // A learned seat sets only standingSince, not standUp, so standing holds for
                    // 0.6 s after the last out-of-seat frame, or up to 3 s while you are not
                    // recognised.
                    if (aboveSeat || outHorizontal) standingSince = now;
                }
                else if (bigMe != null)
                {
                    // Head height in view. Stand and your head moves up the frame; the baseline
                    // follows slowly only while you're seated.
                    float headY = bigMe.Box.Y + bigMe.Box.Height / 2;
                    float headH = bigMe.Box.Height;
                    if (baseY < 0) { baseY = headY; baseH = headH; }
                    // Rise is measured in baseline head heights. For example, with baseY 300,
                    // headY 220 and baseH 100, rise is 0.8. Max(1, baseH) guards against division
                    // by a zero-height box.
                    float rise = (baseY - headY) / Math.Max(1f, baseH);
                    // The threshold runs from 0.75 head heights at sensitivity 0 down to 0.25 at
                    // sensitivity 1.
                    float need = (float)(0.75 - 0.5 * Math.Clamp(fx.StandSensitivity, 0, 1));
                    bool atTop = bigMe.Box.Y < FrameH * 0.02f;  // standing so tall the head's off the top
                    standUp = fx.StandUp && (rise > need || (atTop && rise > need * 0.5f));
                    // The baseline drifts 3% per frame toward the current head only while clearly
                    // seated. A large drop (rise of -1.5 or lower) is not followed, so an odd
                    // detection can't drag it down.
                    if (!standUp && rise < need * 0.6f && rise > -1.5f)
                    { baseY += (headY - baseY) * 0.03f; baseH += (headH - baseH) * 0.03f; } // seated - track slowly
                }
                if (standUp) standingSince = now;
                // A short hold bridges flicker in the stand-up test, and a longer 3-second hold
                // covers the moment your face leaves view as you rise.
                bool standing = fx.StandUp && (standUp || (now - standingSince).TotalSeconds < 0.6 || (!someoneMe && (now - standingSince).TotalSeconds < 3));

                // The away delay is floored at 0.3 s, so one missed detection never covers the
                // picture.
                double away = Math.Max(0.3, fx.AwayDelay);
                bool awayCover = fx.AwayStandby && (now - lastMe).TotalSeconds >= away;
                bool standCover = standing;

                // Someone else is on camera: you stepped back and another person is now there
                // (a short grace so a brief pass doesn't flicker).
                if (recog && fx.CoverOthersAlone && others && !someoneMe)
                { if (othersAloneSince == DateTime.MaxValue) othersAloneSince = now; }
                else othersAloneSince = DateTime.MaxValue;
                bool othersAloneCover = othersAloneSince != DateTime.MaxValue && (now - othersAloneSince).TotalSeconds >= 0.6;

                // You're there and so is someone else: "standby" covers outright, "both" covers
                // once that keeps up past the grace.
                bool othersWithMe = recog && someoneMe && others;
                if (othersWithMe) { if (othersWithMeSince == DateTime.MaxValue) othersWithMeSince = now; }
                else othersWithMeSince = DateTime.MaxValue;
                double withMeFor = othersWithMe ? (now - othersWithMeSince).TotalSeconds : 0;
                // "standby" covers as soon as someone joins you; "both" covers only after 1.5 s
                // together, and until then HideRegions blacks them out.
                bool hideOthersBad = othersWithMe && (fx.Others is "standby" || fx.Others is "both" && withMeFor >= 1.5);

                bool wasCover = Cover;
                // Precedence: "stranger" beats "standUp", which beats "away". Only the highest
                // reason is reported.
                string newReason = othersAloneCover || hideOthersBad ? "stranger" : standCover ? "standUp" : awayCover ? "away" : "";
                Cover = newReason != ""; Reason = newReason;
                if (Cover != wasCover) Log?.Invoke(Cover ? newReason switch { "stranger" => "Someone else is on camera - covered", "standUp" => "You stood up - covered", _ => "You left - covered" } : "You're back - live");

                // Boxes to black out for other people (recognised strangers), down to the frame's bottom edge.
                HideRegions = recog && (fx.Others is "hide" or "both") && someoneMe
                    ? seen.Where(s => !s.IsMe).Select(s => Body(s.Box)).ToList()
                    : new();
            }
            catch (Exception ex) { Error = ex.Message; Thread.Sleep(50); }
        }
    }

    /// <summary>The analysis picture size - how much the video is scaled down before
    /// detection and recognition run on it. "fast" is the cheap path,
    /// "full" keeps the stream's own width.</summary>
    private int AnalysisWidth() => settings.AiQuality switch { "fast" => 640, "full" => settings.Width, _ => 960 };

    // visible body, roughly: head width + shoulders, down to the frame's bottom edge
    private RectangleF Body(RectangleF f) { float w = f.Width * 2.6f; return new RectangleF(f.X + f.Width / 2 - w / 2, f.Y - f.Height * 0.45f, w, FrameH - (f.Y - f.Height * 0.45f)); }
}
