/*
 * Maps device property codes to display names and turns raw property values into readable text.
 * Name looks a code up in Names. Show chooses a format by code, unpacking values such as shutter
 * fractions and 24-bit ISO, and prints codes it does not handle as plain decimal.
 */
namespace BrimeDor.Camera;

/// <summary>Device property codes and how their values are shown. A code without a known name
/// falls back to 0xXXXX.</summary>
public static class PropNames
{
    public const ushort
        Battery = 0xD218, ExposureMode = 0x500E, Iso = 0xD226, Shutter = 0xD229,
        ExpComp = 0xD224, IsoActual = 0xD21E, ShutterActual = 0xD20D, ExpCompActual = 0x5010,
        Aperture = 0x5007, WhiteBalance = 0x5005, ColorTemp = 0xD20F, FocusMode = 0x500A,
        LiveViewStatus = 0xD221,
        BtnHalfPress = 0xD2C1, BtnShutter = 0xD2C2,
        BtnMovie = 0xD2C8;

    /// <summary>
    /// Codes missing from Names, such as 0xD247, come back as four-digit hex text like 0xD247.
    /// </summary>
    public static string Name(ushort c) => Names.TryGetValue(c, out var n) ? n : $"0x{c:X4}";

    /// <summary>
    /// Aperture is in hundredths, so 280 shows as f/2.8. Compensation is first cast to a signed
    /// 16-bit value, so raw 0xFD44 becomes -700 and shows as -0.7 EV, while zero prints as 0.0 EV.
    /// Shutter holds the numerator in bits 16 to 31 and the denominator in bits 0 to 15, with 0
    /// shown as BULB. ISO reads only the low 24 bits, where all ones mean AUTO. Exposure-mode
    /// ranges index into arrays, so 0x8053 minus 0x8050 gives index 3, Movie M.
    /// </summary>
    public static string Show(ushort c, long x) => c switch
    {
        Aperture => x > 0 ? $"f/{x / 100.0:0.0}" : "--",
        ExpCompActual or ExpComp => $"{(short)x / 1000.0:+0.0;-0.0;0.0} EV",
        ColorTemp => x == 0 ? "--" : $"{x} K",
        0xD218 => x >= 0 ? $"{x}%" : "--",
        ShutterActual or Shutter => x == 0 ? "BULB"
            : ShutterText(x >> 16 & 0xFFFF, x & 0xFFFF),
        IsoActual or Iso => (x & 0xFFFFFF) switch { 0xFFFFFF => "AUTO", var v => ((long)v).ToString() },
        ExposureMode => x switch
        {
            1 => "M (Photo)",
            2 => "P (Photo)",
            3 => "A (Photo)",
            4 => "S (Photo)",
            0x8000 => "Intelligent Auto",
            0x8001 => "Superior Auto",
            var v => v >= 0x8050 && v <= 0x8054
                ? new[] { "Movie P", "Movie A", "Movie S", "Movie M", "Movie Auto" }[v - 0x8050]
                : v is >= 0x8084 and <= 0x8087
                ? new[] { "S&Q P", "S&Q A", "S&Q S", "S&Q M" }[v - 0x8084]
                : $"0x{v:X}"
        },
        WhiteBalance => x switch
        {
            0x0002 => "Auto",
            0x0004 => "Daylight",
            0x0006 => "Incandescent",
            0x0007 => "Flash",
            0x8010 => "Cloudy",
            0x8011 => "Shade",
            0x8012 => "Colour temp / filter",
            var v when v is >= 0x8001 and <= 0x8004 => new[] { "Fluor: warm white", "Fluor: cool white", "Fluor: day white", "Fluor: daylight" }[v - 0x8001],
            0x8020 => "Custom 1",
            0x8021 => "Custom 2",
            0x8022 => "Custom 3",
            0x8023 => "Underwater auto",
            var v => $"0x{v:X}"
        },
        FocusMode => x switch
        {
            0x1 => "MF",
            0x2 => "AF-S",
            0x8004 => "AF-C",
            0x8005 => "AF-A",
            0x8006 => "DMF",
            var v => $"0x{v:X}"
        },
        _ => x.ToString()
    };

    /// <summary>
    /// Checks the denominator before the numerator. A denominator of 0 gives --, and 1 gives whole
    /// seconds such as 30". A numerator of 1 gives a fraction like 1/50. Anything else divides, so
    /// 25 over 10 shows as 2.5".
    /// </summary>
    static string ShutterText(long num, long den) => num switch
    {
        _ when den == 0 => "--",
        _ when den == 1 => $"{num}\"",
        1 => $"1/{den}",
        _ => $"{(double)num / den:0.#}\""
    };

    public static readonly ushort[] Steppers = { Aperture };

    /// <summary>
    /// Both 0x5003 and 0xD203 carry the name Image size, so a name does not map back to a single
    /// code.
    /// </summary>
    public static readonly Dictionary<ushort, string> Names = new()
    {
        { 0x5003, "Image size" },
        { 0x5004, "Image quality" },
        { 0x5005, "White balance" },
        { 0x5007, "Aperture" },
        { 0x500A, "Focus mode" },
        { 0x500B, "Metering" },
        { 0x500C, "Flash mode" },
        { 0x500E, "Exposure mode" },
        { 0x5010, "Exposure comp (actual)" },
        { 0x5013, "Drive mode" },
        { 0xD200, "Flash comp" },
        { 0xD201, "DRO / HDR" },
        { 0xD203, "Image size" },
        { 0xD20D, "Shutter (actual)" },
        { 0xD20F, "Colour temp" },
        { 0xD211, "Aspect ratio" },
        { 0xD213, "Focus status" },
        { 0xD215, "Zoom" },
        { 0xD218, "Battery" },
        { 0xD21B, "Picture effect" },
        { 0xD21E, "ISO (actual)" },
        { 0xD221, "Live View" },
        { 0xD222, "Save destination" },
        { 0xD224, "Exposure comp" },
        { 0xD226, "ISO" },
        { 0xD229, "Shutter speed" }
    };

    /// <summary>
    /// Holds the settable codes rather than the actual-value codes such as 0xD21E or 0xD20D, though
    /// Show formats each pair the same way.
    /// </summary>
    public static readonly ushort[] Main = { ExposureMode, Iso, Shutter, Aperture, ExpComp, WhiteBalance, ColorTemp, FocusMode };
}
