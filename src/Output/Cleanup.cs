using System.Drawing;
using System.Drawing.Imaging;

namespace BrimeDor.Output;

public class MaskStroke { public float R { get; set; } public List<float[]> P { get; set; } = new(); }   // R = radius as fraction of width

/// Clean-out: fills manually marked regions (screen, object, glare, non-mirror branding) with a mask-rasterised,
/// background-aware inpaint - marked pixels take a distance-weighted average of ring pixels that lie OUTSIDE the
/// marked region, and the fill is feathered toward the edges (no blotch).
public sealed class Cleanup
{
    private string key = "";
    private int w, h;
    private int[] targets = Array.Empty<int>();   // marked pixel indices, in sweep order
    private int[] srcIdx = Array.Empty<int>();    // 8 supports per target (pixel index), -1 = none
    private float[] srcW = Array.Empty<float>();
    private float[] edge = Array.Empty<float>();  // per-target feather strength; 1 = full fill, lower = preserve the original a little

    public void Apply(Bitmap bmp, List<MaskStroke>? strokes)
    {
        if (strokes == null || strokes.Count == 0) return;
        // The hash folds in every point, so moving one point changes the key even when counts and
        // radius sums stay the same.
        int hash = 17; foreach (var s in strokes) { hash = hash * 31 + s.R.GetHashCode(); foreach (var p in s.P) { hash = hash * 31 + p[0].GetHashCode(); hash = hash * 31 + p[1].GetHashCode(); } }
        var k = $"{bmp.Width}x{bmp.Height}|{strokes.Count}|{strokes.Sum(s => s.P.Count)}|{strokes.Sum(s => s.R):0.0000}|{hash}";
        // The mask and its sampling tables are rebuilt only when the strokes or frame size change;
        // otherwise each frame reuses them.
        if (k != key) Build(bmp.Width, bmp.Height, strokes, k);
        if (targets.Length == 0) return;
        Fill(bmp);
    }

