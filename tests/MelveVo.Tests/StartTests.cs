/*
 * Starts the built MelveVo.exe with each command-line switch and checks the result through its web
 * panel and the registry. Launch saves a Settings holding the test port, because the exe reads its
 * port from that file. Run waits until the panel's log announces the control panel, passes the
 * process to the check, and kills the whole process tree afterwards. Whether a window is showing
 * is read from the process's main window handle after a Refresh.
 */
using System.Diagnostics;
using System.Net.Http.Json;
using System.Text.Json;
using BrimeDor;
using BrimeDor.Output;
using Microsoft.Win32;
using Xunit;

/// <summary>The starts, through the real exe (it sits beside the test exe).</summary>
public class StartTests
{
    /// <summary>
    /// This differs from the 5291 used by the in-process App, so the two panels do not share a
    /// port.
    /// </summary>
    const int Port = 5292;
    static readonly HttpClient http = new() { BaseAddress = new Uri($"http://localhost:{Port}"), Timeout = TimeSpan.FromSeconds(5) };

    // The exe reads the saved settings, so the port is saved first.
    static Process Launch(string args)
    {
        new Settings { Port = Port }.Save();
        return Process.Start(new ProcessStartInfo(Path.Combine(AppContext.BaseDirectory, "MelveVo.exe"), args) { UseShellExecute = false })!;
    }

    static JsonElement State() => http.GetFromJsonAsync<JsonElement>("/api/state").Result;
    static string[] LogOf() => State().GetProperty("log").EnumerateArray().Select(l => l.GetString()!).ToArray();
    static bool WindowShown(Process p) { p.Refresh(); return p.MainWindowHandle != 0; }

    static void Run(string args, Action<Process> check)
    {
        var p = Launch(args);
        try
        {
            // Waits up to 40 seconds. Wait swallows exceptions, so failed requests while the exe
            // is still starting count as "not yet" rather than failing the test.
            Assert.True(App.Wait(() => LogOf().Any(l => l.EndsWith($"Control panel on http://localhost:{Port}")), 40000), "no panel");
            check(p);
        }
        finally { try { p.Kill(true); p.WaitForExit(5000); } catch { } }
    }

    [Fact]
    public Task NormalStartRegistersTheCameraAndShowsTheWindow() => Task.Run(() => Run("", p =>
    {
        Assert.Contains(LogOf(), l => l.EndsWith("MelveVo camera registered"));
        using var k = Registry.CurrentUser.OpenSubKey($@"Software\Classes\CLSID\{VirtualCamera.Clsid}\InprocServer32");
        Assert.NotNull(k);
        Assert.True(App.Wait(() => WindowShown(p)));
    }));

    [Fact]
    public Task TrayStartStaysHiddenUntilASecondLaunchAsksForTheWindow() => Task.Run(() => Run("--tray", p =>
    {
        // The 1.5-second pause gives a tray or headless start time to show a window, if it were
        // going to.
        Thread.Sleep(1500);
        Assert.False(WindowShown(p));
        // The second plain launch has to exit within 20 seconds, and the first process must then
        // show its window.
        var second = Launch("");
        Assert.True(second.WaitForExit(20000));
        Assert.True(App.Wait(() => WindowShown(p)));
    }));

    [Fact]
    public Task HeadlessStartServesThePanelWithoutAWindow() => Task.Run(() => Run("--headless", p =>
    {
        Thread.Sleep(1500);
        Assert.False(WindowShown(p));
        // Without --no-usb, usbOff stays false. The next test checks the opposite case.
        Assert.False(State().GetProperty("payload").GetProperty("usbOff").GetBoolean());
    }));

    [Fact]
    public Task NoUsbStartKeepsTheSonyLaneOff() => Task.Run(() => Run("--headless --no-usb", p =>
        Assert.True(State().GetProperty("payload").GetProperty("usbOff").GetBoolean())));

    [Fact]
    public Task UninstallRemovesTheCameraAndTheAutostart() => Task.Run(() =>
    {
        // Registers the camera and autostart first, so --uninstall has something to remove.
        VirtualCamera.Register();
        Settings.StartWithWindows = true;
        var p = Process.Start(new ProcessStartInfo(Path.Combine(AppContext.BaseDirectory, "MelveVo.exe"), "--uninstall") { UseShellExecute = false })!;
        Assert.True(p.WaitForExit(30000));
        // The whole CLSID key must be gone, not only its InprocServer32 subkey.
        Assert.Null(Registry.CurrentUser.OpenSubKey($@"Software\Classes\CLSID\{VirtualCamera.Clsid}"));
        Assert.False(Settings.StartWithWindows);
    });
}
