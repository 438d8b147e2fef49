using System.Diagnostics;
using System.Net.Http.Json;
using System.Text.Json;
using BrimeDor;
using BrimeDor.AI;
using BrimeDor.Camera;
using BrimeDor.Capture;
using BrimeDor.Output;
using Microsoft.Extensions.Hosting;
using Xunit;

// The services share one settings file and one set of static state (hotkeys, the mic guard).
// Every test hands back a Task: under Wine a second exception thrown out of a reflection call
// hangs the process, so a failure has to reach xunit inside a Task.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

/// <summary>The services joined as Program.Main joins them, with the web panel on a port of its own.
/// One for the whole run: every service keeps its thread for the life of the process.</summary>
public sealed class App
{
    static readonly Lazy<App> one = new(() => new App());
    public static App Shared => one.Value;

    public readonly Settings Settings = new() { Port = 5291 };
    public readonly List<string> Log = new();
    public readonly CameraService Cam;
    public readonly CaptureService Capture;
    public readonly PictureSource Picture;
    public readonly FaceService Faces;
    public readonly Segmenter Segmenter;
    public readonly ScreenShare Sharer;
    public readonly Compositor Comp;
    public readonly HttpClient Http;

    App()
    {
        void Add(string s) { lock (Log) Log.Add(s); }
        Settings.ClampScreens();
        Cam = new CameraService { Disabled = true };
        Cam.Log += Add;
        Capture = new CaptureService(Settings);
        Capture.Log += Add;
        Picture = new PictureSource(Cam, Capture, Settings);
        Picture.Start(); Cam.Start(); Capture.Start();
        Faces = new FaceService(Picture, Settings);
        Faces.Log += Add;
        Faces.Start();
        Segmenter = new Segmenter(Picture, Settings);
        Segmenter.Start();
        Sharer = new ScreenShare(Settings);
        Sharer.Start();
        Comp = new Compositor(Picture, Cam, Settings) { Faces = Faces, Segmenter = Segmenter, Sharer = Sharer };
        Segmenter.CameraVisible = () => Comp.ShownId == "";
        Comp.Log += Add;
        Comp.Start();
        Web.Build(Cam, Comp, Settings, Log, Faces, Picture, Sharer).Start();
        Http = new HttpClient { BaseAddress = new Uri($"http://localhost:{Settings.Port}") };
    }

    public JsonElement Get(string url) => Http.GetFromJsonAsync<JsonElement>(url).Result;

    public (int status, JsonElement body) Post(string url, object? body = null)
    {
        var r = Http.PostAsJsonAsync(url, body ?? new { }).Result;
        var text = r.Content.ReadAsStringAsync().Result;
        return ((int)r.StatusCode, text == "" ? default : JsonDocument.Parse(text).RootElement);
    }

    /// <summary>Polls until the check holds or the time is up.</summary>
    public static bool Wait(Func<bool> ok, int ms = 8000)
    {
        var sw = Stopwatch.StartNew();
        while (sw.ElapsedMilliseconds < ms) { try { if (ok()) return true; } catch { } Thread.Sleep(100); }
        return false;
    }
}
