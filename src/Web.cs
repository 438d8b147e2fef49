/*
 * Builds the local ASP.NET Core app that serves the control page and a JSON API over the camera,
 * compositor, face service, picture source and screen share handed to Build. Every request first
 * passes a gate that checks its host and origin, then default and static files from wwwroot, then
 * the mapped routes. Most POST handlers read a JSON body, change fields of the one shared Settings
 * object and call settings.Save, then Restart, Reset or Hotkeys.Reapply where running parts must
 * follow. GET /api/state gathers a snapshot of nearly all of this for the page, and /preview.mjpg
 * streams the compositor's preview JPEGs. Build returns the configured app without running it.
 */
using System.Runtime.InteropServices;
using System.Text.Json;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Hosting;
using Microsoft.AspNetCore.Http;
using Microsoft.Extensions.Logging;
using BrimeDor.Camera;

namespace BrimeDor;

/// <summary>
/// Static holder of Build and of the small helpers its handlers share; zoomTicket is its only
/// mutable static field.
/// </summary>
public static class Web
{
    /// <summary>
    /// Counts movie-zoom control requests. A delayed zoom stop fires only if the counter still
    /// equals the ticket it was scheduled with, so a newer request cancels an older stop. It is
    /// touched with Interlocked because requests run concurrently.
    /// </summary>
    static long zoomTicket;

    // Camera property and control codes used by the routes below.
    const ushort BatteryLevelCode = 0xD218;
    const ushort MovieZoomCode = 0xD2DD;
    const ushort ZoomSupportCode = 0xD247;
    const ushort HlgCode = 0xD2D1;
    const ushort ExposureProgramModeCode = 0x500E;

