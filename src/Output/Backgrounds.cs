/*
 * Replaces a frame's background. Apply asks MakeBackground for a frame-sized background, then
 * blends it into the frame pixel by pixel, using the matte as alpha. MakeBackground either blurs
 * the frame or loads an image file and cover-crops it. The loaded image is cached in picture under
 * pictureKey. Remove rectangles force alpha to zero so only background shows there. Apply disposes
 * the bitmap it receives, so MakeBackground always hands out a fresh one.
 */
using System.Drawing;
using System.Drawing.Imaging;

namespace BrimeDor.Output;

/// Background transforms applied before output/preview. mode: blur/neox/image, with selective remove regions in frame pixel coords.
public sealed class Backgrounds
{
    private Bitmap? picture;           // image mode cache (at current size)
    private string? pictureKey;

    /// Composites the background onto the frame using the matte as alpha (a remove rectangle fully replaces).
    public unsafe void Apply(Bitmap frame, float[] matte, int MW, int MH, string mode, double blur, string? file, List<RectangleF>? remove)
    {
        var W = frame.Width; var H = frame.Height;
        using var bg = MakeBackground(frame, mode, blur, file);
        if (bg == null) return;

        // The matte's aspect ratio gives the largest centred rectangle inside the frame, and sx/sy
        // map frame pixels into matte pixels. Example: a 1920x1080 frame with a 256x256 matte
        // gives innerW=1080, innerH=1080, ox=420, oy=0 and sx=256/1080.
        var frameAR = MW / (float)MH;                                 // mimic the cover-crop that matte was derived from
        var innerH = Math.Min(H, W / frameAR);
        var innerW = Math.Min(W, H * frameAR);
        var ox = (W - innerW) / 2f; var oy = (H - innerH) / 2f;
        var sx = MW / innerW; var sy = MH / innerH;

        var fd = frame.LockBits(new Rectangle(0, 0, W, H), ImageLockMode.ReadWrite, PixelFormat.Format24bppRgb);
        var bd = bg.LockBits(new Rectangle(0, 0, W, H), ImageLockMode.ReadOnly, PixelFormat.Format24bppRgb);
        try
        {
            var rects = remove ?? new List<RectangleF>();
            for (int y = 0; y < H; y++)
            {
                var fp = (byte*)fd.Scan0 + y * fd.Stride;
                var bp = (byte*)bd.Scan0 + y * bd.Stride;
                // The 0.5 shift aligns pixel centres. Clamping makes pixels outside the inner
                // rectangle reuse the matte's border rows and columns.
                float my = (y - oy) * sy - 0.5f; int my0 = Math.Clamp((int)MathF.Floor(my), 0, MH - 1); int my1 = Math.Min(MH - 1, my0 + 1); float fy = Math.Clamp(my - my0, 0f, 1f);
                for (int x = 0; x < W; x++)
                {
                    float mx = (x - ox) * sx - 0.5f; int mx0 = Math.Clamp((int)MathF.Floor(mx), 0, MW - 1); int mx1 = Math.Min(MW - 1, mx0 + 1); float fx = Math.Clamp(mx - mx0, 0f, 1f);
                    float a = (matte[my0 * MW + mx0] * (1 - fx) + matte[my0 * MW + mx1] * fx) * (1 - fy)
                            + (matte[my1 * MW + mx0] * (1 - fx) + matte[my1 * MW + mx1] * fx) * fy;
                    // Values at or below 0.06 become 0 and values at or above 0.92 become 1, with
                    // a linear ramp between. Example: 0.49 becomes 0.43/0.86 = 0.5.
                    a = Math.Clamp((a - 0.06f) / 0.86f, 0f, 1f);
                    if (rects.Count > 0 && a > 0) foreach (var r in rects) if (r.Contains(x, y)) { a = 0f; break; }
                    int o = x * 3;
                    // With a=1 the frame pixel stays and with a=0 the background pixel replaces
                    // it. All three channels use the same formula, so byte order does not matter.
                    fp[o] = (byte)(bp[o] + (fp[o] - bp[o]) * a);
                    fp[o + 1] = (byte)(bp[o + 1] + (fp[o + 1] - bp[o + 1]) * a);
                    fp[o + 2] = (byte)(bp[o + 2] + (fp[o + 2] - bp[o + 2]) * a);
                }
            }
        }
        finally { frame.UnlockBits(fd); bg.UnlockBits(bd); }
    }

