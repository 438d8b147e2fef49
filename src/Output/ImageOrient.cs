/*
 * Reads an image's EXIF orientation, turns or mirrors its pixels to match, then removes the tag so
 * the picture stays upright without being turned again.
 */
using System.Drawing;

namespace BrimeDor.Output;

public static class ImageOrient
{
    const int OrientationTag = 0x0112;

    /// <summary>Turns a photo upright by its EXIF orientation and drops the tag, so it is never
    /// turned twice.</summary>
    public static void Apply(Image img)
    {
        if (!img.PropertyIdList.Contains(OrientationTag)) return;
        var v = img.GetPropertyItem(OrientationTag)?.Value;
        // A missing value, or one under two bytes, counts as 1, which leaves the pixels as they
        // are.
        int o = v is { Length: >= 2 } ? BitConverter.ToUInt16(v, 0) : 1;
        var flip = o switch
        {
            2 => RotateFlipType.RotateNoneFlipX,
            3 => RotateFlipType.Rotate180FlipNone,
            4 => RotateFlipType.Rotate180FlipX,
            5 => RotateFlipType.Rotate90FlipX,
            6 => RotateFlipType.Rotate90FlipNone,
            7 => RotateFlipType.Rotate270FlipX,
            8 => RotateFlipType.Rotate270FlipNone,
            _ => RotateFlipType.RotateNoneFlipNone,
        };
        // For 1 or any unknown value the pixels stay as they are, but the tag is still removed.
        if (flip != RotateFlipType.RotateNoneFlipNone) img.RotateFlip(flip);
        img.RemovePropertyItem(OrientationTag);
    }
}
