/*
 * Checks how the settings file in Settings.Dir is handled. An unparsable file is moved aside and
 * defaults load. Out-of-range, unknown, duplicate or dangling saved values are clamped or reset
 * when the file loads. Choices survive a Save and then a Load. The StartWithWindows switch writes
 * and removes a Run value under the current user's registry. Each test writes the same settings
 * file directly, which is why the assembly turns off test parallelization.
 */
using BrimeDor;
using Microsoft.Win32;
using Xunit;

/// <summary>settings.json: load, clamp, save, and the autostart entry.</summary>
public class SettingsTests
{
    static string FileOf(string name) => Path.Combine(Settings.Dir, name);

    [Fact]
    public Task ABrokenFileIsKeptAsideAndDefaultsLoad() => Task.Run(() =>
    {
        Directory.CreateDirectory(Settings.Dir);
        // The text is deliberately not JSON, so Load has to take its fallback path.
        File.WriteAllText(FileOf("settings.json"), "{ not json");
        var s = Settings.Load();
        Assert.Equal((1280, 720, 30), (s.Width, s.Height, s.Fps));
        // With nothing valid saved, the default screen list holds 27 entries.
        Assert.Equal(27, s.Screens.Count);
        // The broken file is kept byte for byte under its new name rather than deleted.
        Assert.Equal("{ not json", File.ReadAllText(FileOf("settings.broken.json")));
    });

    [Fact]
    public Task LoadBringsEverySavedFieldBackIntoRange() => Task.Run(() =>
    {
        Directory.CreateDirectory(Settings.Dir);
        // Every field here is out of range, unknown, duplicated or points at a missing id. For
        // example, Width 1000 and Fps 31 fall back to 1280x720 at 30, TimerMinutes 9999 is capped
        // at 600, and Hue -30 wraps to 330.
        File.WriteAllText(FileOf("settings.json"), """
        { "Width": 1000, "Fps": 31, "AiQuality": "max", "Source": "ndi", "UsbCameraName": "x",
          "Screens": [ { "Id": "mine1", "Group": "nope", "Look": "neon", "TimerMinutes": 9999, "Hotkey": "Q" },
                       { "Id": "mine1", "NameEn": "dup" }, { "Id": "brb", "TitleEn": "Gone a bit" } ],
          "Rules": { "Away": "missing", "Startup": "brb", "LongAwayMinutes": -4 },
          "Share": { "On": true, "Place": "middle", "Size": 7, "X": -3 },
          "Tint": { "Mode": "neon", "Hue": -30, "Strength": 4 },
          "Effects": { "FaceFx": "sparkles", "Background": "image", "Others": "?" } }
        """);
        var s = Settings.Load();
        Assert.Equal((1280, 720, 30, "balanced", "capture", ""), (s.Width, s.Height, s.Fps, s.AiQuality, s.Source, s.UsbCameraName));
        // Single would throw if the duplicate "mine1" entry had survived Load.
        var mine = s.Screens.Single(x => x.Id == "mine1");
        Assert.Equal(("mine", "picture", 600, ""), (mine.Group, mine.Look, mine.TimerMinutes, mine.Hotkey));
        // Custom screens follow every shipped one; an edited shipped screen keeps its words.
        Assert.Equal("mine1", s.Screens[^1].Id);
        Assert.Equal("Gone a bit", s.FindScreen("brb")!.TitleEn);
        // "missing" names no screen, so Away is emptied, the negative minutes become 0, and
        // Startup's "brb" becomes ActiveScreen.
        Assert.Equal(("", 0, "brb"), (s.Rules.Away, s.Rules.LongAwayMinutes, s.ActiveScreen));
        Assert.False(s.Effects.AwayStandby);
        Assert.Equal((false, "bottom-right", 1.0, -0.5), (s.Share.On, s.Share.Place, s.Share.Size, s.Share.X));
        Assert.Equal(("mono", 330, 1.0), (s.Tint.Mode, s.Tint.Hue, s.Tint.Strength));
        Assert.Equal(("none", "none", "hide"), (s.Effects.FaceFx, s.Effects.Background, s.Effects.Others));
    });

    [Fact]
    public Task SavedChoicesComeBack() => Task.Run(() =>
    {
        // ClampScreens runs before Save, the same way App's constructor prepares a fresh Settings.
        var s = new Settings { Width = 1920, Height = 1080, Mirror = true, ScreenLang = "en" };
        s.ClampScreens();
        s.Brand.Title = "Night show";
        s.Save();
        var back = Settings.Load();
        Assert.Equal((1920, 1080, true, "en", "Night show"), (back.Width, back.Height, back.Mirror, back.ScreenLang, back.Brand.Title));
    });

    [Fact]
    public Task TheAutostartEntryStartsThisCopyInTheTray() => Task.Run(() =>
    {
        try
        {
            Settings.StartWithWindows = true;
            using var k = Registry.CurrentUser.OpenSubKey(@"Software\Microsoft\Windows\CurrentVersion\Run");
            Assert.Equal($"\"{Environment.ProcessPath}\" --tray", k!.GetValue("MelveVo"));
        }
        finally { Settings.StartWithWindows = false; }
        Assert.False(Settings.StartWithWindows);
    });
}
