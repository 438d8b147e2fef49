/*
 * Holds every user preference as one JSON-serialised object and repairs it on the way in and on
 * the way out. Load reads the file and falls back to defaults when the file is missing or
 * unreadable. It then runs the Clamp methods so every field is in range before use. ClampScreens
 * merges the shipped screen list with the saved one and re-checks the rules that point at screens.
 * Mutators such as SetUiScale, SetGender, ShowScreen and ToggleBlur change a field and call Save
 * themselves, and Save writes through a temporary file under a lock shared by all instances.
 */
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Runtime.InteropServices;
using System.Text.Json;
using Microsoft.Win32;
using BrimeDor.Output;

namespace BrimeDor;

/// <summary>Saved in the user's application data folder as settings.json.</summary>
public class Settings
{
    /// <summary>
    /// Load replaces any of these three that the file sets to null and then clamps them, so later
    /// code can use them without null checks.
    /// </summary>
    public Effects Effects { get; set; } = new();
    public Share Share { get; set; } = new();
    public Brand Brand { get; set; } = new();

    /// <summary>The owner's saved face.</summary>
    public float[] FaceEmbedding { get; set; } = [];

    /// <summary>Where the owner sits.</summary>
    public float[] SeatBox { get; set; } = [];

    /// <summary>"Conceal" strokes. <see cref="HideAreasOn"/> lives apart from the list:
    /// switching it off keeps the strokes.</summary>
    public List<MaskStroke> HideAreas { get; set; } = [];
    public bool HideAreasOn { get; set; } = true;
    public string Lang { get; set; } = "ar";
    /// <summary>
    /// Width and Height only survive ClampQuality as one of the OutputSizes pairs, and Fps only as
    /// one of OutputFps; anything else falls back to 1280x720 at 30.
    /// </summary>
    public int Width { get; set; } = 1280;
    public int Height { get; set; } = 720;
    public int Fps { get; set; } = 30;
    /// <summary>The people finder's level: "fast", "balanced", or "full".</summary>
    public string AiQuality { get; set; } = "balanced";
    /// <summary>
    /// ClampQuality turns any value other than "usb" into "capture".
    /// </summary>
    public string Source { get; set; } = "capture";
    public string CaptureId { get; set; } = "";
    public string CaptureName { get; set; } = "";
    public string CapturePixelFormat { get; set; } = "";
    public int CaptureWidth { get; set; }
    public int CaptureHeight { get; set; }
    public double CaptureFps { get; set; }
    public string UsbCameraId { get; set; } = "";
    public string UsbCameraName { get; set; } = "";
    public bool UsbCameraNone { get; set; }
    public bool Mirror { get; set; }

    /// <summary>
    /// Change it through SetUiScale so it stays on the step grid and listeners hear of it.
    /// </summary>
    public double UiScale { get; set; } = 0.9;

