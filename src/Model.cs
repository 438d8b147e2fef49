using System.Drawing;
using System.Text.Json.Serialization;

namespace BrimeDor;

/// <summary>What is done to the live picture. POST /api/effects writes these by name.</summary>
public class Effects
{
    /// <summary>"none" or "blur".</summary>
    public string Background { get; set; } = "none";
    /// <summary>How soft the blurred room is, 0 = light .. 1 = heavy (Backgrounds.Apply).</summary>
    public double Blur { get; set; } = 0.6;
    public bool AwayStandby { get; set; }
    /// <summary>Seconds without you before the away screen.</summary>
    public double AwayDelay { get; set; } = 3;
    public bool StandUp { get; set; }
    /// <summary>0 = only a clear stand-up counts .. 1 = the smallest rise counts.</summary>
    public double StandSensitivity { get; set; } = 0.5;
    public bool CoverOthersAlone { get; set; }
    /// <summary>The owner's consent to recognise the saved face.</summary>
    public bool RecognizeMe { get; set; }
    /// <summary>Other people beside you: "hide", "standby", "both" or "off".</summary>
    public string Others { get; set; } = "hide";
    public string FaceFx { get; set; } = "none";

    static readonly string[] OthersModes = ["hide", "standby", "both", "off"];

    /// <summary>Switches off what the panel has no control for, so an old saved value can't keep
    /// running unseen.</summary>
    public void OffWithoutControls()
    {
        // Nothing draws a face effect; the page only offers blur or no background.
        FaceFx = "none";
        if (Background != "blur") Background = "none";
        if (!OthersModes.Contains(Others)) Others = "hide";
        Blur = Math.Clamp(Blur, 0, 1);
        StandSensitivity = Math.Clamp(StandSensitivity, 0, 1);
    }
}

/// <summary>Screen share picture-in-picture.</summary>
public class Share
{
    public static readonly string[] Places = ["top-left", "top-right", "bottom-left", "bottom-right", "center"];

    public bool On { get; set; }
    /// <summary>"screen" or "window".</summary>
    public string Source { get; set; } = "screen";
    public int Screen { get; set; }
    /// <summary>The chosen window's exe and title.</summary>
    public string App { get; set; } = "";
    public string Title { get; set; } = "";
    public string Place { get; set; } = "bottom-right";
    /// <summary>Offset from the place, as a fraction of the output width / height.</summary>
    public double X { get; set; }
    public double Y { get; set; }
    /// <summary>The small box's width as a fraction of the output width.</summary>
    public double Size { get; set; } = 0.35;
    /// <summary>The shared picture fills the frame and the camera goes in the small box.</summary>
    public bool Swap { get; set; }
    public bool Border { get; set; } = true;

    public void Clamp()
    {
        if (Source != "window") Source = "screen";
        if (Screen < 0) Screen = 0;
        App ??= "";
        Title ??= "";
        if (!Places.Contains(Place)) Place = "bottom-right";
        // NaN fails every comparison, so it is caught before the clamps.
        Size = double.IsFinite(Size) ? Math.Clamp(Size, 0.1, 1) : 0.35;
        X = double.IsFinite(X) ? Math.Clamp(X, -0.5, 0.5) : 0;
        Y = double.IsFinite(Y) ? Math.Clamp(Y, -0.5, 0.5) : 0;
    }
}

/// <summary>The owner's brand on the screens: the logo and the title.</summary>
public class Brand
{
    public static string BrandDir => Path.Combine(Settings.Dir, "brand");

    /// <summary>A copy in BrandDir named logo.&lt;ext&gt;; null = the bundled logo.</summary>
    public string? LogoFile { get; set; }
    /// <summary>The title drawn on the screens ("" = none).</summary>
    public string Title { get; set; } = "";

    public void Clamp()
    {
        Title = (Title ?? "").Trim();
        if (Title.Length > 60) Title = Title[..60];
        if (LogoFile != null && !File.Exists(LogoFile)) LogoFile = null;
    }