    /// <summary>
    /// The parameters are captured by the route lambdas below, so every handler works on the same
    /// Settings, camera and compositor instances; /api/state returns the last 30 entries of log.
    /// </summary>
    public static Microsoft.AspNetCore.Builder.WebApplication Build(CameraService cam, Output.Compositor comp,
        Settings settings, List<string> log, AI.FaceService faces, Capture.PictureSource src,
        Capture.ScreenShare sharer)
    {
        // Both roots point at the application's base directory, so wwwroot is found there whatever
        // the process's working directory is.
        var builder = Microsoft.AspNetCore.Builder.WebApplication.CreateBuilder(new Microsoft.AspNetCore.Builder.WebApplicationOptions
        {
            WebRootPath = Path.Combine(AppContext.BaseDirectory, "wwwroot"),
            ContentRootPath = AppContext.BaseDirectory,
        });
        // With all logging providers removed, the framework writes no log output of its own.
        builder.Logging.ClearProviders();
        // The listener is bound to localhost on the configured port only.
        builder.WebHost.UseUrls($"http://localhost:{settings.Port}");
        var app = builder.Build();
        string self1 = $"http://localhost:{settings.Port}";
        string self2 = $"http://127.0.0.1:{settings.Port}";

        // Localhost only, and only from OUR OWN page (no Origin header = a browser
        // isn't involved). Otherwise ANY page a visitor opens could set the camera's
        // picture, move its zoom and read its status.
        app.Use(async (ctx, next) =>
        {
            // Host.Host is the Host header without its port; a missing value becomes "" and fails
            // every comparison below.
            string h = ctx.Request.Host.Host ?? "";
            // localhost is compared case-insensitively, while the two literal loopback addresses
            // must match exactly.
            bool isSelf = h.Equals("localhost", StringComparison.OrdinalIgnoreCase) || h == "127.0.0.1" || h == "[::1]";
            string origin = ctx.Request.Headers.Origin.ToString();
            // No Origin header counts as same-origin. Otherwise the whole origin, scheme and port
            // included, must equal self1 or self2, so a page served on another port of this
            // machine is refused.
            bool sameOrigin = origin == "" || origin.Equals(self1, StringComparison.OrdinalIgnoreCase)
                              || origin.Equals(self2, StringComparison.OrdinalIgnoreCase);
            // Sec-Fetch-Site values same-origin and none pass, as does a missing header; same-site
            // and cross-site are refused.
            string fetch = ctx.Request.Headers["Sec-Fetch-Site"].ToString();
            bool fromPage = fetch == "" || fetch == "same-origin" || fetch == "none";
            // All three checks must pass. A failure ends with a bare 403 and next is not called,
            // so neither the static files nor any route below runs.
            if (!isSelf || !sameOrigin || !fromPage) { ctx.Response.StatusCode = 403; return; }
            await next();
        });

        // UseDefaultFiles must come before UseStaticFiles: it only rewrites a folder request such
        // as "/" to its default file, which UseStaticFiles then serves.
        app.UseDefaultFiles();
        // Cache-Control no-cache makes the browser revalidate the page's files on every load, so
        // changed files in wwwroot are picked up.
        app.UseStaticFiles(new Microsoft.AspNetCore.Builder.StaticFileOptions
        {
            OnPrepareResponse = c => c.Context.Response.Headers.CacheControl = "no-cache",
        });

        // The same tint shape is returned by /api/state and by POST /api/tint, so the page reads
        // both the same way.
        object TintPayload() => new { mode = settings.Tint.Mode, hue = settings.Tint.Hue, strength = settings.Tint.Strength, tintCustom = settings.Tint.TintCustom, accentHex = settings.Tint.AccentHex };
        // Describes the active source lane. id and name come from the USB settings when Source is
        // "usb" and from the capture settings otherwise, and are "" until src.Chosen. Width,
        // height and fps are 0 unless CameraStatus() is "ok"; fps is rounded to one decimal, so
        // 29.97 becomes 30.
        object CameraPayload()
        {
            // Any Source other than "usb" is reported with kind "webcam".
            bool usbSrc = settings.Source == "usb";
            bool haveSrc = src.Chosen;
            var m = src.CameraStatus() == "ok";
            return new
            {
                chosen = haveSrc,
                id = !haveSrc ? "" : (usbSrc ? settings.UsbCameraId : settings.CaptureId),
                name = !haveSrc ? "" : (usbSrc ? settings.UsbCameraName : settings.CaptureName),
                kind = usbSrc ? "sony" : "webcam",
                status = src.CameraStatus(), w = m ? src.FrameW : 0, h = m ? src.FrameH : 0, fps = m ? Math.Round(src.Fps, 1) : 0,
            };
        }
        // While sharing is off, status is "off" and both sizes are 0 whatever the sharer reports;
        // the stored choices are still returned so the page can show them.
        object SharePayload() => new
        {
            on = settings.Share.On, source = settings.Share.Source, screen = settings.Share.Screen,
            app = settings.Share.App, title = settings.Share.Title,
            place = settings.Share.Place, x = settings.Share.X, y = settings.Share.Y,
            size = settings.Share.Size, swap = settings.Share.Swap, border = settings.Share.Border,
            status = settings.Share.On ? sharer.Status : "off",
            w = settings.Share.On ? sharer.Width : 0, h = settings.Share.On ? sharer.Height : 0,
        };

        // The page's main status read. It writes nothing and combines the camera, compositor,
        // face, segmenter, recorder, settings and log into one JSON object.
        app.MapGet("/api/state", () =>
        {
            // cam.Props is read once into a local, so battery, headline and camera below all come
            // from the same list reference.
            var props = cam.Props;
            // The battery is -1 whenever the source is not "usb" or the battery property is absent
            // or null; a capture source always reports -1.
            long battery = settings.Source == "usb" ? props.FirstOrDefault(p => p.Code == BatteryLevelCode)?.Value ?? -1 : -1;
            // headline follows the order of PropNames.Main and skips codes the camera does not
            // report, while camera lists every other property except the battery. An empty
            // ControlCodes array counts as supported in caps. videoRatio divides by at least 1, so
            // a 1920x1080 frame gives 1.777… and a zero height gives FrameW instead of a division
            // by zero. Face boxes are sent as fractions of the frame size. recording is null
            // unless the recorder is active, otherwise its file and the seconds since StartedAt.
            return Results.Json(new
            {
                connected = cam.Connected, status = cam.Status,
                // usbNone = the user chose No device.
                deviceState = new { state = cam.State, id = settings.UsbCameraId, name = settings.UsbCameraName, usbNone = settings.UsbCameraNone },
                model = cam.Model, firmware = cam.Firmware, battery, lowBatteryWarn = settings.LowBatteryWarn,
                camFps = Math.Round(cam.LiveFps, 1), outFps = Math.Round(comp.OutFps, 1),
                drawError = comp.DrawError, showingOut = settings.ActiveScreen != "", showingLive = comp.ShowingLive,
                viewerConnected = comp.ViewerConnected, vcamDriver = Output.VirtualCamera.Available,
                payload = src.Status(), cameraSource = CameraPayload(),
                screens = settings.Screens, groups = Settings.Groups.Select(g => new { id = g.Item1, ar = g.Item2, en = g.Item3 }),
                activeScreen = settings.ActiveScreen,
                // What we're showing, why and for how long.
                showing = new { id = comp.ShownId, reason = comp.ShownReason, seconds = Math.Round(comp.ShownSeconds, 1) },
                rules = settings.Rules, liveHotkey = settings.LiveHotkey, screenLang = settings.ScreenLang, gender = settings.Gender,
                tint = TintPayload(), hotkeyErrors = Hotkeys.Errors, liveReserve = "Ctrl+Alt+B",
                recognition = new { enrolled = faces.Enrolled, consent = settings.Effects.RecognizeMe, hasSeat = settings.SeatBox?.Length == 4 },
                settings = new { width = settings.Width, height = settings.Height, fps = settings.Fps, ai = settings.AiQuality,
                    outFps = Math.Round(comp.OutFps, 1), cameraOut = new { w = comp.OutW, h = comp.OutH, targetFps = comp.OutTargetFps },
                    faceMs = Math.Round(faces.DetectMs),
                    matte = comp.Segmenter == null ? null : new { w = comp.Segmenter.MatteW, h = comp.Segmenter.MatteH } },
                // An empty control-code list (model unknown) counts as supported.
                caps = new { pzControl = cam.Supports(ZoomSupportCode),
                                dynrng = cam.ControlCodes.Length == 0 || cam.ControlCodes.Contains(MovieZoomCode),
                                hlg = cam.ControlCodes.Length == 0 || cam.ControlCodes.Contains(HlgCode) },
                install = new { width = settings.Width, height = settings.Height, fps = settings.Fps,
                                mirror = settings.Mirror, uiScale = settings.UiScale,
                                autostart = Settings.StartWithWindows },
                packaged = Packaging.IsPackaged,
                headline = PropNames.Main.Select(c => props.FirstOrDefault(p => p.Code == c)).Where(p => p != null).Select(p => (object)PropJson(p!)),
                camera = props.Where(p => !(PropNames.Main.Contains(p.Code) || p.Code == BatteryLevelCode)).Select(p => (object)PropJson(p)),
                profiles = settings.Profiles.Keys,
                lastPreset = settings.LastPreset,
                effects = settings.Effects,
                brand = settings.Brand,
                screenshare = SharePayload(),
                logoInfo = new { hasLogo = settings.Brand.LogoFile != null,
                                 ver = FileVer(settings.Brand.LogoFile),
                                 name = settings.Brand.LogoFile != null ? Path.GetFileName(settings.Brand.LogoFile) : "" },
                videoRatio = faces.FrameW / (double)Math.Max(1, faces.FrameH),
                storage = new { photo = settings.PhotoFolder, video = settings.VideoFolder },
                recording = comp.Recorder.Active ? new { file = comp.Recorder.CurrentFile, seconds = (DateTime.UtcNow - comp.Recorder.StartedAt).TotalSeconds } : null,
                faces = new
                {
                    ready = faces.Ready, error = faces.Error, count = faces.Faces.Count,
                    mePresent = faces.MePresent, others = faces.Faces.Count(f => !f.IsMe),
                    cover = faces.Cover, reason = faces.Reason,
                    enrolled = faces.Enrolled, enrollState = faces.EnrollState,
                    ms = Math.Round(faces.DetectMs),
                    // The manual seat frame (0..1) and where the body stands relative to it.
                    seat = settings.SeatBox, seatState = faces.SeatState, inSeat = faces.InSeat,
                    // AI background blur.
                    segmenterReady = comp.Segmenter?.Ready ?? false,
                    matteDevice = comp.Segmenter?.Device ?? "",
                    matteMs = Math.Round(comp.Segmenter?.Ms ?? 0), matteWarm = comp.Segmenter?.Current != null,
                    segmenterError = comp.Segmenter?.Error ?? "",
                    list = faces.Faces.Select(f => new { x = f.Box.X / faces.FrameW, y = f.Box.Y / faces.FrameH,
                        w = f.Box.Width / faces.FrameW, h = f.Box.Height / faces.FrameH, me = f.IsMe }),
                },
                log = log.TakeLast(30),
            });
        });

        // Returns the stored Effects object as it stands.
        app.MapGet("/api/effects", () => Results.Json(settings.Effects));
        // Applies any Effects property named in the body, then turns the three rule toggles into
        // screen rules, normalizes and saves.
        app.MapPost("/api/effects", async (HttpRequest req) =>
        {
            var json = await JsonSerializer.DeserializeAsync<JsonElement>(req.Body);
            // Property names are matched case-insensitively through reflection, so "recognizeMe"
            // sets RecognizeMe; names that match no property are skipped.
            var props = typeof(Effects).GetProperties().ToDictionary(p => p.Name, p => p, StringComparer.OrdinalIgnoreCase);
            foreach (var prop in json.EnumerateObject())
            {
                if (!props.TryGetValue(prop.Name, out var pi)) continue;
                // Bool properties read a JSON boolean, and GetBoolean throws on any other kind.
                // Double properties are clamped to 0..60, so 90 is stored as 60 and -5 as 0. Every
                // other type is read as a string, with null stored as "".
                object? v = pi.PropertyType == typeof(bool) ? (object)prop.Value.GetBoolean()
                          : pi.PropertyType == typeof(double) ? (object)Math.Clamp(prop.Value.GetDouble(), 0, 60)
                          : prop.Value.GetString() ?? "";
                pi.SetValue(settings.Effects, v);   // (unknown names ignored)
            }
            // The rule toggles ride along in this save. Off -> the rule is cleared;
            // on -> its current screen, or the default one.
            foreach (var prop in json.EnumerateObject())
                if (prop.Value.ValueKind is JsonValueKind.True or JsonValueKind.False)
                {
                    // This second pass looks only at boolean values, whether or not they also
                    // matched an Effects property.
                    bool v = prop.Value.GetBoolean();
                    // Names are lowercased, so awayStandby and AWAYSTANDBY match the same case.
                    switch (prop.Name.ToLowerInvariant())
                    {
                        // Example: awayStandby true with Rules.Away "" gives "away"; true with
                        // "brb" keeps "brb"; false gives "". standUp and coverOthersAlone follow
                        // the same pattern, defaulting to "away" and "privacy".
                        case "awaystandby": settings.Rules.Away = v ? (settings.Rules.Away != "" ? settings.Rules.Away : "away") : ""; break;
                        case "standup": settings.Rules.StandUp = v ? (settings.Rules.StandUp != "" ? settings.Rules.StandUp : "away") : ""; break;
                        case "coverothersalone": settings.Rules.Stranger = v ? (settings.Rules.Stranger != "" ? settings.Rules.Stranger : "privacy") : ""; break;
                    }
                }
            // The effects are adjusted by OffWithoutControls and the rule flags by SyncRuleFlags
            // before the save, so what is persisted is the adjusted state.
            settings.Effects.OffWithoutControls();
            settings.SyncRuleFlags();
            settings.Save();
            // The response carries the effects after these adjustments, which can differ from what
            // the page sent.
            return Results.Json(settings.Effects);
        });

        // The brand page (the logo, the title on the screen and this page).
        // The logo is served at a stable URL (/api/brand/logo), with the bundled logo as fallback.
        app.MapGet("/api/brand/logo", (HttpContext ctx) =>
        {
            ctx.Response.Headers.CacheControl = "no-store"; // a new upload never shows its old logo
            // The stored logo is served when LogoFile is set and the file still exists; otherwise
            // the bundled SVG from wwwroot. ServeFile reads the whole file into memory.
            return settings.Brand.LogoFile is string f && File.Exists(f)
                ? ServeFile(f) : ServeFile(Path.Combine(AppContext.BaseDirectory, "wwwroot", "briletia-zv-logo.svg"));
        });
        // Returns the stored Brand object as it stands.
        app.MapGet("/api/brand", () => Results.Json(settings.Brand));
        // Updates Brand fields from the body by reflection, then clamps and saves.
        app.MapPost("/api/brand", async (HttpRequest req) =>
        {
            var json = await JsonSerializer.DeserializeAsync<JsonElement>(req.Body);
            // LogoFile is left out of the map, so only the logo upload and reset routes below can
            // change the logo path.
            var props = typeof(Brand).GetProperties().Where(p => p.Name != nameof(Brand.LogoFile))
                .ToDictionary(p => p.Name, p => p, StringComparer.OrdinalIgnoreCase);
            foreach (var prop in json.EnumerateObject())
            {
                // Names that match no property, or match a read-only one, are skipped.
                if (!props.TryGetValue(prop.Name, out var pi) || !pi.CanWrite) continue;
                try
                {
                    // A value is applied only when its JSON kind fits the property type, so
                    // {"size":"5"} for a double property changes nothing. Other property types are
                    // never set here, and any exception from SetValue is swallowed.
                    if (pi.PropertyType == typeof(bool) && prop.Value.ValueKind is JsonValueKind.True or JsonValueKind.False)
                        pi.SetValue(settings.Brand, prop.Value.GetBoolean());
                    else if (pi.PropertyType == typeof(double) && prop.Value.ValueKind == JsonValueKind.Number)
                        pi.SetValue(settings.Brand, prop.Value.GetDouble());
                    else if (pi.PropertyType == typeof(string) && prop.Value.ValueKind == JsonValueKind.String)
                        pi.SetValue(settings.Brand, prop.Value.GetString());
                }
                catch { }
            }
            // Clamp runs once after every field is set, so its ranges apply to the final
            // combination of values.
            settings.Brand.Clamp();
            settings.Save();
            return Results.Json(settings.Brand);
        });
        // Replaces the whole brand with a new default Brand and saves.
        app.MapPost("/api/brand/reset", () =>
        {
            Brand.DeleteCopies(); // the files first, the settings second
            settings.Brand = new Brand();
            settings.Save();
            return Results.Json(settings.Brand);
        });
        // Clears the logo path and deletes every logo.* file in BrandDir. Errors are ignored per
        // file and for the folder as a whole, so the path is cleared and saved even when a file
        // cannot be deleted; GET /api/brand/logo then falls back to the bundled SVG.
        app.MapPost("/api/brand/logo-reset", () =>
        {
            settings.Brand.LogoFile = null;
            try
            {
                if (Directory.Exists(Brand.BrandDir))
                    foreach (var f in Directory.GetFiles(Brand.BrandDir, "logo.*")) { try { File.Delete(f); } catch { } }
            }
            catch { }
            settings.Save();
            return Results.Json(settings.Brand);
        });
        // The page sends the picture's bytes; its type names the copy's extension.
        app.MapPost("/api/brand/logo", async (HttpRequest req) =>
        {
            // Only the media type before any ';' counts, trimmed and lowercased, so "image/PNG;
            // charset=x" gives ".png". Any other type yields null and a 400.
            string? ext = (req.ContentType ?? "").Split(';')[0].Trim().ToLowerInvariant() switch
            {
                "image/png" => ".png", "image/jpeg" => ".jpg", "image/gif" => ".gif", "image/bmp" => ".bmp", "image/svg+xml" => ".svg", _ => null,
            };
            if (ext == null) return Results.Json(new { error = "png, jpeg, gif, bmp or svg" }, statusCode: 400);
            // The whole body is read into memory before anything on disk changes.
            var ms = new MemoryStream();
            await req.Body.CopyToAsync(ms);
            // An empty body is refused here, before any file is touched, so the existing logo
            // stays in place.
            if (ms.Length == 0) return Results.Json(new { error = "empty picture" }, statusCode: 400);
            Directory.CreateDirectory(Brand.BrandDir);
            // Every earlier logo.* file is removed first, so an old logo.png cannot linger beside
            // a new logo.svg; a file that cannot be deleted is left as is.
            foreach (var f in Directory.GetFiles(Brand.BrandDir, "logo.*")) { try { File.Delete(f); } catch { } }
            string file = Path.Combine(Brand.BrandDir, "logo" + ext);
            await File.WriteAllBytesAsync(file, ms.ToArray());
            // LogoFile is set only after the bytes are written. FileVer, and with it logoInfo.ver
            // in /api/state, changes with the new file's write time.
            settings.Brand.LogoFile = file;
            settings.Save();
            return Results.Json(settings.Brand);
        });
        // "Preview screen look": the compositor plays the transition without persisting anything.
        app.MapPost("/api/brand/preview", () =>
        {
            // Plays the compositor's transition preview; nothing in Settings is changed or saved.
            comp.PreviewTransition();
            return Results.Json(new { ok = true });
        });

        // Screen-share source. The current state goes back after a change, plus the error if one happened.
        app.MapGet("/api/share/sources", () => Results.Json(Capture.ScreenShare.ListSources()));
        // Applies screen-share fields one by one, clamps and saves. A bad field records an error
        // keyword but does not stop the other fields.
        app.MapPost("/api/share", async (HttpRequest req) =>
        {
            JsonElement j;
            // A body that is not JSON leaves j at its default, Undefined, which the object check
            // below turns into a 400.
            try { j = await JsonSerializer.DeserializeAsync<JsonElement>(req.Body); } catch { j = default; }
            if (j.ValueKind != JsonValueKind.Object) return Results.Json(new { error = "bad request" }, statusCode: 400);
            var sh = settings.Share;
            // When several fields are bad, choice holds the last keyword. Valid fields are still
            // applied and saved even when an error is returned.
            string? choice = null; // null = accepted | error keyword
            foreach (var prop in j.EnumerateObject())
            {
                var v = prop.Value;
                bool isBool = v.ValueKind is JsonValueKind.True or JsonValueKind.False;
                bool isNum = v.ValueKind == JsonValueKind.Number;
                bool isStr = v.ValueKind == JsonValueKind.String;
                switch (prop.Name.ToLowerInvariant())
                {
                    case "on": if (isBool) sh.On = v.GetBoolean(); break;
                    case "swap": if (isBool) sh.Swap = v.GetBoolean(); break;
                    case "border": if (isBool) sh.Border = v.GetBoolean(); break;
                    // Only the strings "screen" and "window" are accepted; anything else,
                    // including a non-string, records "bad source".
                    case "source": if (isStr && v.GetString() is "screen" or "window") sh.Source = v.GetString()!; else choice = "bad source"; break;
                    case "screen":
                        // The index must lie between 0 and MonitorCount() - 1; with two monitors,
                        // 0 and 1 pass and 2 records "bad screen".
                        if (isNum && v.TryGetInt32(out int si) && si >= 0 && si < Capture.ScreenShare.MonitorCount()) sh.Screen = si;
                        else choice = "bad screen";
                        break;
                    // The place must be one of Share.Places; a missing or unknown string records
                    // "bad place".
                    case "place": if (isStr && Share.Places.Contains(v.GetString())) sh.Place = v.GetString()!; else choice = "bad place"; break;
                    // Negative offsets are legitimate. Clamp, not reject.
                    case "x": if (isNum) sh.X = v.GetDouble(); break;
                    // Like x, y and size take any number here; sh.Clamp below brings them into
                    // range.
                    case "y": if (isNum) sh.Y = v.GetDouble(); break;
                    case "size": if (isNum) sh.Size = v.GetDouble(); break;
                    // The handle is parsed as a decimal long, e.g. "132456", and the sharer
                    // decides through Choose whether it accepts the window. A non-string, a parse
                    // failure or a refusal records "bad window".
                    case "window":
                        // The window handle arrives as a decimal string.
                        if (!isStr || !long.TryParse(v.GetString(), out long hwnd) || !sharer.Choose(new IntPtr(hwnd)))
                            choice = "bad window";
                        break;
                }
            }
            // Clamping and saving happen whether or not an error was recorded.
            sh.Clamp();
            settings.Save();
            // The error response still carries the current share state, so the page can show what
            // was actually stored.
            return choice == null ? Results.Json(SharePayload())
                : Results.Json(new { error = choice, share = SharePayload() }, statusCode: 400);
        });

        // Lists the camera's control codes as "0x" plus four uppercase hex digits; code 171 would
        // appear as "0x00AB".
        app.MapGet("/api/debug/controls", () => Results.Json(cam.ControlCodes.Select(c => $"0x{c:X4}")));

        // Returns the hide-area switch and its strokes.
        app.MapGet("/api/hide-areas", () => Results.Json(new { on = settings.HideAreasOn, strokes = settings.HideAreas }));
        app.MapPost("/api/hide-areas", async (HttpRequest req) =>
        {
            var j = await JsonSerializer.DeserializeAsync<JsonElement>(req.Body);
            // "on" must be a JSON boolean; GetBoolean throws on any other kind.
            if (j.TryGetProperty("on", out var on)) settings.HideAreasOn = on.GetBoolean();
            // Stroke property names are matched case-insensitively; a JSON null becomes an empty
            // list.
            if (j.TryGetProperty("strokes", out var s)) settings.HideAreas = JsonSerializer.Deserialize<List<Output.MaskStroke>>(
                s.GetRawText(), new JsonSerializerOptions { PropertyNameCaseInsensitive = true }) ?? new();
            settings.Save();
            // Only the stroke count is returned, not the strokes.
            return Results.Json(new { on = settings.HideAreasOn, n = settings.HideAreas.Count });
        });

        // Fix/forget the seat, enroll/forget who is you.
        app.MapPost("/api/seat/learn", () => { faces.LearnSeat(); return Results.Json(new { ok = true }); });
        // Returns the seat to auto-pick.
        app.MapPost("/api/seat/forget", () => { faces.ForgetSeat(); return Results.Json(new { ok = true }); });
        // Enrollment is started and the route returns at once; its progress is read from
        // /api/state through enrollState.
        app.MapPost("/api/face/enroll", () => { faces.StartEnroll(); return Results.Json(new { ok = true }); });
        // Clears the enrolled face through the face service and returns at once.
        app.MapPost("/api/face/forget", () => { faces.Forget(); return Results.Json(new { ok = true }); });

        // Microphone guard: only for the Sony USB source; an empty list if the check fails.
        app.MapGet("/api/mics", () =>
        {
            // The check runs only for the "usb" source with the camera enabled; otherwise an empty
            // array is returned.
            if (settings.Source != "usb" || cam.Disabled)
                return Results.Json(Array.Empty<object>());
            // Each result tuple becomes { name, muted }; any exception gives the same empty array
            // as the guard above.
            try { return Results.Json(BrimeDor.Output.MicGuard.Check(false).Select(m => new { name = m.Item1, muted = m.Item2 })); }
            catch { return Results.Json(Array.Empty<object>()); }
        });

        // Camera settings.
        app.MapPost("/api/set", async (SetReq r) => Results.Json(new { result = await cam.SetValue(r.Code, r.Value) }));
        // Sends a raw control to the camera; the movie-zoom code also gets the delayed stop below.
        app.MapPost("/api/control", async (CtrlReq r) =>
        {
            // Example: request A with value 1 takes ticket 5 and schedules a stop; request B three
            // seconds later takes ticket 6. At eight seconds A's continuation sees 6, not 5, and
            // does nothing; B's stop fires at eleven seconds. A request with value 0 bumps the
            // ticket without scheduling, which cancels any pending stop.
            if (r.Code == MovieZoomCode)
            {
                // A zoom drive is stopped after 8 s.
                // A NEWER zoom request bumps the ticket and cancels the older one's stop.
                long ticket = Interlocked.Increment(ref zoomTicket);
                if (r.Value != 0)
                _ = Task.Delay(8000).ContinueWith(_ =>
                {
                    // The stop sends value 0 with type 1, and its result is not awaited.
                    if (Interlocked.Read(ref zoomTicket) == ticket) cam.ControlRaw(MovieZoomCode, 1, 0);
                });
            }
            // The requested control is sent in every case, after any stop has been scheduled.
            return Results.Json(new { result = await cam.ControlRaw(r.Code, r.Type, r.Value) });
        });
        // The code and direction from the path are passed unchanged to cam.Step.
        app.MapPost("/api/step/{code}/{dir}", async (ushort code, int dir)
            => Results.Json(new { result = await cam.Step(code, dir) }));
        // Passes the code with a fixed 120 to cam.Press.
        app.MapPost("/api/press/{code}", async (ushort code)
            => Results.Json(new { result = await cam.Press(code, 120) }));
        // The photo is taken with the current PhotoFolder passed to the camera.
        app.MapPost("/api/photo", async () => Results.Json(new { result = await cam.TakePhoto(settings.PhotoFolder) }));
        // On = record the composite we stream.
        app.MapPost("/api/record/{on}", (bool on) => Results.Json(new
        {
            result = on ? comp.Recorder.Start(settings.VideoFolder, settings.Width & ~3, settings.Height & ~3, settings.Fps)
                        : comp.Recorder.Stop(),
        }));
        // A folder is changed only when the given path already exists; others are silently kept,
        // and the response shows the folders in effect.
        app.MapPost("/api/folders", async (HttpRequest req) =>
        {
            var j = await JsonSerializer.DeserializeAsync<JsonElement>(req.Body);
            if (j.TryGetProperty("photo", out var p) && Directory.Exists(p.GetString())) settings.PhotoFolder = p.GetString()!;
            if (j.TryGetProperty("video", out var v) && Directory.Exists(v.GetString())) settings.VideoFolder = v.GetString()!;
            settings.Save();
            return Results.Json(new { photo = settings.PhotoFolder, video = settings.VideoFolder });
        });
        // Any value other than "video" opens the photo folder.
        app.MapPost("/api/open-folder/{which}", (string which) =>
        {
            var dir = which == "video" ? settings.VideoFolder : settings.PhotoFolder;
            // The folder is created first, so Explorer always has an existing path to open.
            Directory.CreateDirectory(dir);
            // The path is wrapped in quotes, so folders with spaces reach explorer.exe as one
            // argument.
            System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo("explorer.exe", $"\"{dir}\"") { UseShellExecute = true });
            return Results.Json(new { ok = true });
        });
        // Stand-alone "show/hide": on = show the last shown screen (or "brb"), off = hide.
        app.MapPost("/api/standby/{on}", (bool on) =>
        {
            // On shows LastScreen if that screen still exists, otherwise "brb"; off shows "",
            // which hides the screen. The response reports true while ActiveScreen is not "".
            settings.ShowScreen(on ? (settings.FindScreen(settings.LastScreen) != null ? settings.LastScreen : "brb") : "");
            return Results.Json(new { standby = settings.ActiveScreen != "" });
        });
        // Opens the Windows "Startup apps" settings page.
        app.MapPost("/api/open-startup-settings", () =>
        {
            try
            {
                // The ms-settings URI needs UseShellExecute so the shell resolves it; a failure
                // answers 500 with ok false.
                System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo("ms-settings:startupapps") { UseShellExecute = true });
                return Results.Json(new { ok = true });
            }
            catch { return Results.Json(new { ok = false }, statusCode: 500); }
        });
        // Updates output settings field by field; missing fields keep their values, and the
        // compositor restarts only when size or fps actually change.
        app.MapPost("/api/output", async (HttpRequest req) =>
        {
            var j = await JsonSerializer.DeserializeAsync<JsonElement>(req.Body);
            // Only sizes from OutputSizes are accepted.
            if (j.TryGetProperty("width", out var w) && j.TryGetProperty("height", out var h)
                && Settings.OutputSizes.Contains(((int)w.GetInt32(), (int)h.GetInt32())))
            {
                // Re-sending the current size, e.g. 1920x1080 while already at 1920x1080, changes
                // nothing and does not restart.
                if (w.GetInt32() != settings.Width || h.GetInt32() != settings.Height)
                {
                    settings.Width = w.GetInt32(); settings.Height = h.GetInt32();
                    comp.Restart();
                }
            }
            // The fps must be a JSON number listed in OutputFps and differ from the current value
            // before the compositor restarts.
            if (j.TryGetProperty("fps", out var f) && f.ValueKind == JsonValueKind.Number && Settings.OutputFps.Contains(f.GetInt32()) && f.GetInt32() != settings.Fps)
            { settings.Fps = f.GetInt32(); comp.Restart(); }
            // The AI quality must be one of Settings.AiLevels; other values are ignored.
            if (j.TryGetProperty("ai", out var a) && a.ValueKind == JsonValueKind.String && Settings.AiLevels.Contains(a.GetString()))
                settings.AiQuality = a.GetString()!;
            // mirror must be a JSON boolean; GetBoolean throws on any other kind.
            if (j.TryGetProperty("mirror", out var mm)) settings.Mirror = mm.GetBoolean();
            // Non-numeric uiScale values are ignored; SetUiScale receives the number as sent.
            if (j.TryGetProperty("uiScale", out var us) && us.ValueKind == JsonValueKind.Number)
                settings.SetUiScale(us.GetDouble());
            if (j.TryGetProperty("lowBattery", out var lb))
                settings.LowBatteryWarn = (int)Math.Round(lb.GetDouble());
            // StartWithWindows is a static setting and is written only when the requested value
            // differs from the current one.
            if (j.TryGetProperty("autostart", out var au) && au.GetBoolean() != Settings.StartWithWindows)
                Settings.StartWithWindows = au.GetBoolean();
            settings.Save();
            return Results.Json(new { ok = true });
        });

        // Switch output to a saved screen or the live camera.
        app.MapPost("/api/screen/show/{id}", (string id) =>
        {
            // "live" is always accepted; any other id must name an existing screen, otherwise a
            // 404 via UnknownId.
            if (id != "live" && settings.FindScreen(id) == null) return UnknownId();
            settings.ShowScreen(id);
            return Results.Json(new { active = settings.ActiveScreen });
        });
        // Add a custom screen: minimal look + its own timer.
        app.MapPost("/api/screens/add", async (HttpRequest req) =>
        {
            // A body that isn't JSON at all leaves j at ValueKind.Undefined: never touch a property
            // without checking for an object first.
            JsonElement j;
            // A body that fails to parse leaves j at default, so both names below fall back to "".
            try { j = await JsonSerializer.DeserializeAsync<JsonElement>(req.Body); }
            catch { j = default; }
            // Names are trimmed and cut to 40 characters by Clip.
            string nameAr = j.ValueKind == JsonValueKind.Object && j.TryGetProperty("nameAr", out var na) ? Clip(na, 40) : "";
            string nameEn = j.ValueKind == JsonValueKind.Object && j.TryGetProperty("nameEn", out var ne) ? Clip(ne, 40) : "";
            // With both names empty, the built-in Arabic and English default names are used; with
            // one empty, it copies the other, so nameEn "Lunch" alone gives "Lunch" in both.
            if (nameAr == "" && nameEn == "") { nameAr = "شاشة جديدة"; nameEn = "New screen"; }
            if (nameAr == "") nameAr = nameEn;
            if (nameEn == "") nameEn = nameAr;
            // The id is "c" followed by the first 8 hex digits of a new GUID. Builtin false makes
            // the screen deletable and leaves it without defaults for the reset route.
            var sc = new ScreenDef
            {
                Id = "c" + Guid.NewGuid().ToString("N")[..8],
                Group = "mine", Builtin = false, Enabled = true,
                NameAr = nameAr, NameEn = nameEn, TitleAr = nameAr, TitleEn = nameEn,
                Look = "minimal", ShowTimer = true,
            };
            // A new list is assigned instead of adding to the old one, so the Screens setter runs
            // with the longer list.
            settings.Screens = new List<ScreenDef>([.. settings.Screens, sc]);
            settings.Save();
            return Results.Json(sc);
        });
        // Drag/arrow reorder: ids in the NEW order, sent once on drop.
        app.MapPost("/api/screens/order", async (HttpRequest req) =>
        {
            var j = await JsonSerializer.DeserializeAsync<JsonElement>(req.Body);
            // A body that is not a JSON array is refused with 400 and nothing changes.
            if (j.ValueKind != JsonValueKind.Array) return Results.BadRequest();
            // Non-string entries are dropped.
            var order = j.EnumerateArray().Where(x => x.ValueKind == JsonValueKind.String)
                .Select(x => x.GetString()!).ToList();
            var cur = settings.Screens;
            // Duplicates and unknown ids are dropped. Example: screens [a,b,c,d] with order
            // ["c","x","a","c"] gives [c,a], then b and d are appended below, giving [c,a,b,d].
            var ordered = order.Distinct().Select(i => cur.FirstOrDefault(x => x.Id == i)).Where(x => x != null)
                .ToList()!;
            // Ids missing from the request go to the end in their old order (never lose a screen).
            ordered.AddRange(cur.Where(x => !ordered.Contains(x)));
            settings.Screens = ordered!;
            settings.Save();
            return Results.Json(settings.Screens.Select(x => x.Id));
        });

        // A preview of one screen's design, rendered by the compositor and JPEG-encoded here.
        // Width from ?w= (160..3840, even), 16:9, never cached.
        app.MapGet("/api/screens/{id}/thumb.jpg", async (HttpContext ctx, string id) =>
        {
            // no-store keeps the browser from reusing an older preview after the design changes.
            ctx.Response.Headers.CacheControl = "no-store";
            var def = settings.FindScreen(id);
            if (def == null) return UnknownId();
            int w = 480;
            // The requested width is clamped to 160..3840 and rounded down to even, so ?w=1001
            // gives 1000 and ?w=50 gives 160; without a parsable w it stays 480.
            if (int.TryParse((string?)ctx.Request.Query["w"], out int qw)) w = Math.Clamp(qw, 160, 3840) & ~1;
            // Integer division, then rounded down to even: 1000 gives 562, and the default 480
            // gives 270.
            int hh = (w * 9 / 16) & ~1; // 16:9
            // The render gets a clone of the definition, so the stored screen is not touched, and
            // runs on the thread pool; any exception becomes a 500 with its message.
            try { return Results.File(await Task.Run(() => comp.RenderThumb(def.Clone(), w, hh)), "image/jpeg"); }
            catch (Exception e) { return Results.Json(new { error = e.Message }, statusCode: 500); }
        });
        // Back to the built-in defaults (custom screens have none).
        app.MapPost("/api/screens/{id}/reset", (string id) =>
        {
            // The screen must exist in the current list before its defaults are looked up.
            if (settings.FindScreen(id) == null) return UnknownId();
            // Defaults exist only for ids present in Settings.DefaultScreens(); custom screens
            // find none and get a 400.
            var def = Settings.DefaultScreens().FirstOrDefault(x => x.Id == id);
            if (def == null) return Results.Json(new { error = "custom screens have no defaults" }, statusCode: 400);
            // The screen's image copies are deleted before its definition is replaced.
            PanelWindow.DeleteScreenCopies(id, null);
            // The default replaces the screen at the same position in the list.
            settings.Screens = settings.Screens.Select(x => x.Id == id ? def : x).ToList();
            settings.Save();
            // Hotkeys are re-registered because the default may carry a different hotkey or
            // enabled state.
            Hotkeys.Reapply();
            return Results.Json(def);
        });
        // Delete a screen (built-in screens are not deletable).
        app.MapDelete("/api/screens/{id}", (string id) =>
        {
            // Unknown ids answer 404; built-in screens are refused with 400 before anything is
            // deleted.
            var item = settings.FindScreen(id);
            if (item == null) return UnknownId();
            if (item.Builtin) return Results.Json(new { error = "built-in screens cannot be deleted" }, statusCode: 400);
            // Image copies go first, then the screen leaves the list, and ClampScreens runs on the
            // shortened list before saving.
            PanelWindow.DeleteScreenCopies(id, null);
            settings.Screens = settings.Screens.Where(x => x.Id != id).ToList();
            settings.ClampScreens();
            settings.Save();
            // Hotkeys are re-registered so the deleted screen's key is dropped.
            Hotkeys.Reapply();
            return Results.Json(new { ok = true });
        });

        // Update a screen (per-screen edit).
        app.MapPost("/api/screens/{id}", async (string id, HttpRequest req) =>
        {
            // Updates one screen field by field and saves. A bad value sets error but the other
            // fields are still applied, and the 400 response includes the stored item.
            var item = settings.FindScreen(id);
            if (item == null) return UnknownId();
            var j = await JsonSerializer.DeserializeAsync<JsonElement>(req.Body);
            string? error = null;
            bool rehook = false;
            // Each property name is lowercased before matching; unknown names are ignored.
            foreach (var prop in j.EnumerateObject())
            {
                var v = prop.Value;
                switch (prop.Name.ToLowerInvariant())
                {
                    // Only enabled and hotkey changes set rehook, since only those need hotkeys
                    // re-registered.
                    case "enabled": if (v.ValueKind is JsonValueKind.True or JsonValueKind.False) { item.Enabled = v.GetBoolean(); rehook = true; } break;
                    case "showtimer": if (v.ValueKind is JsonValueKind.True or JsonValueKind.False) item.ShowTimer = v.GetBoolean(); break;
                    case "timerminutes":
                        // Minutes are rounded and clamped to 0..600, so 2.6 becomes 3 and 900
                        // becomes 600.
                        if (v.ValueKind == JsonValueKind.Number) item.TimerMinutes = Math.Clamp((int)Math.Round(v.GetDouble()), 0, 600);
                        else error = "bad minutes"; break;
                    case "showclock": if (v.ValueKind is JsonValueKind.True or JsonValueKind.False) item.ShowClock = v.GetBoolean(); break;
                    // Clip turns a non-string into "", so sending a number clears the name. Names
                    // are cut at 40 characters, titles at 60 and subtitles at 90.
                    case "namear": item.NameAr = Clip(v, 40); break;
                    case "nameen": item.NameEn = Clip(v, 40); break;
                    case "titlear": item.TitleAr = Clip(v, 60); break;
                    case "titleen": item.TitleEn = Clip(v, 60); break;
                    case "subar": item.SubAr = Clip(v, 90); break;
                    case "suben": item.SubEn = Clip(v, 90); break;
                    case "group":
                        // The group must be the first item of an entry in Settings.Groups.
                        if (v.ValueKind == JsonValueKind.String && Settings.Groups.Any(g => g.Item1 == v.GetString())) item.Group = v.GetString()!;
                        else error = "bad group"; break;
                    case "look":
                        // Looks and transitions must appear in Settings.Looks and
                        // Settings.ScreenTransitions.
                        if (v.ValueKind == JsonValueKind.String && Settings.Looks.Contains(v.GetString())) item.Look = v.GetString()!;
                        else error = "bad look"; break;
                    case "transition":
                        if (v.ValueKind == JsonValueKind.String && Settings.ScreenTransitions.Contains(v.GetString())) item.Transition = v.GetString()!;
                        else error = "bad transition"; break;
                    case "hotkey":
                        {
                            // The hotkey is stored in the form Normalize returns; a null result,
                            // or a non-string value, records "bad hotkey".
                            string? norm = v.ValueKind == JsonValueKind.String ? Hotkeys.Normalize(v.GetString()) : null;
                            if (norm == null) error = "bad hotkey";
                            else { item.Hotkey = norm; rehook = true; }
                            break;
                        }
                    // Only the empty string is handled here; any other image value is ignored.
                    case "image":
                        // Empty value = back to imageless, and the screen's image copies are deleted.
                        if (v.ValueKind == JsonValueKind.String && v.GetString() == "")
                        { item.Image = ""; PanelWindow.DeleteScreenCopies(id, null); }
                        break;
                }
            }
            // The save happens even when an error was recorded, so the valid fields stay applied.
            settings.Save();
            if (rehook) Hotkeys.Reapply();
            return error == null ? Results.Json(item) : Results.Json(new { error, item }, statusCode: 400);
        });

        // Automatic screens (away/stand-up/stranger/no-signal/startup/long-away).
        // Screen ids are validated; "" = off; an unknown id leaves the rule unchanged.
        app.MapPost("/api/rules", async (HttpRequest req) =>
        {
            // Each rule takes a screen id; anything that is not a string, or names no existing
            // screen, leaves that rule as it was.
            var j = await JsonSerializer.DeserializeAsync<JsonElement>(req.Body);
            var r = settings.Rules;
            foreach (var prop in j.EnumerateObject())
            {
                System.Text.Json.JsonElement v = prop.Value;
                // Id() reads the current property's value v; "" (rule off) or an existing screen
                // id is returned, anything else gives null so ?? keeps the old value.
                string? Id() => (v.ValueKind == JsonValueKind.String && (v.GetString() == "" || settings.FindScreen(v.GetString()!) != null)) ? v.GetString() : null;
                switch (prop.Name.ToLowerInvariant())
                {
                    case "away": r.Away = Id() ?? r.Away; break;
                    case "standup": r.StandUp = Id() ?? r.StandUp; break;
                    case "stranger": r.Stranger = Id() ?? r.Stranger; break;
                    case "nosignal": r.NoSignal = Id() ?? r.NoSignal; break;
                    case "startup": r.Startup = Id() ?? r.Startup; break;
                    case "longawayscreen": r.LongAwayScreen = Id() ?? r.LongAwayScreen; break;
                    // The long-away delay is rounded and clamped to 0..600 minutes.
                    case "longawayminutes": if (prop.Value.ValueKind == JsonValueKind.Number) r.LongAwayMinutes = Math.Clamp((int)Math.Round(prop.Value.GetDouble()), 0, 600); break;
                }
            }
            // The rule flags are synced after the rules change and before the save, as in the
            // effects route.
            settings.SyncRuleFlags();
            settings.Save();
            return Results.Json(settings.Rules);
        });
        app.MapPost("/api/hotkeys", async (HttpRequest req) =>
        {
            // Without a "live" field nothing changes and the current hotkey is returned.
            var j = await JsonSerializer.DeserializeAsync<JsonElement>(req.Body);
            if (j.TryGetProperty("live", out var l))
            {
                // A value that is not a string, or that Normalize rejects, answers 400 with
                // nothing saved.
                string? norm = l.ValueKind == JsonValueKind.String ? Hotkeys.Normalize(l.GetString()) : null;
                if (norm == null) return Results.Json(new { error = "bad hotkey" }, statusCode: 400);
                settings.LiveHotkey = norm;
                settings.Save();
                Hotkeys.Reapply();
            }
            return Results.Json(new { live = settings.LiveHotkey });
        });
        app.MapPost("/api/screen-lang/{lang}", (string lang) =>
        {
            // Only "ar" and "en" are accepted.
            if (lang is not ("ar" or "en")) return Results.Json(new { error = "ar or en" }, statusCode: 400);
            settings.ScreenLang = lang;
            settings.Save();
            return Results.Json(new { screenLang = lang });
        });
        // Gender = the wording of the titles only.
        app.MapPost("/api/gender/{g}", (string g) =>
        {
            // Only "m" and "f" are accepted; the change is made through SetGender, and the
            // response reports settings.Gender.
            if (g is not ("m" or "f")) return Results.Json(new { error = "m or f" }, statusCode: 400);
            settings.SetGender(g);
            return Results.Json(new { gender = settings.Gender });
        });

        // Tint / color.
        app.MapPost("/api/tint", async (HttpRequest req) =>
        {
            // Applies tint fields, clamps and saves; accentHex is returned but not set by this
            // route.
            var j = await JsonSerializer.DeserializeAsync<JsonElement>(req.Body);
            var t = settings.Tint;
            foreach (var prop in j.EnumerateObject())
            {
                var v = prop.Value;
                switch (prop.Name.ToLowerInvariant())
                {
                    // mode must be the string "mono" or "color".
                    case "mode": if (v.ValueKind == JsonValueKind.String && v.GetString() is "mono" or "color") t.Mode = v.GetString()!; break;
                    // The hue is rounded to a whole number; Clamp below bounds it along with
                    // strength.
                    case "hue": if (v.ValueKind == JsonValueKind.Number) t.Hue = (int)Math.Round(v.GetDouble()); break;
                    case "strength": if (v.ValueKind == JsonValueKind.Number) t.Strength = v.GetDouble(); break;
                    case "tintcustom": if (v.ValueKind is JsonValueKind.True or JsonValueKind.False) t.TintCustom = v.GetBoolean(); break;
                }
            }
            t.Clamp();
            settings.Save();
            return Results.Json(TintPayload());
        });

        // Camera source: connected cameras (webcams, then Sony cameras).
        app.MapGet("/api/cameras", (HttpRequest req) =>
        {
            // refresh=1 asks both listings to enumerate again instead of reusing their last
            // result.
            bool refresh = req.Query["refresh"] == "1";
            var list = new List<object>();
            // Capture lane FIRST, then every Sony in the USB lane.
            foreach (var d in BrimeDor.Capture.CaptureService.ListDevices(refresh))
                list.Add(new { id = d.Id, name = d.Name, kind = "webcam",
                    selected = settings.Source == "capture" && SameId(settings.CaptureId, d.Id) });
            // The USB camera list is skipped while the camera service is disabled, and any
            // exception from it is swallowed, so the response can hold capture devices only.
            if (!cam.Disabled)
                try
                {
                    foreach (var (sid, sn) in SonyCamera.ListSony(refresh))
                        list.Add(new { id = sid, name = sn, kind = "sony",
                            selected = settings.Source == "usb" && SameId(settings.UsbCameraId, sid) });
                }
                catch { }
            return Results.Json(list);
        });
        // Selects a capture input (and optionally its format). A new device clears the stored format.
        // Returns the reason in "error" when the device is unknown.
        bool AcquireInput(string id, string? format, out string? error)
        {
            error = null;
            var dev = BrimeDor.Capture.CaptureService.ListDevices(false).FirstOrDefault(d => SameId(d.Id, id))
                   ?? BrimeDor.Capture.CaptureService.ListDevices(true).FirstOrDefault(d => SameId(d.Id, id));
            if (dev == null) { error = "unknown device"; return false; }
            // changed is taken before the id is overwritten; it is true for another device or when
            // the lane was not "capture".
            bool changed = !SameId(settings.CaptureId, dev.Id) || settings.Source != "capture";
            if (!SameId(settings.CaptureId, dev.Id))
            { settings.CaptureWidth = 0; settings.CaptureHeight = 0; settings.CaptureFps = 0; settings.CapturePixelFormat = ""; }
            settings.CaptureId = dev.Id; settings.CaptureName = dev.Name;
            settings.Source = "capture";
            if (format != null)
            {
                var f = format == "" ? null : BrimeDor.Capture.CaptureService.ListFormats(dev.Id).FirstOrDefault(x => x.Key == format);
                if (f != null) { settings.CaptureWidth = f.Width; settings.CaptureHeight = f.Height; settings.CaptureFps = f.Fps; settings.CapturePixelFormat = f.Pixel; }
                else { settings.CaptureWidth = 0; settings.CaptureHeight = 0; settings.CaptureFps = 0; settings.CapturePixelFormat = ""; }
            }
            if (changed) src.Reset();
            return true;
        }
        // Selects a device of either kind, switches the lane to it and saves; "webcam" is the kind
        // when none is given.
        app.MapPost("/api/cameras/choose", async (HttpRequest req) =>
        {
            var j = await JsonSerializer.DeserializeAsync<JsonElement>(req.Body);
            string id = j.TryGetProperty("id", out var i) && i.ValueKind == JsonValueKind.String ? i.GetString()! : "";
            string kind = j.TryGetProperty("kind", out var k2) && k2.ValueKind == JsonValueKind.String ? k2.GetString()! : "webcam";
            string? format = j.TryGetProperty("format", out var f2) && f2.ValueKind == JsonValueKind.String ? f2.GetString() : null;
            if (kind == "sony")
            {
                // A disabled camera service refuses USB devices before any listing.
                if (cam.Disabled) return Results.Json(new { ok = false, error = "Sony USB is off (--no-usb)" });
                List<(string id, string name)> sonies;
                try { sonies = SonyCamera.ListSony(false); } catch { sonies = new(); }
                // A missing match leaves the tuple at default, whose id is null; the same two-step
                // lookup as AcquireInput then tries a fresh listing.
                var sony = sonies.FirstOrDefault(d => SameId(d.id, id));
                if (sony.id == null)
                {
                    try { sonies = SonyCamera.ListSony(true); } catch { sonies = new(); }
                    sony = sonies.FirstOrDefault(d => SameId(d.id, id));
                }
                if (sony.id == null) return Results.Json(new { ok = false, error = "unknown device" });
                settings.UsbCameraId = sony.id; settings.UsbCameraName = sony.name; settings.UsbCameraNone = false;
                // The source is reset only when switching from the capture lane; the camera is
                // then enabled and told the chosen id and name.
                bool changed = settings.Source != "usb";
                settings.Source = "usb";
                if (changed) src.Reset();
                cam.SetEnabled(true);
                cam.Choose(sony.id, sony.name, false);
            }
            else
            {
                // Every kind other than the USB kind goes through AcquireInput.
                if (!AcquireInput(id, format, out var err)) return Results.Json(new { ok = false, error = err });
            }
            settings.Save();
            return Results.Json(new { ok = true });
        });
        // "No device": both lanes are cleared and the Sony lane stays closed.
        app.MapPost("/api/cameras/none", () =>
        {
            // Source is set to "capture" with an empty device, so neither lane has a device;
            // UsbCameraNone true and Choose with none true clear the USB lane.
            settings.Source = "capture";
            settings.CaptureId = ""; settings.CaptureName = ""; settings.CaptureWidth = 0; settings.CaptureHeight = 0;
            settings.CaptureFps = 0; settings.CapturePixelFormat = "";
            settings.UsbCameraId = ""; settings.UsbCameraName = ""; settings.UsbCameraNone = true;
            cam.Choose("", "", true);
            src.Reset();
            settings.Save();
            return Results.Json(new { ok = true });
        });

        // The Sony USB device list.
        app.MapGet("/api/usb/devices", (HttpRequest req) =>
        {
            // refresh=1 also calls RetryNow before the list is enumerated again.
            bool refresh = req.Query["refresh"] == "1";
            // refresh = the "Refresh" button: retry the link AND re-enumerate.
            if (refresh) cam.RetryNow();
            // A failed listing gives an empty list; busy is true only for the selected device
            // while the camera state is "busy".
            List<(string id, string name)> sonies;
            try { sonies = SonyCamera.ListSony(refresh); } catch { sonies = new(); }
            return Results.Json(new
            {
                devices = sonies.Select(d => { bool sel = string.Equals(d.id, settings.UsbCameraId, StringComparison.OrdinalIgnoreCase); return new { id = d.id, name = d.name, selected = sel, busy = sel && cam.State == "busy" }; }),
                noneSelected = settings.UsbCameraNone,
                selected = settings.UsbCameraId,
                disabled = cam.Disabled,
            });
        });
        // Select / none the Sony USB lane ONLY — never reassigns the capture input.
        app.MapPost("/api/usb/choose", async (HttpRequest req) =>
        {
            // Sets only the USB selection; Source and the capture settings are left untouched.
            var j = await JsonSerializer.DeserializeAsync<JsonElement>(req.Body);
            // none must be the JSON literal true; with it the id is cleared, and no listing is
            // needed.
            bool none = j.TryGetProperty("none", out var n) && n.ValueKind == JsonValueKind.True;
            string id = j.TryGetProperty("id", out var i) && i.ValueKind == JsonValueKind.String ? i.GetString()! : "";
            string name = "";
            if (none) id = "";
            else
            {
                List<(string id, string name)> sonies;
                // Only the last listing is searched here, without a fresh retry, so a device not
                // yet listed answers "unknown device".
                try { sonies = SonyCamera.ListSony(false); } catch { sonies = new(); }
                var sony = sonies.FirstOrDefault(d => string.Equals(d.id, id, StringComparison.OrdinalIgnoreCase));
                if (sony.id == null) return Results.Json(new { ok = false, error = "unknown device" });
                id = sony.id; name = sony.name; // the ENUMERATED spelling, not the client's
            }
            // The settings are saved before the camera is told the new choice.
            settings.UsbCameraId = id; settings.UsbCameraName = name; settings.UsbCameraNone = none;
            settings.Save();
            cam.Choose(id, name, none);
            return Results.Json(new { ok = true });
        });

        // Capture devices and the formats of one device.
        app.MapGet("/api/source/devices", (HttpRequest req) =>
            Results.Json(BrimeDor.Capture.CaptureService.ListDevices(req.Query["refresh"] == "1")));
        // Returns the device's formats together with its default format key.
        app.MapGet("/api/source/formats", (string id) =>
            Results.Json(new { formats = BrimeDor.Capture.CaptureService.ListFormats(id), defaultKey = BrimeDor.Capture.CaptureService.DefaultFormatKey(id) }));

        // Switches the source lane: "usb" or "capture" (with its device and format).
        app.MapPost("/api/source", async (HttpRequest req) =>
        {
            // "usb" switches the lane, resetting the source only when coming from capture;
            // "capture" goes through AcquireInput; any other mode is refused.
            var j = await JsonSerializer.DeserializeAsync<JsonElement>(req.Body);
            string mode = j.TryGetProperty("mode", out var m) && m.ValueKind == JsonValueKind.String ? m.GetString()! : "";
            if (mode == "usb") { if (settings.Source != "usb") src.Reset(); settings.Source = "usb"; }
            else if (mode == "capture")
            {
                string id = j.TryGetProperty("id", out var i) && i.ValueKind == JsonValueKind.String ? i.GetString()! : "";
                string? format = j.TryGetProperty("format", out var f) && f.ValueKind == JsonValueKind.String ? f.GetString() : null;
                if (!AcquireInput(id, format, out var err)) return Results.Json(new { ok = false, error = err });
            }
            else return Results.Json(new { ok = false, error = "bad mode" });
            settings.Save();
            return Results.Json(new { ok = true });
        });

        // A still preview of a capture device. The device that is the current capture input is never
        // opened a second time: its running frame is used, or 423 while it has none.
        app.MapGet("/api/source/thumb", async (HttpContext ctx, string id) =>
        {
            // no-store keeps the browser from reusing an older still.
            ctx.Response.Headers.CacheControl = "no-store";
            // For the active capture device the running frame is taken through Acquire and
            // released by using after JPEG encoding; with no running frame the answer is 423.
            if (settings.Source == "capture" && SameId(settings.CaptureId, id))
            { using var held = src.CaptureActive ? src.Acquire() : null; if (held == null) return Results.StatusCode(423); return Results.File(held.ToJpeg(320, 80), "image/jpeg"); }
            // Other devices are opened on the thread pool; a null image answers 404 when the
            // detail is "gone" and 423 otherwise.
            var (jpg, detail) = await Task.Run(() => BrimeDor.Capture.CaptureService.Thumbnail(id, settings));
            return jpg != null ? Results.File(jpg, "image/jpeg") : Results.StatusCode(detail == "gone" ? 404 : 423);
        });

        // Presets — apply only to the Sony camera.
        app.MapGet("/api/presets", () => Results.Json(Presets.All.Select(p => new { p.Id, p.Name, p.Icon, p.Help })));
        app.MapPost("/api/presets/{id}", async (string id) =>
        {
            // Unknown preset ids answer 404. LastPreset is saved before the preset is applied, so
            // it is recorded whatever ApplyPreset reports.
            var p = Presets.All.FirstOrDefault(x => x.Id == id);
            if (p == null) return Results.NotFound();
            settings.LastPreset = id;
            settings.Save();
            return Results.Json(new { result = await cam.ApplyPreset(p) });
        });

        // User profiles = snapshot of the camera's writable main properties.
        // On apply the exposure mode goes first.
        app.MapPost("/api/profiles/save", (ProfileReq r) =>
        {
            if (string.IsNullOrWhiteSpace(r.Name)) return Results.BadRequest();
            // The name is trimmed, and saving under an existing name overwrites it. Only writable,
            // enabled properties listed in PropNames.Main are captured.
            settings.Profiles[r.Name.Trim()] = cam.Props.Where(p => p.Writable && p.Enabled && PropNames.Main.Contains(p.Code))
                .Select(p => new ProfileEntry { Code = p.Code, Value = p.Value }).ToList();
            settings.Save();
            return Results.Json(new { ok = true });
        });
        app.MapPost("/api/profiles/apply", async (ProfileReq r) =>
        {
            // The name is looked up exactly as sent; an unknown one answers 404.
            if (!settings.Profiles.TryGetValue(r.Name, out var list)) return Results.NotFound();
            var results = new List<string>();
            // OrderBy is stable, so the exposure program mode goes first and the other entries
            // keep their saved order. Each result becomes a "Name: result" line.
            foreach (var e in list.OrderBy(e => e.Code == ExposureProgramModeCode ? 0 : 1))
                results.Add(PropNames.Name(e.Code) + ": " + await cam.SetValue(e.Code, e.Value));
            return Results.Json(new { result = string.Join("\n", results) });
        });
        // Removing a name that does not exist still answers ok.
        app.MapPost("/api/profiles/delete", (ProfileReq r) => { settings.Profiles.Remove(r.Name); settings.Save(); return Results.Json(new { ok = true }); });

        // Live preview stream (multipart MJPEG) for the embedded player.
        app.MapGet("/preview.mjpg", async ctx =>
        {
            // The boundary string must match the one written before each frame below.
            ctx.Response.ContentType = "multipart/x-mixed-replace; boundary=melvevoframe";
            ctx.Response.Headers.CacheControl = "no-store";
            // lastId starts at -1 so the first available frame is always sent.
            long lastId = -1;
            var ct = ctx.RequestAborted;
            while (!ct.IsCancellationRequested)
            {
                // A frame is written only when PreviewCounter has moved since the last one sent,
                // so an unchanged preview is not repeated.
                long id = Interlocked.Read(ref comp.PreviewCounter);
                var jpg = comp.PreviewJpeg;
                if (jpg != null && id != lastId)
                {
                    lastId = id;
                    // Each part carries its type and exact byte length, then the JPEG, then CRLF,
                    // and is flushed so the player shows it at once.
                    var hdr = System.Text.Encoding.ASCII.GetBytes($"--{"melvevoframe"}\r\nContent-Type: image/jpeg\r\nContent-Length: {jpg.Length}\r\n\r\n");
                    try
                    {
                        await ctx.Response.Body.WriteAsync(hdr, ct);
                        await ctx.Response.Body.WriteAsync(jpg, ct);
                        await ctx.Response.Body.WriteAsync("\r\n"u8.ToArray(), ct);
                        await ctx.Response.Body.FlushAsync(ct);
                    }
                    catch { break; }
                }
                // The loop checks for a new frame every 40 ms, about 25 checks a second; a
                // cancelled delay or a failed write ends the stream.
                try { await Task.Delay(40, ct); } catch { break; }
            }
        });

        // Build only configures the app; starting it is left to the caller.
        return app;
    }

    // One camera property the way the page expects it.
    internal static object PropJson(PropInfo p) => new
    {
        code = p.Code, codeHex = $"0x{p.Code:X4}", name = PropNames.Name(p.Code),
        type = p.Type, value = p.Value, text = p.Text, writable = p.Writable, enabled = p.Enabled,
        incremental = PropNames.Steppers.Contains(p.Code),
        options = p.Options.Select(v => new { value = v, text = PropNames.Show(p.Code, v) }),
    };
    /// <summary>
    /// Returns 0 for no path or a missing file, otherwise the file's UTC write time in ticks, which
    /// changes whenever the logo is rewritten.
    /// </summary>
    internal static long FileVer(string? f) => string.IsNullOrEmpty(f) || !File.Exists(f) ? 0 : File.GetLastWriteTimeUtc(f).Ticks;
    // The MIME type from the file's extension.
    internal static string MimeOf(string f) => Path.GetExtension(f).ToLowerInvariant() switch
    {
        ".png" => "image/png",
        ".jpg" or ".jpeg" => "image/jpeg",
        ".bmp" => "image/bmp",
        ".gif" => "image/gif",
        ".svg" => "image/svg+xml",
        _ => "application/octet-stream",
    };
    // A missing file answers 404.
    internal static IResult ServeFile(string f) => string.IsNullOrEmpty(f) || !File.Exists(f)
                                   ? Results.NotFound()
                                   : Results.File(File.ReadAllBytes(f), MimeOf(f));
    /// <summary>
    /// The shared 404 body for unknown screen ids.
    /// </summary>
    internal static IResult UnknownId() => Results.Json(new { error = "unknown id" }, statusCode: 404);
    // Strings from a request are trimmed and cut to a maximum length.
    internal static string Clip(JsonElement v, int max) { string s = (v.ValueKind == JsonValueKind.String ? v.GetString() : "")?.Trim() ?? ""; return s.Length <= max ? s : s[..max]; }
    /// <summary>
    /// Device ids are compared ordinally, ignoring case.
    /// </summary>
    internal static bool SameId(string a, string b) => string.Equals(a, b, StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// Bound from the JSON body of /api/set.
    /// </summary>
    public record SetReq(ushort Code, long Value);
    /// <summary>
    /// Bound from the JSON body of /api/control; Type is passed to ControlRaw as given.
    /// </summary>
    public record CtrlReq(ushort Code, ushort Type, long Value);
    /// <summary>
    /// Bound from the JSON body of the three profile routes.
    /// </summary>
    public record ProfileReq(string Name);
}