    public static readonly double UiScaleMin = 0.6, UiScaleMax = 1.3;
    public static readonly double UiScaleStep = 0.05;
    /// <summary>The only thing allowed to move the scale - it keeps to the steps.</summary>
    public void SetUiScale(double v)
    {
        // NaN or infinite input is dropped without saving or raising the event.
        if (double.IsNaN(v) || double.IsInfinity(v)) return;
        // Clamp, snap to the nearest multiple of the step, then round to two places to shed
        // floating-point noise. For example, 0.93 is 18.6 steps, rounds to 19 and is stored as
        // 0.95, while 2.0 is clamped to 1.3 first.
        UiScale = Math.Round(Math.Round(Math.Clamp(v, UiScaleMin, UiScaleMax) / UiScaleStep) * UiScaleStep, 2);
        Save();
        UiScaleChanged?.Invoke();
    }
    /// <summary>
    /// Static, so it fires for a change made through any instance, after that change has been
    /// saved.
    /// </summary>
    public static event Action? UiScaleChanged;
    public string Gender { get; set; } = "m";
    public string LiveHotkey { get; set; } = "Ctrl+Alt+0";
    public Rules Rules { get; set; } = new();
    public Tint Tint { get; set; } = new();
    public int LowBatteryWarn { get; set; } = 20;
    public int Port { get; set; } = 5270;
    public List<ScreenDef> Screens { get; set; } = new();
    public string ActiveScreen { get; set; } = "";
    public string LastScreen { get; set; } = "brb";
    public string ScreenLang { get; set; } = "ar";
    public string LastPreset { get; set; } = "";
    public string PhotoFolder { get; set; } = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.MyPictures), "MelveVo");
    public string VideoFolder { get; set; } = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.MyVideos), "MelveVo");

    public int WinX { get; set; }
    public int WinY { get; set; }
    public int WinW { get; set; }
    public int WinH { get; set; }
    /// <summary>
    /// Only the four integers are written to JSON; this rectangle is a view over them.
    /// </summary>
    [System.Text.Json.Serialization.JsonIgnore]
    public Rectangle WindowBounds
    {
        get => new(WinX, WinY, WinW, WinH);
        set { WinX = value.X; WinY = value.Y; WinW = value.Width; WinH = value.Height; }
    }
    public bool WindowMaximized { get; set; }
    public bool TrayTipShown { get; set; }

    public Dictionary<string, List<ProfileEntry>> Profiles { get; set; } = new();

    /// <summary>
    /// These tables are the allowed values that ClampQuality and ClampScreens check against; a
    /// saved value outside them is replaced by a default.
    /// </summary>
    public static readonly (int, int)[] OutputSizes = [(1280, 720), (1920, 1080), (2560, 1440), (3840, 2160)];
    public static readonly int[] OutputFps = [24, 25, 30, 50, 60];
    public static readonly string[] AiLevels = ["fast", "balanced", "full"];
    public static readonly string[] Looks = ["picture", "minimal", "blur"];
    public static readonly string[] ScreenTransitions = ["", "wipe", "fade", "cut", "shutter", "slide"];
    /// <summary>
    /// Id is matched against a screen's Group; a screen whose group is not listed here is moved to
    /// its shipped group or to "mine".
    /// </summary>
    public static readonly (string Id, string Ar, string En)[] Groups =
    [
        ("stream", "البث", "STREAM"),
        ("away", "غايب", "AWAY"),
        ("food", "اكل وشرب", "FOOD & DRINK"),
        ("mood", "مزاج", "MOOD"),
        ("mine", "شاشاتي", "MINE"),
    ];
    public static readonly HashSet<string> FullColour = ["food", "lunch", "noodles", "pizza", "burger", "sweets", "tea", "coffee"];
    /// <summary>
    /// ClampScreens uses this fixed order to tell whether a saved list still follows it and so has
    /// never been rearranged.
    /// </summary>
    static readonly string[] OldOrder = ["brb", "away", "soon", "sleep", "prayer", "food", "tea", "call", "busy", "focus", "privacy", "tech", "nosignal", "end"];

    static readonly JsonSerializerOptions Json = new() { WriteIndented = true };
    /// <summary>
    /// Static, so saves from any Settings instance are serialised against each other, not just
    /// saves from one object.
    /// </summary>
    static readonly object saveLock = new();

    public static string Dir => Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "MelveVo");
    public static string ScreensDir => Path.Combine(Dir, "screens");
    static string FilePath => Path.Combine(Dir, "settings.json");

    /// <summary>Run at log on - hidden in the tray.</summary>
    const string RunKey = @"Software\Microsoft\Windows\CurrentVersion\Run";
    public static bool StartWithWindows
    {
        // Packaged installs neither read nor write the Run key, and the getter then reports false.
        get { if (Packaging.IsPackaged) return false; using var k = Registry.CurrentUser.OpenSubKey(RunKey); return k?.GetValue("MelveVo") is not null; }
        // The path is quoted so a folder with spaces still launches, and --tray is passed after
        // it. Deleting with false does not throw when the value is already absent.
        set { if (Packaging.IsPackaged) return; using var k = Registry.CurrentUser.CreateSubKey(RunKey); if (value) k.SetValue("MelveVo", $"\"{Environment.ProcessPath}\" --tray"); else k.DeleteValue("MelveVo", false); }
    }

    public static Settings Load()
    {
        Settings? s = null;
        try
        {
            if (File.Exists(FilePath))
                s = JsonSerializer.Deserialize<Settings>(File.ReadAllText(FilePath));
        }
        catch
        {
            // A file that fails to parse is copied aside, overwriting any earlier copy, before
            // defaults take over; the next Save then overwrites the original.
            try { File.Copy(FilePath, Path.Combine(Dir, "settings.broken.json"), true); } catch { }
        }
        // Also covers a file whose JSON deserialises to null.
        s ??= new Settings();
        // Effects must exist before ClampScreens, because its SyncRuleFlags writes into it.
        s.Effects ??= new();
        s.Effects.OffWithoutControls();
        s.Brand ??= new();
        s.Brand.Clamp();
        s.Share ??= new();
        s.Share.Clamp();
        s.ClampQuality();
        s.ClampScreens();
        // ClampScreens has already blanked a startup rule that names a missing screen, so the
        // session starts on a screen that exists or on none.
        s.ActiveScreen = s.Rules.Startup;
        // Sharing is never on at start, whatever was saved.
        s.Share.On = false;
        return s;
    }

    public void ClampQuality()
    {
        // The pair must match exactly: 1920x720 is not listed and becomes 1280x720.
        if (!OutputSizes.Contains((Width, Height))) { Width = 1280; Height = 720; }
        if (!OutputFps.Contains(Fps)) Fps = 30;
        if (!AiLevels.Contains(AiQuality)) AiQuality = "balanced";
        if (Source != "usb") Source = "capture";
        UsbCameraId ??= "";
        UsbCameraName ??= "";
        // A camera name without an id is not kept.
        if (UsbCameraId == "") UsbCameraName = "";
        CaptureId ??= "";
        CaptureName ??= "";
        CapturePixelFormat ??= "";
    }

    public void SetGender(string g)
    {
        // Anything but "f", null included, means "m", and the current value is normalised the same
        // way before the swap.
        g = g == "f" ? "f" : "m";
        SwapGender(Gender == "f" ? "f" : "m", g);
        Gender = g;
        Save();
    }

    /// <summary>The words of the shipped screens in both genders: title, then subtitle.</summary>
    static readonly (string Id, string He, string Hf, string SubHe, string SubHf)[] GenderTexts =
    [
        ("brb", "راجع بعد شوي", "راجعة بعد شوي", "", ""),
        ("away", "مو موجود", "مو موجودة", "", ""),
        ("sleep", "نايم", "نايمة", "", ""),
        ("bathroom", "حمام وراجع", "حمام وراجعة", "", ""),
        ("outside", "مشوار وراجع", "مشوار وراجعة", "طالع وراجع", "طالعة وراجعة"),
        ("food", "اكل وراجع", "اكل وراجعة", "", ""),
        ("chill", "", "", "رايق شوي", "رايقة شوي"),
        ("busy", "مشغول", "مشغولة", "", ""),
    ];

    /// <summary>Swap the built-in screens' words between the two genders. Only what is written the
    /// default way, so a screen the owner has put words into stays as it is.</summary>
    void SwapGender(string from, string to)
    {
        // Nothing to do when the gender is unchanged or there is no screen list.
        if (from == to || Screens == null) return;
        bool feminine = to == "f";
        foreach (var x in Screens)
        {
            // Screens not marked Builtin are skipped.
            if (x == null || !x.Builtin) continue;
            foreach (var t in GenderTexts)
            {
                if (t.Id != x.Id) continue;
                // For a move to feminine the masculine text is searched for and replaced, and for
                // the other way round the roles flip. An empty entry means that slot has no
                // gendered text and is left alone.
                string needle = feminine ? t.He : t.Hf, replacement = feminine ? t.Hf : t.He;
                string needleSub = feminine ? t.SubHe : t.SubHf, replacementSub = feminine ? t.SubHf : t.SubHe;
                if (needle != "")
                {
                    // Name and title are both compared with the title text, so a name or title the
                    // owner rewrote does not match and stays.
                    if (x.NameAr == needle) x.NameAr = replacement;
                    if (x.TitleAr == needle) x.TitleAr = replacement;
                }
                if (needleSub != "" && x.SubAr == needleSub) x.SubAr = replacementSub;
            }
        }
    }

    // ----- Screens / On air -------------------------------------------------

    static ScreenDef B(string group, string id, string nAr, string nEn, string sAr, string sEn, string hk = "") =>
        new() { Id = id, Group = group, Builtin = true, Enabled = true, NameAr = nAr, NameEn = nEn, TitleAr = nAr, TitleEn = nEn, SubAr = sAr, SubEn = sEn, Look = "picture", Hotkey = hk, ShowTimer = true };

    /// <summary>
    /// Builds a new list on every call, so callers may change it. Its order is the canonical order
    /// ClampScreens restores, and every entry starts with masculine wording.
    /// </summary>
    public static List<ScreenDef> DefaultScreens() =>
    [
        B("stream", "soon", "نبدا بعد شوي", "STARTING SOON", "جهزوا نفسكم", "Get ready", "Ctrl+Alt+3"),
        B("stream", "brb", "راجع بعد شوي", "BE RIGHT BACK", "دقايق وارجع", "Back in a few minutes", "Ctrl+Alt+1"),
        B("stream", "end", "انتهى البث", "STREAM ENDED", "مشكورين على المتابعة", "Thanks for watching", ""),
        B("stream", "tech", "مشكلة تقنية", "TECHNICAL ISSUE", "نصلحها ونرجع", "Fixing it, back soon", ""),
        B("stream", "nosignal", "الكام مفصول", "NO SIGNAL", "ما في صورة من الكام", "No picture from the camera", ""),
        B("stream", "privacy", "خصوصية", "PRIVACY", "الكام مغطى", "Camera covered", ""),
        B("away", "away", "مو موجود", "AWAY", "قمت من مكاني", "Stepped away", "Ctrl+Alt+2"),
        B("away", "sleep", "نايم", "SLEEPING", "تصبحون على خير", "Good night", "Ctrl+Alt+4"),
        B("away", "prayer", "وقت الصلاة", "PRAYER TIME", "اصلي وارجع", "Back after prayer", "Ctrl+Alt+5"),
        B("away", "bathroom", "حمام وراجع", "RESTROOM", "دقايق وارجع", "Back in a minute", ""),
        B("away", "outside", "مشوار وراجع", "OUT", "طالع وراجع", "Out for a bit", ""),
        B("away", "delivery", "الطلب وصل", "DELIVERY", "استلم الطلب وارجع", "Getting the delivery", ""),
        B("away", "call", "مكالمة", "ON A CALL", "اخلص المكالمة وارجع", "Back after this call", "Ctrl+Alt+8"),
        B("food", "food", "اكل وراجع", "EATING", "وقت الاكل", "Meal break", "Ctrl+Alt+6"),
        B("food", "lunch", "وقت الغدا", "LUNCH", "غدا وارجع", "Lunch break", ""),
        B("food", "noodles", "نودلز", "NOODLES", "اكل نودلز وارجع", "Noodle break", ""),
        B("food", "pizza", "بيتزا", "PIZZA", "وقت البيتزا", "Pizza time", ""),
        B("food", "burger", "برغر", "BURGER", "اكل برغر وارجع", "Burger break", ""),
        B("food", "sweets", "حلا", "DESSERT", "شي حلو وارجع", "Something sweet", ""),
        B("food", "tea", "استراحة شاي", "TEA BREAK", "كوب شاي وارجع", "Back after a cup", "Ctrl+Alt+7"),
        B("food", "coffee", "قهوة", "COFFEE", "فنجان قهوة وارجع", "Back after a coffee", ""),
        B("mood", "shisha", "شيشة", "SHISHA", "راس وارجع", "Shisha break", ""),
        B("mood", "chill", "استكنان", "CHILLING", "رايق شوي", "Taking it easy", ""),
        B("mood", "focus", "تركيز", "FOCUS", "ما اشوف الشات الحين", "Not reading chat right now", ""),
        B("mood", "busy", "مشغول", "BUSY", "اخلص شغلة وارجع", "Finishing something", "Ctrl+Alt+9"),
        B("mood", "workout", "تمرين", "WORKOUT", "اتمرن وارجع", "Back after training", ""),
        B("mood", "study", "ادرس", "STUDYING", "اذاكر وارجع", "Study time", ""),
    ];

    /// <summary>
    /// A null or empty id returns null rather than matching a screen with an empty id; otherwise
    /// the first match wins.
    /// </summary>
    public ScreenDef? FindScreen(string id) => string.IsNullOrEmpty(id) ? null : Screens.FirstOrDefault(x => x.Id == id);

    /// <summary>Drops broken and duplicate screens, adds any shipped screen that is missing - in the
    /// shipped order if the list still follows the old fixed order, otherwise right after its nearest
    /// shipped neighbour - and brings every field back into range.</summary>
    public void ClampScreens()
    {
        // Null entries and blank ids are dropped, and for a repeated id only the first occurrence
        // is kept.
        var list = (Screens ?? new List<ScreenDef>())
            .Where(x => x != null && !string.IsNullOrWhiteSpace(x.Id))
            .GroupBy(x => x.Id)
            .Select(g => g.First())
            .ToList();
        var defaults = DefaultScreens();
        var canon = defaults.Select(d => d.Id).ToList();
        var known = list.Where(x => canon.Contains(x.Id)).Select(x => x.Id).ToList();
        // True only when every known shipped id appears in OldOrder and in its relative order.
        // [brb, away, mine1] matches, while [away, brb] or a list holding "bathroom" does not.
        bool oldOrder = known.Count > 0 && known.SequenceEqual(OldOrder.Where(known.Contains));
        var missing = defaults.Where(d => !list.Any(x => x.Id == d.Id)).ToList();

        // An untouched list, or one with no shipped screens, is rebuilt in canonical order with
        // the owner's own screens after it.
        if (oldOrder || known.Count == 0)
        {
            list.AddRange(missing);
            // First cannot fail here because every missing default was just added.
            var ordered = canon.Select(id => list.First(x => x.Id == id)).ToList();
            list = ordered.Concat(list.Where(x => !canon.Contains(x.Id))).ToList();
        }
        else
        {
            // Missing screens are inserted in canonical order, so one inserted earlier can serve
            // as the neighbour of the next.
            foreach (var d in missing)
            {
                int at = canon.IndexOf(d.Id), pos = -1;
                // Prefer the slot after the nearest earlier shipped screen present: a missing
                // "delivery" with "outside" at position 4 is inserted at 5.
                for (int k = at - 1; k >= 0 && pos < 0; k--)
                {
                    int found = list.FindIndex(x => x.Id == canon[k]);
                    if (found >= 0) pos = found + 1;
                }
                // Failing that, insert before the nearest later shipped screen, and if none
                // exists, append.
                for (int k = at + 1; k < canon.Count && pos < 0; k++)
                    pos = list.FindIndex(x => x.Id == canon[k]);
                list.Insert(pos < 0 ? list.Count : pos, d);
            }
        }

        foreach (var x in list)
        {
            var shipped = defaults.FirstOrDefault(d => d.Id == x.Id);
            // Builtin is recomputed from the id, so a saved flag cannot make a custom screen
            // built-in or the reverse.
            x.Builtin = shipped != null;
            if (!Groups.Any(g => g.Id == x.Group)) x.Group = shipped?.Group ?? "mine";
            x.NameAr ??= "";
            x.NameEn ??= "";
            x.TitleAr ??= "";
            x.TitleEn ??= "";
            x.SubAr ??= "";
            x.SubEn ??= "";
            if (!Looks.Contains(x.Look)) x.Look = "picture";
            x.Transition ??= "";
            if (!ScreenTransitions.Contains(x.Transition)) x.Transition = "";
            x.Image ??= "";
            // An image path whose file no longer exists is cleared.
            if (x.Image != "" && !File.Exists(x.Image)) x.Image = "";
            // A hotkey that does not normalise becomes empty.
            x.Hotkey = Hotkeys.Normalize(x.Hotkey) ?? "";
            x.TimerMinutes = Math.Clamp(x.TimerMinutes, 0, 600);
        }

        Screens = list;
        LiveHotkey = Hotkeys.Normalize(LiveHotkey) ?? "";
        ScreenLang = ScreenLang == "en" ? "en" : "ar";
        Gender = Gender == "f" ? "f" : "m";
        // Defaults added above carry masculine wording, so a feminine owner's built-in screens are
        // converted here. SwapGender only touches text still equal to the masculine default.
        if (Gender == "f") SwapGender("m", "f");
        Tint ??= new();
        Tint.Clamp();
        Rules ??= new();

        // A rule keeps its screen id only if that screen is still in the list, and null becomes
        // empty.
        string Valid(string v) => !string.IsNullOrEmpty(v) && !list.Any(x => x.Id == v) ? "" : v ?? "";
        Rules.Away = Valid(Rules.Away);
        Rules.StandUp = Valid(Rules.StandUp);
        Rules.Stranger = Valid(Rules.Stranger);
        Rules.NoSignal = Valid(Rules.NoSignal);
        Rules.Startup = Valid(Rules.Startup);
        Rules.LongAwayScreen = Valid(Rules.LongAwayScreen);
        Rules.LongAwayMinutes = Math.Clamp(Rules.LongAwayMinutes, 0, 600);

        if (ActiveScreen != "" && FindScreen(ActiveScreen) == null) ActiveScreen = "";
        // brb is shipped and re-added above, so this fallback always exists; an empty LastScreen
        // also lands here.
        if (FindScreen(LastScreen) == null) LastScreen = "brb";
        // Run last so the Effects flags follow the rules as just checked.
        SyncRuleFlags();
    }

    public void SyncRuleFlags()
    {
        // Each flag is on exactly when its rule names a screen.
        Effects.AwayStandby = Rules.Away != "";
        Effects.StandUp = Rules.StandUp != "";
        Effects.CoverOthersAlone = Rules.Stranger != "";
    }

    public bool ToggleBlur()
    {
        // Any background other than blur, not only "none", switches blur on; the return value is
        // the new state.
        bool on = Effects.Background != "blur";
        Effects.Background = on ? "blur" : "none";
        Save();
        return on;
    }

    public void ShowScreen(string id)
    {
        // "live" and null both mean no screen on air, and LastScreen keeps the last real screen
        // through going live.
        if (id == "live") id = "";
        ActiveScreen = id ?? "";
        if (ActiveScreen != "") LastScreen = ActiveScreen;
        Save();
    }

    /// <summary>Written to a temporary file first, then swapped in, so a crash never leaves half a file.</summary>
    public void Save()
    {
        lock (saveLock)
        {
            string tmp = FilePath + ".tmp";
            try
            {
                Directory.CreateDirectory(Dir);
                File.WriteAllText(tmp, JsonSerializer.Serialize(this, Json));
                // File.Replace swaps the finished temporary file over the existing one; Move is
                // used on the first save, when there is nothing to replace.
                if (File.Exists(FilePath)) File.Replace(tmp, FilePath, null);
                else File.Move(tmp, FilePath);
            }
            catch
            {
                // Any failure is swallowed and the leftover temporary file removed, so the
                // settings in memory simply stay unsaved.
                try { File.Delete(tmp); } catch { }
            }
        }
    }
}