    /// <summary>Removes every file the brand copied.</summary>
    public static void DeleteCopies()
    {
        if (!Directory.Exists(BrandDir)) return;
        foreach (var f in Directory.GetFiles(BrandDir)) File.Delete(f);
    }
}

/// <summary>Which screen goes on by itself; each a screen id, "" = off.</summary>
public class Rules
{
    public string Away { get; set; } = "";
    public string StandUp { get; set; } = "";
    public string Stranger { get; set; } = "";
    public string NoSignal { get; set; } = "nosignal";
    public string Startup { get; set; } = "";
    public string LongAwayScreen { get; set; } = "";
    /// <summary>Away this long switches to LongAwayScreen (0 = never).</summary>
    public int LongAwayMinutes { get; set; } = 10;
}

/// <summary>The colour of the "picture" screens (Recolor).</summary>
public class Tint
{
    public const int DefaultHue = 346;

    /// <summary>"mono" or "color".</summary>
    public string Mode { get; set; } = "mono";
    public int Hue { get; set; } = DefaultHue;
    public double Strength { get; set; } = 0.6;
    /// <summary>The owner moved the hue off the brand's own.</summary>
    public bool TintCustom { get; set; }

    /// <summary>The accent colour the hue gives, for the page.</summary>
    [JsonIgnore]
    public string AccentHex { get { var c = FromHsl(Hue, 1, 0.5); return $"#{c.R:X2}{c.G:X2}{c.B:X2}"; } }

    public void Clamp()
    {
        if (Mode != "color") Mode = "mono";
        Hue = ((Hue % 360) + 360) % 360;
        Strength = double.IsFinite(Strength) ? Math.Clamp(Strength, 0, 1) : 0.6;
    }

    /// <summary>h in degrees, s and l 0..1.</summary>
    public static Color FromHsl(double h, double s, double l)
    {
        h = ((h % 360) + 360) % 360 / 360;
        double q = l < 0.5 ? l * (1 + s) : l + s - l * s, p = 2 * l - q;
        double Ch(double t)
        {
            if (t < 0) t += 1;
            if (t > 1) t -= 1;
            return t < 1 / 6.0 ? p + (q - p) * 6 * t : t < 0.5 ? q : t < 2 / 3.0 ? p + (q - p) * (2 / 3.0 - t) * 6 : p;
        }
        int B(double v) => (int)Math.Round(Math.Clamp(v, 0, 1) * 255);
        return Color.FromArgb(B(Ch(h + 1 / 3.0)), B(Ch(h)), B(Ch(h - 1 / 3.0)));
    }
}

/// <summary>One on-air screen.</summary>
public class ScreenDef
{
    public string Id { get; set; } = "";
    public string Group { get; set; } = "mine";
    public bool Builtin { get; set; }
    public bool Enabled { get; set; } = true;
    public string NameAr { get; set; } = "";
    public string NameEn { get; set; } = "";
    public string TitleAr { get; set; } = "";
    public string TitleEn { get; set; } = "";
    public string SubAr { get; set; } = "";
    public string SubEn { get; set; } = "";
    /// <summary>"picture", "minimal" or "blur".</summary>
    public string Look { get; set; } = "picture";
    public string Hotkey { get; set; } = "";
    public bool ShowTimer { get; set; }
    public bool ShowClock { get; set; }
    /// <summary>Counts down from this many minutes; 0 = counts up.</summary>
    public int TimerMinutes { get; set; }
    public string Transition { get; set; } = "";
    /// <summary>A picture copied into Settings.ScreensDir, or "".</summary>
    public string Image { get; set; } = "";

    public ScreenDef Clone() => (ScreenDef)MemberwiseClone();
}

/// <summary>One camera property in a saved profile.</summary>
public class ProfileEntry
{
    public ushort Code { get; set; }
    public long Value { get; set; }
}