    private Bitmap? MakeBackground(Bitmap frame, string mode, double blur, string? file)
    {
        int W = frame.Width, H = frame.Height;
        if (mode == "blur")
        {
            // Heavy blur = downscale then upscale (cheap, plenty soft). 0=light .. 1=heavy.
            float factor = (float)(3 + Math.Clamp(blur, 0, 1) * 21);
            int sw = Math.Max(4, (int)(W / factor)); int sh = Math.Max(4, (int)(H / factor));
            // Shrinking passes through a bitmap twice the final size, which is at least 8 px on
            // each side.
            using var half = new Bitmap(Math.Max(sw * 2, 8), Math.Max(sh * 2, 8), PixelFormat.Format24bppRgb);
            using (var g = Graphics.FromImage(half)) { g.InterpolationMode = System.Drawing.Drawing2D.InterpolationMode.HighQualityBilinear; g.DrawImage(frame, 0, 0, half.Width, half.Height); }
            using var small = new Bitmap(sw, sh, PixelFormat.Format24bppRgb);
            using (var g = Graphics.FromImage(small)) { g.InterpolationMode = System.Drawing.Drawing2D.InterpolationMode.HighQualityBilinear; g.DrawImage(half, 0, 0, sw, sh); }
            var outBmp = new Bitmap(W, H, PixelFormat.Format24bppRgb);
            // The image is drawn 2 px past every edge, so its outer border lies outside the
            // bitmap.
            using (var g = Graphics.FromImage(outBmp)) { g.InterpolationMode = System.Drawing.Drawing2D.InterpolationMode.HighQualityBicubic; g.PixelOffsetMode = System.Drawing.Drawing2D.PixelOffsetMode.Half; g.DrawImage(small, new Rectangle(-2, -2, W + 4, H + 4)); }
            return outBmp;
        }

        // Any mode other than blur, neox or image yields no path. MakeBackground then returns null
        // and Apply leaves the frame unchanged.
        string? path = mode == "neox" ? Path.Combine(AppContext.BaseDirectory, "wwwroot", "standby.jpg") : mode == "image" ? file : null;
        if (string.IsNullOrEmpty(path) || !File.Exists(path)) return null;
        // Including the size and the file's write time in the key forces a reload when the frame
        // is resized or the file changes.
        var key = $"{path}|{W}x{H}|{File.GetLastWriteTimeUtc(path).Ticks}";
        if (picture == null || pictureKey != key)
        {
            picture?.Dispose();
            using var src = Image.FromFile(path);
            ImageOrient.Apply(src);
            picture = new Bitmap(W, H, PixelFormat.Format24bppRgb);
            using var g = Graphics.FromImage(picture);
            g.InterpolationMode = System.Drawing.Drawing2D.InterpolationMode.HighQualityBicubic;
            // Scaling by the larger ratio covers the whole frame, and the overflow is cropped
            // evenly. Example: a 1000x1000 image in 1920x1080 scales by 1.92 and is drawn at
            // y=-420.
            var scale = Math.Max(W / (float)src.Width, H / (float)src.Height); // cover-crop
            float dw = src.Width * scale, dh = src.Height * scale;
            g.DrawImage(src, (W - dw) / 2, (H - dh) / 2, dw, dh);
            pictureKey = key;
        }
        // A copy is returned because Apply disposes it and the cache must survive.
        return new Bitmap(picture);
    }
}
