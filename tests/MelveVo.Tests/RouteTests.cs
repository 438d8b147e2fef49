/*
 * Drives the panel's HTTP routes on App.Shared, the one running program the tests share. Post
 * sends a JSON body and returns the status together with the parsed answer. Each test checks both
 * the answer and the live Settings behind it, and then posts the values the other tests expect.
 * Several cases send good and bad fields in one request; the checks show that the good fields
 * still apply while the bad one is named in the error.
 */
using System.Net.Http.Headers;
using System.Text.Json;
using BrimeDor;
using Xunit;

/// <summary>The settings model's jobs through the panel's routes, on the services as the program joins them.</summary>
public class RouteTests
{
    static App A => App.Shared;
    /// <summary>
    /// Throws if the property is missing, so a missing field fails the test at once.
    /// </summary>
    static string Str(JsonElement e, string name) => e.GetProperty(name).GetString()!;

    [Fact]
    public Task EffectsSetByNameClampNumbersAndCarryTheRuleToggles() => Task.Run(() =>
    {
        // The unknown field is ignored and the request still succeeds. An awayDelay of 99 is
        // clamped to 60, and the unknown face effect falls back to "none".
        var (st, fx) = A.Post("/api/effects", new { awayStandby = true, awayDelay = 99, background = "blur", faceFx = "sparkles", unknown = 1 });
        Assert.Equal(200, st);
        Assert.Equal((60.0, "blur", "none"), (fx.GetProperty("awayDelay").GetDouble(), Str(fx, "background"), Str(fx, "faceFx")));
        // Turning on awayStandby also sets the Away rule to the away screen.
        Assert.Equal("away", A.Settings.Rules.Away);
        A.Post("/api/effects", new { awayStandby = false, background = "none" });
        // Turning it off clears the rule again, and the effects route reports false.
        Assert.Equal("", A.Settings.Rules.Away);
        Assert.False(A.Get("/api/effects").GetProperty("awayStandby").GetBoolean());
    });

    [Fact]
    public Task BrandTitleLogoUploadAndResets() => Task.Run(() =>
    {
        // The title is trimmed. A logo path outside the program's own files is refused, and the
        // answer carries null for logoFile.
        var (_, b) = A.Post("/api/brand", new { title = "  Late show  ", logoFile = @"C:\windows\win.ini" });
        Assert.Equal("Late show", Str(b, "title"));
        Assert.Equal(JsonValueKind.Null, b.GetProperty("logoFile").ValueKind);

        byte[] png = Convert.FromBase64String("iVBORw0KGgoAAAANSUhEUgAAAAEAAAABCAYAAAAfFcSJAAAADUlEQVR42mP8z8BQDwAEhQGAhKmMIQAAAABJRU5ErkJggg==");
        var body = new ByteArrayContent(png);
        body.Headers.ContentType = new MediaTypeHeaderValue("image/png");
        // The uploaded logo is stored under a name ending in logo.png.
        Assert.EndsWith("logo.png", Str(JsonDocument.Parse(A.Http.PostAsync("/api/brand/logo", body).Result.Content.ReadAsStringAsync().Result).RootElement, "logoFile"));
        var served = A.Http.GetAsync("/api/brand/logo").Result;
        Assert.Equal("image/png", served.Content.Headers.ContentType!.MediaType);
        // The logo route serves back exactly the bytes that were posted, typed image/png.
        Assert.Equal(png, served.Content.ReadAsByteArrayAsync().Result);

        var wrong = new ByteArrayContent(png);
        wrong.Headers.ContentType = new MediaTypeHeaderValue("text/plain");
        // Any content type other than image/png gets a 400.
        Assert.Equal(400, (int)A.Http.PostAsync("/api/brand/logo", wrong).Result.StatusCode);

        A.Post("/api/brand/logo-reset");
        // After the reset, the logo route falls back to the bundled SVG.
        Assert.Equal("image/svg+xml", A.Http.GetAsync("/api/brand/logo").Result.Content.Headers.ContentType!.MediaType);
        Assert.Equal("", Str(A.Post("/api/brand/reset").body, "title"));
    });

    [Fact]
    public Task ShareAppliesGoodFieldsAndNamesTheBadOne() => Task.Run(() =>
    {
        // A size of 5 is clamped to 1.0 and an x of −2 to −0.5.
        var (st, ok) = A.Post("/api/share", new { place = "top-left", size = 5, x = -2, border = false });
        Assert.Equal(200, st);
        Assert.Equal(("top-left", 1.0, -0.5, false), (Str(ok, "place"), ok.GetProperty("size").GetDouble(), ok.GetProperty("x").GetDouble(), ok.GetProperty("border").GetBoolean()));
        var (bad, res) = A.Post("/api/share", new { place = "nowhere", swap = true });
        Assert.Equal(400, bad);
        // The unknown place is named in the error, yet the swap sent with it is still applied and
        // reported.
        Assert.Equal("bad place", Str(res, "error"));
        Assert.True(res.GetProperty("share").GetProperty("swap").GetBoolean());
        // Swap is turned back off for the output tests.
        A.Post("/api/share", new { swap = false });
    });

