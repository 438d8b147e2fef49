using System.Net;
using System.Text.RegularExpressions;
using BrimeDor;
using BrimeDor.AI;
using BrimeDor.Camera;
using BrimeDor.Capture;
using BrimeDor.Output;
using Xunit;

public class PageTests
{
    // Job 13: the program, joined as Program joins it, serves the panel page at its root, every
    // file the page loads, the bundled pictures, and the logo route falls back to the bundled logo.
    [Fact]
    public async Task ServesThePageAndItsFiles()
    {
        var settings = new Settings { Port = 5286 };
        var cam = new CameraService { Disabled = true };
        var picture = new PictureSource(cam, new CaptureService(settings), settings);
        var faces = new FaceService(picture, settings);
        using var sharer = new ScreenShare(settings);
        var comp = new Compositor(picture, cam, settings) { Faces = faces, Segmenter = new Segmenter(picture, settings), Sharer = sharer };
        var app = Web.Build(cam, comp, settings, new List<string>(), faces, picture, sharer);
        await app.StartAsync();
        try
        {
            using var http = new HttpClient { BaseAddress = new Uri($"http://localhost:{settings.Port}") };
            var page = await http.GetStringAsync("/");
            var files = Regex.Matches(page, "(?:src|href)=\"([^\"]+)\"").Select(m => m.Groups[1].Value).ToList();
            Assert.Contains("app.js", files);
            Assert.Contains("app.css", files);
            foreach (var (path, type) in files.Where(f => f != "preview.mjpg").Select(f => ("/" + f, ""))
                         .Append(("/briletia-zv-logo.svg", "image/svg+xml")).Append(("/standby.jpg", "image/jpeg"))
                         .Append(("/api/brand/logo", "image/svg+xml")))
            {
                using var r = await http.GetAsync(path);
                Assert.True(r.StatusCode == HttpStatusCode.OK, path);
                Assert.True((await r.Content.ReadAsByteArrayAsync()).Length > 0, path);
                if (type != "") Assert.Equal(type, r.Content.Headers.ContentType?.MediaType);
            }
        }
        finally { await app.StopAsync(); }
    }
}
