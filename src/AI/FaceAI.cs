/*
 * Detects faces in a bitmap and turns each one into a unit-length feature vector, using two ONNX
 * sessions that the constructor loads once. Detect scales the frame into the detector's input size
 * and reads per-stride score, box and landmark grids back into frame coordinates, then drops
 * overlapping boxes. Embed takes one of those Face results, maps its five landmarks onto a fixed
 * 112×112 template and runs the recognition model on that aligned crop. Two embeddings are
 * compared with Cosine against SamePerson, and Dispose releases both sessions.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Linq;
using Microsoft.ML.OnnxRuntime;
using Microsoft.ML.OnnxRuntime.Tensors;

namespace BrimeDor.AI;

/// <summary>官方廠商模型：YuNet(偵測+五點) + SFace(特徵)。零訓練、零第三方原始碼。</summary>
public sealed class FaceAI : IDisposable
{
    private readonly InferenceSession det, rec;
    private readonly string detIn, recIn;
    private readonly int inW, inH;                           // 不寫死：以模型輸入為準
    /// <summary>
    /// Compared against the value Cosine returns for two Embed results.
    /// </summary>
    public const float SamePerson = 0.36f;                   // SFace cosine 官方門檻

    public FaceAI(string modelDir)
    {
        // Both sessions share these options; the sessions no longer need them once created.
        using var o = new SessionOptions { IntraOpNumThreads = 4, GraphOptimizationLevel = GraphOptimizationLevel.ORT_ENABLE_ALL };
        det = new InferenceSession(Path.Combine(modelDir, "face_detection_yunet_2023mar.onnx"), o);
        // If the second model fails to load, the first session is disposed before the exception is
        // rethrown, so a failed constructor holds no native session.
        try { rec = new InferenceSession(Path.Combine(modelDir, "face_recognition_sface_2021dec.onnx"), o); }
        catch { det.Dispose(); throw; }
        detIn = det.InputMetadata.Keys.First();
        recIn = rec.InputMetadata.Keys.First();
        var dims = det.InputMetadata[detIn].Dimensions;
        // A dimension that is not positive (a dynamic axis) or an input that is not
        // four-dimensional falls back to 640.
        inH = dims.Length == 4 && dims[2] > 0 ? dims[2] : 640;
        inW = dims.Length == 4 && dims[3] > 0 ? dims[3] : 640;
    }

    /// <summary>
    /// Builds a diagnostic string listing each model's input names with their dimensions joined by
    /// "x", plus the detector's output names.
    /// </summary>
    public string Describe() =>
        $"YuNet in {string.Join(",", det.InputMetadata.Select(k => k.Key + "[" + string.Join("x", k.Value.Dimensions) + "]"))} " +
        $"out {string.Join(",", det.OutputMetadata.Keys)} · SFace in {string.Join(",", rec.InputMetadata.Select(k => k.Key + "[" + string.Join("x", k.Value.Dimensions) + "]"))}";

    // ---------- YuNet 偵測：letterbox 8/16/32 三步長 ----------
    public unsafe List<Face> Detect(Bitmap frame, float minScore = 0.6f)
    {
        int W = inW, H = inH;                                // 依模型契約取得輸入尺寸
        // The frame is scaled uniformly to fit and drawn at the top-left, with black padding for
        // the rest. For example, 1280×720 into 640×640 gives scale 0.5, so the image fills
        // 640×360.
        float scale = Math.Min(W / (float)frame.Width, H / (float)frame.Height);
        int nh = (int)Math.Round(frame.Height * scale);

        var t = new DenseTensor<float>(new[] { 1, 3, H, W });
        using (var canvas = new Bitmap(W, H, System.Drawing.Imaging.PixelFormat.Format24bppRgb))
        {
            using (var g = Graphics.FromImage(canvas))
            {
                g.Clear(Color.Black);
                g.InterpolationMode = System.Drawing.Drawing2D.InterpolationMode.Bilinear;
                g.DrawImage(frame, 0, 0, (int)Math.Round(frame.Width * scale), nh);
            }
            var bd = canvas.LockBits(new Rectangle(0, 0, W, H),
                System.Drawing.Imaging.ImageLockMode.ReadOnly, System.Drawing.Imaging.PixelFormat.Format24bppRgb); // BGR 原色
            try
            {
                // Fills a planar 1×3×H×W tensor in B, G, R channel order with raw 0–255 values.
                // Rows are read through Stride because locked rows can be padded.
                var data = t.Buffer.Span; int plane = W * H;
                for (int y = 0; y < H; y++)
                {
                    byte* row = (byte*)bd.Scan0 + y * bd.Stride;
                    for (int x = 0; x < W; x++)
                    {
                        int bp = y * W + x;
                        data[bp] = row[x * 3];                    // B
                        data[plane + bp] = row[x * 3 + 1];        // G
                        data[2 * plane + bp] = row[x * 3 + 2];    // R
                    }
                }
            }
            finally { canvas.UnlockBits(bd); }
        }

        using var r = det.Run(new[] { NamedOnnxValue.CreateFromTensor(detIn, t) });
        var outs = r.ToDictionary(k => k.Name, k => k.AsTensor<float>());

        var faces = new List<Face>();
        foreach (int s in new[] { 8, 16, 32 })
        {
            // A stride is skipped only when its cls output is absent; if cls exists, the obj, bbox
            // and kps outputs of that stride must also exist.
            if (!outs.TryGetValue($"cls_{s}", out var cls)) continue;
            var obj = outs[$"obj_{s}"]; var bbox = outs[$"bbox_{s}"]; var kps = outs[$"kps_{s}"];
            // There is one grid cell per stride step. At 640×640 and stride 8 that is 80×80 cells,
            // and cell a indexes 4 box values and 10 landmark values.
            int cols = W / s, rows = H / s;
            for (int gy = 0; gy < rows; gy++)
                for (int gx = 0; gx < cols; gx++)
                {
                    int a = gy * cols + gx;
                    // The score is the geometric mean of the clamped class and object values, so
                    // 0.81 and 0.49 give sqrt(0.3969) = 0.63, which passes the default 0.6.
                    float sc = MathF.Sqrt(Math.Clamp(cls.GetValue(a), 0f, 1f) * Math.Clamp(obj.GetValue(a), 0f, 1f));
                    if (sc < minScore) continue;
                    // Box centres are cell position plus offset times stride, and sizes are exp of
                    // the value times stride. Dividing by scale maps them back to frame pixels.
                    // For example, stride 16, gx 10 and offset 0.5 give 168, which is 336 in a
                    // frame scaled by 0.5.
                    float cx = (gx + bbox.GetValue(a * 4 + 0)) * s, cy = (gy + bbox.GetValue(a * 4 + 1)) * s;
                    float bw = MathF.Exp(bbox.GetValue(a * 4 + 2)) * s, bh = MathF.Exp(bbox.GetValue(a * 4 + 3)) * s;
                    var pts = new PointF[5];
                    for (int i = 0; i < 5; i++)
                        pts[i] = new PointF((gx + kps.GetValue(a * 10 + 2 * i)) * s / scale,
                                            (gy + kps.GetValue(a * 10 + 2 * i + 1)) * s / scale);
                    faces.Add(new Face(new RectangleF((cx - bw / 2) / scale, (cy - bh / 2) / scale, bw / scale, bh / scale),
                                       pts, sc));
                }
        }
        return Nms(faces, 0.3f);
    }

    /// <summary>
    /// Greedy suppression works by visiting faces from highest score down and keeping a face only
    /// if its overlap with every kept face is below iouMax.
    /// </summary>
    private static List<Face> Nms(List<Face> faces, float iouMax)
    {
        var kept = new List<Face>();
        foreach (var f in faces.OrderByDescending(f => f.Score))
            if (kept.All(k => Iou(k.Box, f.Box) < iouMax)) kept.Add(f);
        return kept;
    }

    /// <summary>
    /// For two 10×10 boxes shifted 5 apart horizontally, the intersection is 50 and the union is
    /// 150, giving 0.33. Detect therefore drops the lower-scored one at its 0.3 limit.
    /// </summary>
    public static float Iou(RectangleF a, RectangleF b)
    {
        var i = RectangleF.Intersect(a, b);
        if (i.IsEmpty) return 0;
        float inter = i.Width * i.Height;
        return inter / (a.Width * a.Height + b.Width * b.Height - inter);
    }

    // ---------- SFace 特徵：相似變換擺正 112×112 後 1×3×112×112（RGB 排序，SFace 原生輸入） ----------
    private static readonly PointF[] Ref =
    {
        new(38.2946f, 51.6963f), new(73.5318f, 51.5014f), new(56.0252f, 71.7366f),
        new(41.5493f, 92.3655f), new(70.7299f, 92.2041f)
    };

    /// <summary>取官方 5 點對應的正規化相似變換（源→參考 112×112）。</summary>
    private static (float a, float b, float tx, float ty) Similarity(PointF[] src, PointF[] dst)
    {
        // 相似變換 = [a -b tx; b a ty]；以兩組質心最小二乘解（5 點）
        int n = src.Length;
        float sx = 0, sy = 0, dx = 0, dy = 0;
        for (int i = 0; i < n; i++) { sx += src[i].X; sy += src[i].Y; dx += dst[i].X; dy += dst[i].Y; }
        sx /= n; sy /= n; dx /= n; dy /= n;
        float A = 0, B = 0, C = 0; // 縮放 a=A/C, 旋轉 b=B/C
        for (int i = 0; i < n; i++)
        {
            float x1 = src[i].X - sx, y1 = src[i].Y - sy, x2 = dst[i].X - dx, y2 = dst[i].Y - dy;
            A += x1 * x2 + y1 * y2; B += x1 * y2 - y1 * x2; C += x1 * x1 + y1 * y1;
        }
        float a = A / C, b = B / C;
        return (a, b, dx - (a * sx - b * sy), dy - (b * sx + a * sy));
    }

    public unsafe float[] Embed(Bitmap frame, Face face)
    {
        var (a, b, tx, ty) = Similarity(face.Landmarks, Ref);
        // 反向映射：對每個 112 輸出像素，逆相似變換取來源色
        float det = a * a + b * b;
        // The inverse of [a −b; b a] is [a b; −b a] divided by a²+b², which lets each output pixel
        // be pulled back into the source frame.
        float ia = a / det, ib = -b / det;                      // 逆變換
        var t = new DenseTensor<float>(new[] { 1, 3, 112, 112 });
        var bd = frame.LockBits(new Rectangle(0, 0, frame.Width, frame.Height),
            System.Drawing.Imaging.ImageLockMode.ReadOnly, System.Drawing.Imaging.PixelFormat.Format24bppRgb); // BGR 原色
        try
        {
            var data = t.Buffer.Span; int plane = 112 * 112;
            int W = frame.Width, H = frame.Height, stride = bd.Stride;
            byte* scan = (byte*)bd.Scan0;
            for (int v = 0; v < 112; v++)
            {
                for (int u = 0; u < 112; u++)
                {
                    float dxr = u - tx, dyr = v - ty;
                    float sxp = ia * dxr - ib * dyr, syp = ib * dxr + ia * dyr;   // 取回來源坐標
                    int x0 = (int)MathF.Floor(sxp), y0 = (int)MathF.Floor(syp);
                    float fx = sxp - x0, fy = syp - y0;
                    float R = 0, G = 0, B = 0;
                    // Bit 0 of k selects the right column and bit 1 the lower row. With fx 0.25
                    // and fy 0.5, the weights are 0.375, 0.125, 0.375 and 0.125. Coordinates are
                    // clamped, so samples outside the frame repeat edge pixels.
                    for (int k = 0; k < 4; k++)                                   // 雙線性 2×2
                    {
                        int px = Math.Clamp(x0 + (k & 1), 0, W - 1), py = Math.Clamp(y0 + (k >> 1), 0, H - 1);
                        float wgt = ((k & 1) == 1 ? fx : 1 - fx) * ((k >> 1) == 1 ? fy : 1 - fy);
                        byte* p = scan + py * stride + px * 3;                    // BGR
                        R += p[2] * wgt; G += p[1] * wgt; B += p[0] * wgt;
                    }
                    int idx = v * 112 + u;
                    // Unlike Detect's B, G, R planes, this tensor is written in R, G, B plane
                    // order.
                    data[idx] = R; data[plane + idx] = G; data[2 * plane + idx] = B;  // RGB 排序
                }
            }
        }
        finally { frame.UnlockBits(bd); }
        using var r = rec.Run(new[] { NamedOnnxValue.CreateFromTensor(recIn, t) });
        var emb = r.First().AsTensor<float>().ToArray();
        // L2-normalising here is what lets Cosine compute the score as a plain dot product.
        float n = MathF.Sqrt(emb.Sum(v => v * v)); for (int i = 0; i < emb.Length; i++) emb[i] /= n;
        return emb;
    }

    public static float Cosine(float[] a, float[] b)
    {
        // Returns 0 for null, empty or different-length vectors, which is below SamePerson.
        if (a == null || b == null || a.Length != b.Length || a.Length == 0) return 0;
        float s = 0; for (int i = 0; i < a.Length; i++) s += a[i] * b[i];
        return s;
    }

    public void Dispose() { det.Dispose(); rec.Dispose(); }
}
