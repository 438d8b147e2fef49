using System.Net;
using System.Text.RegularExpressions;
using Xunit;

public class PageTests
{
    // Job 13: the program serves the panel page at its root, every file the page loads, the
    // bundled pictures, and the logo route falls back to the bundled logo.
    [Fact]
    public async Task ServesThePageAndItsFiles()
    {
        var http = App.Shared.Http;
        App.Shared.Post("/api/brand/logo-reset");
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
}