    [Fact]
    public Task StandbyAndShowScreen() => Task.Run(() =>
    {
        Assert.Equal("brb", Str(A.Post("/api/screen/show/brb").body, "active"));
        // Showing a screen also records it as LastScreen.
        Assert.Equal("brb", A.Settings.LastScreen);
        Assert.False(A.Post("/api/standby/false").body.GetProperty("standby").GetBoolean());
        Assert.Equal("", A.Settings.ActiveScreen);
        // Standby on brings back LastScreen, since no screen is named.
        Assert.True(A.Post("/api/standby/true").body.GetProperty("standby").GetBoolean());
        Assert.Equal("brb", A.Settings.ActiveScreen);
        // An unknown screen id gives a 404.
        Assert.Equal(404, A.Post("/api/screen/show/nope").status);
        // The id "live" returns to the camera.
        A.Post("/api/screen/show/live");
    });

    [Fact]
    public Task ScreensAddOrderEditResetAndDelete() => Task.Run(() =>
    {
        var id = Str(A.Post("/api/screens/add", new { nameEn = "Lunch run" }).body, "id");
        var s = A.Settings.FindScreen(id)!;
        // A new screen gets the "mine" group and the minimal look, and its Arabic name and English
        // title are both copied from nameEn.
        Assert.Equal(("mine", "Lunch run", "Lunch run", "minimal"), (s.Group, s.NameAr, s.TitleEn, s.Look));

        var order = A.Http.PostAsync("/api/screens/order", new StringContent($"[\"{id}\",\"x\",\"{id}\"]")).Result.Content.ReadAsStringAsync().Result;
        // The unknown id "x" and the repeated id add no entries; the list then holds 28 screens,
        // and the new screen comes first.
        Assert.StartsWith($"[\"{id}\"", order);
        Assert.Equal(28, A.Settings.Screens.Count);

        var (st, edit) = A.Post($"/api/screens/{id}", new { look = "blur", timerMinutes = 5000, hotkey = "Q", titleEn = new string('x', 80) });
        Assert.Equal(400, st);
        Assert.Equal("bad hotkey", Str(edit, "error"));
        // The bad hotkey gives a 400, but the other fields still apply, clamped: the timer to 600
        // minutes and the English title to 60 characters.
        Assert.Equal(("blur", 600, 60), (s.Look, s.TimerMinutes, s.TitleEn.Length));

        A.Post("/api/screens/brb", new { titleEn = "Out" });
        Assert.Equal("BE RIGHT BACK", Str(A.Post("/api/screens/brb/reset").body, "titleEn"));
        // Built-in brb resets to its default title; a user screen has no default, so resetting it
        // gives a 400.
        Assert.Equal(400, A.Post($"/api/screens/{id}/reset").status);

        // Built-in screens cannot be deleted; user screens can.
        Assert.Equal(400, (int)A.Http.DeleteAsync("/api/screens/brb").Result.StatusCode);
        Assert.Equal(200, (int)A.Http.DeleteAsync($"/api/screens/{id}").Result.StatusCode);
        Assert.Null(A.Settings.FindScreen(id));
    });

    [Fact]
    public Task RulesHotkeysLanguageGenderAndTint() => Task.Run(() =>
    {
        var rules = A.Post("/api/rules", new { away = "brb", stranger = "nope", longAwayMinutes = 12.6 }).body;
        // An unknown screen for stranger is stored as "", and 12.6 minutes rounds to 13.
        Assert.Equal(("brb", "", 13), (Str(rules, "away"), Str(rules, "stranger"), rules.GetProperty("longAwayMinutes").GetInt32()));
        // Naming an away screen turns on the AwayStandby effect flag.
        Assert.True(A.Settings.Effects.AwayStandby);
        A.Post("/api/rules", new { away = "" });

        // A bare key with no modifier is refused.
        Assert.Equal(400, A.Post("/api/hotkeys", new { live = "Q" }).status);
        // Modifiers are reordered to Ctrl+Alt, and the key is upper-cased.
        Assert.Equal("Ctrl+Alt+L", Str(A.Post("/api/hotkeys", new { live = "alt+ctrl+l" }).body, "live"));
        A.Post("/api/hotkeys", new { live = "Ctrl+Alt+0" });

        // Only the supported screen languages are accepted; "fr" gives a 400.
        Assert.Equal(400, A.Post("/api/screen-lang/fr").status);
        Assert.Equal("en", Str(A.Post("/api/screen-lang/en").body, "screenLang"));
        A.Post("/api/screen-lang/ar");

        A.Post("/api/gender/f");
        // The gender route rewrites brb's Arabic title, and switching back to "m" restores the
        // form below.
        Assert.Equal("راجعة بعد شوي", A.Settings.FindScreen("brb")!.TitleAr);
        A.Post("/api/gender/m");
        Assert.Equal("راجع بعد شوي", A.Settings.FindScreen("brb")!.TitleAr);

        var tint = A.Post("/api/tint", new { mode = "color", hue = 480, strength = 3, tintCustom = true }).body;
        // Hue 480 wraps to 120, strength 3 is clamped to 1.0, and the accent becomes pure green
        // (#00FF00).
        Assert.Equal(("color", 120, 1.0, "#00FF00"), (Str(tint, "mode"), tint.GetProperty("hue").GetInt32(), tint.GetProperty("strength").GetDouble(), Str(tint, "accentHex")));
        // The mono tint at the default hue is restored for the other tests.
        A.Post("/api/tint", new { mode = "mono", hue = Tint.DefaultHue, strength = 0.6, tintCustom = false });
    });
}
