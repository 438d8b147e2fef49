/*
 * Holds a fixed table of camera presets, each a list of steps pairing a property code with a raw
 * value. The codes match those named in PropNames: 0x500E exposure mode, 0xD229 shutter, 0xD226
 * ISO, 0xD224 compensation, 0x5005 white balance and 0x500A focus mode. Values are in the camera's
 * own encoding, which PropNames.Show turns back into text.
 */
namespace BrimeDor.Camera;

public static class Presets
{
    /// <summary>
    /// PropNames.Show displays 0x8053 as Movie M, 0x8054 as Movie Auto and 1 as M (Photo).
    /// </summary>
    const long MovieM = 0x8053, MovieAuto = 0x8054, PhotoM = 1;
    /// <summary>
    /// IsoAuto sets all of the low 24 bits, which Show reads as AUTO. 0x8012 shows as colour temp /
    /// filter, and 0x8004 as AF-C.
    /// </summary>
    const long IsoAuto = 0xFFFFFF, WbAuto = 2, WbColourTemp = 0x8012, AfC = 0x8004;
    public const ushort FieldOfView = 0xD247;
    /// <summary>
    /// Puts the numerator in the high 16 bits and the denominator in the low 16, so Shutter(50) is
    /// 0x10032 and shows as 1/50.
    /// </summary>
    static long Shutter(int den) => 0x10000 | (uint)den;   // numerator 1 (seconds)
    /// <summary>
    /// A getter, so each preset that lists it gets a fresh step setting 0xD247 to 0.
    /// </summary>
    static PresetStep Wide => new(FieldOfView, 0, false);

    /// <summary>
    /// Compensation is in thousandths of a stop: -700 in depth shows as -0.7 EV, and 700 in night
    /// as +0.7 EV. Only auto leaves out shutter, ISO and compensation, and only wide drops the Wide
    /// step and uses photo M.
    /// </summary>
    public static readonly Preset[] All =
    {
        new("natural", "Natural stream", "live",
            "الأساسي لكل يوم · الفتحة على الآخر عشان الخلفية تتغبش، والشتر 1/50 عشان الحركة طبيعية وما يصير ترمش من الإضاءة",
            new[] { new PresetStep(0x500E, MovieM),
                    new(0xD229, Shutter(50)),
                    new(0xD226, IsoAuto),
                    new(0xD224, 0, Live: true),
                    new(0x5005, WbAuto),
                    new(0x500A, AfC),
                    Wide
            },
            SideBySide: true),
        new("wide", "Wide stream", "wide",
            "أوسع زاوية · يستخدم وضع الصور M عشان الكاميرا تعرض الحساس كامل، مع شتر 1/50 والفتحة على الآخر",
            new[] { new PresetStep(0x500E, PhotoM),
                    new(0xD229, Shutter(50)),
                    new(0xD226, IsoAuto),
                    new(0xD224, 0, Live: true),
                    new(0x5005, WbAuto),
                    new(0x500A, AfC)
            },
            SideBySide: true),
        new("depth", "Depth · cinematic", "aperture",
            "عمق أكثر · الخلفية أغمق شوي فتبرز انت، والألوان ثابتة على 4800K وما تتغير مع ضوء الشاشة",
            new[] { new PresetStep(0x500E, MovieM),
                    new(0xD229, Shutter(50)),
                    new(0xD226, IsoAuto),
                    new(0xD224, -700, Live: true),
                    new(0x5005, WbColourTemp),
                    new(0xD20F, 4800, Live: true),
                    new(0x500A, AfC),
                    Wide
            },
            SideBySide: true),
        new("night", "Low light", "moon",
            "للغرفة الخافتة بالليل · يفتّح الصورة، بس ممكن يطلع نويز خفيف",
            new[] { new PresetStep(0x500E, MovieM),
                    new(0xD229, Shutter(50)),
                    new(0xD226, IsoAuto),
                    new(0xD224, 700, Live: true),
                    new(0x5005, WbAuto),
                    new(0x500A, AfC),
                    Wide
            },
            SideBySide: true),
        new("bright", "Bright room", "sun",
            "إضاءة قوية أو نهار · شتر 1/100 يعطي صورة أحدّ وبرضو بدون ترمش",
            new[] { new PresetStep(0x500E, MovieM),
                    new(0xD229, Shutter(100)),
                    new(0xD226, IsoAuto),
                    new(0xD224, 0, Live: true),
                    new(0x5005, WbAuto),
                    new(0x500A, AfC),
                    Wide
            },
            SideBySide: true),
        new("auto", "Full auto", "auto",
            "الكاميرا تقرر كل شي بروحها",
            new[] { new PresetStep(0x500E, MovieAuto),
                    new(0x5005, WbAuto),
                    new(0x500A, AfC),
                    Wide
            },
            SideBySide: false),
    };
}