    private unsafe void Build(int width, int height, List<MaskStroke> strokes, string k)
    {
        w = width; h = height; key = k;
        var inMask = new bool[w * h];
        using (var bmp = new Bitmap(w, h, PixelFormat.Format24bppRgb))
        {
            using (var g = Graphics.FromImage(bmp))
            {
                g.Clear(Color.Black); g.SmoothingMode = System.Drawing.Drawing2D.SmoothingMode.AntiAlias;
                foreach (var s in strokes)
                {
                    // Radius is at least 1.5 pixels so tiny strokes still mark something.
                    float r = Math.Max(1.5f, s.R * w);
                    using var pen = new Pen(Color.White, r * 2f) { StartCap = System.Drawing.Drawing2D.LineCap.Round, EndCap = System.Drawing.Drawing2D.LineCap.Round, LineJoin = System.Drawing.Drawing2D.LineJoin.Round };
                    var pts = s.P.Select(p => new PointF(p[0] * w, p[1] * h)).ToArray();
                    // A single point draws a dot since DrawLines needs two or more points.
                    if (pts.Length == 1) g.FillEllipse(Brushes.White, pts[0].X - r, pts[0].Y - r, r * 2, r * 2);
                    else if (pts.Length > 1) g.DrawLines(pen, pts);
                }
            }
            var bd = bmp.LockBits(new Rectangle(0, 0, w, h), ImageLockMode.ReadOnly, PixelFormat.Format24bppRgb);
            // Threshold above 100 keeps only the solid part of the anti-aliased edge as marked.
            for (int y = 0; y < h; y++) { var p = (byte*)bd.Scan0 + y * bd.Stride; for (int x = 0; x < w; x++) inMask[y * w + x] = p[x * 3] > 100; }
            bmp.UnlockBits(bd);
        }

        // Sweep the mask row by row - the nearest unmarked pixel in each of 8 directions, weighted by inverse squared distance -
        // and feather each fill by the distance to the nearest non-marked pixel (pixels close to the mask edge get a lower
        // weight so the original shows through a little there, deeper pixels get the full fill).
        var tgt = new List<int>(); var six = new List<int>(); var sw = new List<float>(); var edg = new List<float>();
        int[] dx = { 1, -1, 0, 0, 1, 1, -1, -1 }, dy = { 0, 0, 1, -1, 1, -1, 1, -1 };
        // Each ray searches at most a third of the longer side; a ray that reaches that limit or
        // the border contributes nothing.
        int limit = Math.Max(w, h) / 3;
        for (int y = 0; y < h; y++) for (int x = 0; x < w; x++)
        {
            if (!inMask[y * w + x]) continue;
            tgt.Add(y * w + x);
            float nearest = float.MaxValue;
            for (int d = 0; d < 8; d++)
            {
                int px = x, py = y, s = 0, outIdx = -1;
                while (s++ < limit)
                {
                    px += dx[d]; py += dy[d];
                    if (px < 0 || py < 0 || px >= w || py >= h) break;
                    // Prefers the pixel two steps further out so the sample sits clear of the mask
                    // edge; falls back to the first unmarked pixel if that spot is marked again.
                    if (!inMask[py * w + px]) { int cx = Math.Clamp(px + dx[d] * 2, 0, w - 1), cy = Math.Clamp(py + dy[d] * 2, 0, h - 1); outIdx = inMask[cy * w + cx] ? py * w + px : cy * w + cx; break; }
                }
                // Diagonal steps count as about 1.414 so diagonal supports are weighted by true
                // distance.
                float dist = s * (d >= 4 ? 1.414f : 1f);
                // Weight 1/(d²+1): a support 1 pixel away weighs 0.5, one 4 pixels away about
                // 0.06. Exactly 8 entries are added per target, so index i*8+d lines up in Fill.
                six.Add(outIdx); sw.Add(outIdx < 0 ? 0 : 1f / (dist * dist + 1f));
                if (outIdx >= 0) nearest = Math.Min(nearest, dist);
            }
            // Example: nearest support 1 pixel away gives 0.4, raised to 0.55; at 2.5 pixels or
            // deeper the fill is full.
            edg.Add(Math.Clamp(nearest / 2.5f, 0.55f, 1f));
        }
        targets = tgt.ToArray(); srcIdx = six.ToArray(); srcW = sw.ToArray(); edge = edg.ToArray();
    }

    private unsafe void Fill(Bitmap bmp)
    {
        var bd = bmp.LockBits(new Rectangle(0, 0, w, h), ImageLockMode.ReadWrite, PixelFormat.Format24bppRgb);
        try
        {
            byte* basePtr = (byte*)bd.Scan0; int stride = bd.Stride;
            int n = targets.Length;
            // Colours are all computed before any are written, so fills read only the original
            // frame and not earlier filled pixels.
            var col = new byte[n * 3]; var fb = new bool[n];
            for (int i = 0; i < n; i++)
            {
                float r = 0, g = 0, b = 0, tw = 0;
                for (int d = 0; d < 8; d++)
                {
                    int o = srcIdx[i * 8 + d];
                    if (o < 0) continue;
                    // BGR byte order: offset 2 is red, 0 is blue.
                    float wt = srcW[i * 8 + d]; byte* p = basePtr + (o / w) * stride + (o % w) * 3;
                    r += p[2] * wt; g += p[1] * wt; b += p[0] * wt; tw += wt;
                }
                // Targets with no support in any direction are left as they are.
                if (tw <= 0) { fb[i] = true; continue; }
                col[i * 3] = (byte)(b / tw); col[i * 3 + 1] = (byte)(g / tw); col[i * 3 + 2] = (byte)(r / tw);
            }
            for (int i = 0; i < n; i++)
            {
                if (fb[i]) continue;
                int t = targets[i]; byte* p = basePtr + (t / w) * stride + (t % w) * 3;
                float a = edge[i];   // feather: move only part of the way toward the fill near the mask edge
                p[0] = (byte)(p[0] + (col[i * 3] - p[0]) * a); p[1] = (byte)(p[1] + (col[i * 3 + 1] - p[1]) * a); p[2] = (byte)(p[2] + (col[i * 3 + 2] - p[2]) * a);
            }
        }
        finally { bmp.UnlockBits(bd); }
    }
}
