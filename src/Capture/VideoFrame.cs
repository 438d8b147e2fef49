using System.Drawing;
using System.Drawing.Drawing2D;
using System.Drawing.Imaging;
using System.Runtime.InteropServices;

namespace BrimeDor.Capture;

/// <summary>One picture from a source: a JPEG (USB live view) or raw 24-bit top-down BGR rows
/// (capture card). Reference counted: the last Dispose hands a raw buffer back to its pool.</summary>
public sealed class VideoFrame : IDisposable
{
    public long Id { get; }
    readonly byte[]? jpeg;
    readonly byte[]? pixels;
    readonly int stride;
    readonly Action<byte[]>? release;
    int refs = 1;
    int w, h;

    public VideoFrame(long id, byte[] jpeg) { Id = id; this.jpeg = jpeg; }

    public VideoFrame(long id, byte[] pixels, int w, int h, int stride, Action<byte[]> release)
    {
        Id = id; this.pixels = pixels; this.w = w; this.h = h; this.stride = stride; this.release = release;
    }

    public bool IsRaw => pixels != null;
    public int Width { get { ReadSize(); return w; } }
    public int Height { get { ReadSize(); return h; } }

    /// <summary>Format24bppRgb's row stride: 3 bytes a pixel, padded to whole 32-bit words.</summary>
    public static int StrideFor(int width) => (width * 3 + 3) & ~3;

    // A JPEG's size is read from its header only when someone asks for it.
    void ReadSize()
    {
        if (w > 0 || jpeg == null) return;
        try
        {
            using var ms = new MemoryStream(jpeg);
            using var img = Image.FromStream(ms, false, false);
            h = img.Height; w = img.Width;
        }
        catch { }
    }

    /// <summary>False once the last reference is gone: the buffer may already be reused.</summary>
    public bool TryAddRef()
    {
        while (true)
        {
            int r = Volatile.Read(ref refs);
            if (r <= 0) return false;
            if (Interlocked.CompareExchange(ref refs, r + 1, r) == r) return true;
        }
    }

    public void Dispose()
    {
        if (Interlocked.Decrement(ref refs) == 0 && pixels != null) release?.Invoke(pixels);
    }

    /// <summary>A new 24-bit bitmap of this picture at the given width (the height keeps the
    /// aspect); 0 or less keeps the frame's own size.</summary>
    public Bitmap Scaled(int width)
    {
        using var full = Full();
        if (width <= 0 || width == full.Width) return full.Clone(new Rectangle(0, 0, full.Width, full.Height), PixelFormat.Format24bppRgb);
        int height = Math.Max(1, (int)Math.Round(full.Height * (double)width / full.Width));
        var bmp = new Bitmap(width, height, PixelFormat.Format24bppRgb);
        using var g = Graphics.FromImage(bmp);
        g.InterpolationMode = InterpolationMode.Bilinear;
        g.PixelOffsetMode = PixelOffsetMode.Half;
        // Edge pixels are mirrored outward, so the filter blends no dark border into the picture.
        using var wrap = new ImageAttributes();
        wrap.SetWrapMode(WrapMode.TileFlipXY);
        g.DrawImage(full, new Rectangle(0, 0, width, height), 0, 0, full.Width, full.Height, GraphicsUnit.Pixel, wrap);
        return bmp;
    }

    // The whole picture as a bitmap the caller disposes.
    Bitmap Full()
    {
        if (jpeg != null)
        {
            using var ms = new MemoryStream(jpeg);
            using var img = Image.FromStream(ms);
            w = img.Width; h = img.Height;
            return new Bitmap(img);
        }
        var bmp = new Bitmap(w, h, PixelFormat.Format24bppRgb);
        var d = bmp.LockBits(new Rectangle(0, 0, w, h), ImageLockMode.WriteOnly, PixelFormat.Format24bppRgb);
        try
        {
            for (int y = 0; y < h; y++) Marshal.Copy(pixels!, y * stride, d.Scan0 + y * d.Stride, w * 3);
        }
        finally { bmp.UnlockBits(d); }
        return bmp;
    }

    /// <summary>An almost black raw picture: what a card sends when nothing is plugged into it.</summary>
    public bool IsFlat() => Dark(pixels!, w, h, stride);

    // Samples about 64x64 points; one clearly lit point means there is a picture.
    static bool Dark(byte[] p, int w, int h, int stride)
    {
        int sx = Math.Max(1, w / 64), sy = Math.Max(1, h / 64);
        for (int y = 0; y < h; y += sy)
            for (int x = 0; x < w; x += sx)
            {
                int o = y * stride + x * 3;
                if (p[o] > 32 || p[o + 1] > 32 || p[o + 2] > 32) return false;
            }
        return true;
    }

    public byte[] ToJpeg(int width, int quality)
    {
        using var bmp = Scaled(width);
        return Jpeg(bmp, Math.Clamp(quality, 1, 100));
    }

    static readonly ImageCodecInfo JpegCodec = ImageCodecInfo.GetImageEncoders().First(c => c.FormatID == ImageFormat.Jpeg.Guid);

    /// <summary>A bitmap as a JPEG at the given quality (frames, the output's preview, thumbnails).</summary>
    public static byte[] Jpeg(Bitmap b, int quality)
    {
        using var ms = new MemoryStream();
        using var ep = new EncoderParameters(1);
        ep.Param[0] = new EncoderParameter(System.Drawing.Imaging.Encoder.Quality, (long)quality);
        b.Save(ms, JpegCodec, ep);
        return ms.ToArray();
    }
}
