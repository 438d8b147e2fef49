using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Security.Principal;
using System.Threading;
using System.Windows.Forms;
using Microsoft.Extensions.Hosting;
using BrimeDor;
using BrimeDor.AI;
using BrimeDor.Camera;
using BrimeDor.Capture;
using BrimeDor.Output;

static class Program
{
    static void Main(string[] args)
    {
        if (args.Contains("--uninstall"))
        {
            // Removes the virtual camera and the logon autostart.
            try
            {
                VirtualCamera.Unregister();
            }
            catch { }
            try { Settings.StartWithWindows = false; } catch { }
            return;
        }

        // Only the first process to create this named mutex gets isFirst true; later launches see
        // the existing one and hand over through the show event.
        using var mutex = new Mutex(true, @"MelveVo single instance", out bool isFirst);

        // Second launch wakes the running one through a named event, not a message to its
        // window: a window message would only open the panel, never bring the window up,
        // and there is no way to hand it a foreground right across processes.
        using var showSignal = new EventWaitHandle(false, EventResetMode.AutoReset, @"MelveVo show window");
        // A second launch signals the running copy and exits without touching the camera, the log
        // or the web panel.
        if (!isFirst)
        {
            showSignal.Set();
            return;
        }

        // Headless hardware testing; autostart passes --tray instead.
        bool headless = args.Contains("--headless");
        bool startHidden = args.Contains("--tray");
        bool noUsb = args.Contains("--no-usb");

        // Loaded before any service is built, because every service below reads from the same
        // settings object.
        var settings = Settings.Load();

        // Keep the autostart entry pointed at the running copy. Moving the app
        // leaves the old logon entry behind, which then fails at every boot.
        if (Settings.StartWithWindows) Settings.StartWithWindows = true;

        // Capped, and de-duplicated: a tray app that never exits cannot grow the list.
        var log = new List<string>();
        string lastLogText = "";
        // Runs from service threads, so all access to the list goes through the lock. A line
        // identical to the previous one is dropped, and past 200 entries the oldest is removed.
        void Log(string s)
        {
            lock (log)
            {
                if (s == lastLogText) return;
                lastLogText = s;
                log.Add($"{DateTime.Now.ToString("h:mm:ss tt", CultureInfo.InvariantCulture)}  {s}");
                if (log.Count > 200) log.RemoveAt(0);
            }
        }
        try
        {
            // A failed registration is only logged; the panel and tray still start so the failure
            // can be seen there.
            VirtualCamera.Register();
            Log("MelveVo camera registered");
        }
        catch (Exception e) { Log($"Camera registration failed: {e.Message}"); }

        if (!noUsb)
        {
            // The cast lets the local function be subscribed as a delegate.
            MicGuard.Log += (Action<string>)Log;
            MicGuard.Start();
        }

        // With --no-usb the camera service is disabled and the mic guard never starts, so no USB
        // device is touched.
        var cam = new CameraService { Disabled = noUsb };
        cam.Enabled = settings.Source == "usb";
        cam.Choose(settings.UsbCameraId, settings.UsbCameraName, settings.UsbCameraNone);
        cam.Log += Log;
        var capture = new CaptureService(settings);
        capture.Log += Log;
        // The picture source starts before the camera and the capture service, so it is already
        // running when the first frames arrive.
        PictureSource? picture = new PictureSource(cam, capture, settings);
        picture.Start();
        cam.Start();
        capture.Start();

        var faces = new FaceService(picture, settings);
        faces.Log += Log;
        faces.Start();

        var segmenter = new Segmenter(picture, settings);
        segmenter.Log += Log;
        segmenter.Start();

        using var sharer = new ScreenShare(settings);
        sharer.Start();

        Compositor? comp = null;
        // Declared first and assigned afterwards so the lambda below can capture comp.
        comp = new Compositor(picture, cam, settings) { Faces = faces, Segmenter = segmenter, Sharer = sharer };
        // An empty ShownId means no screen is shown.
        segmenter.CameraVisible = () => comp.ShownId == ""; // the camera's own feed is up, as opposed to a screen
        comp.Log += Log;
        comp.Start();

        // The panel gets the same log list, so its lock is shared with Log.
        var app = Web.Build(cam, comp, settings, log, faces, picture, sharer);
        app.Start();
        Log($"Control panel on http://localhost:{settings.Port}");

        if (headless)
        {
            // In headless mode there is no tray or window; the process lives until the web host
            // shuts down.
            app.WaitForShutdown();
            return;
        }

        // One STA thread for WinForms + WebView2, a thread-pool runtime behind it.
        var ui = new Thread(() => RunDesktop(settings, cam, picture, startHidden, showSignal))
        {
            IsBackground = false
        };
        ui.SetApartmentState(ApartmentState.STA);
        ui.Start();
        // Main blocks here until Application.Run returns, then gives the web host at most one
        // second to stop.
        ui.Join();

        app.StopAsync().Wait(1000);
    }

    internal static void RunDesktop(Settings settings, CameraService cam, PictureSource? picture, bool startHidden, EventWaitHandle showSignal)
    {
        Application.SetHighDpiMode(HighDpiMode.PerMonitorV2);
        Application.EnableVisualStyles();
        Application.SetCompatibleTextRenderingDefault(false);

        // Closing the panel only hides it; the tray keeps the camera alive.
        var window = new PanelWindow(settings);
        // Reading Handle forces the window handle to be created. BeginInvoke from the show-signal
        // thread and the hotkey marshalling both need it.
        _ = window.Handle; // create it before the first use so commands can reach it from another thread

        ToolStripManager.Renderer = new DarkMenuRenderer();
        var menu = new ContextMenuStrip();
        var liveItem = new ToolStripMenuItem("Live");
        liveItem.Click += (_, _) => settings.ShowScreen("");
        var screensMenu = new ToolStripMenuItem("Screens");
        var blurItem = new ToolStripMenuItem("Blur room");
        blurItem.Click += (_, _) => settings.ToggleBlur();
        menu.Items.Add("Open MelveVo", null, (_, _) => window.ShowAndFocus());
        menu.Items.Add(liveItem);
        menu.Items.Add(screensMenu);
        menu.Items.Add(blurItem);
        menu.Items.Add(new ToolStripSeparator());
        // ReallyClose lets this close go through instead of only hiding to the tray.
        menu.Items.Add("Exit MelveVo", null, (_, _) => { window.ReallyClose = true; Application.Exit(); });

        // The checks are runtime state, so they are refreshed as the menu opens.
        menu.Opening += (_, _) =>
        {
            liveItem.Checked = settings.ActiveScreen == "";
            blurItem.Text = settings.ScreenLang == "en" ? "Blur room" : "بلور الغرفة";
            blurItem.Checked = settings.Effects.Background == "blur";
            screensMenu.DropDownItems.Clear();
            bool en = settings.ScreenLang == "en";

            // The list is copied first so it is not enumerated while another thread changes it.
            var list = settings.Screens.ToArray().Where(x => x.Enabled).ToList();
            foreach (var (key, ar, e) in Settings.Groups)
            {
                var members = list.Where(x => x.Group == key).ToList();
                // Empty groups are left out of the menu.
                if (members.Count == 0) continue;
                var group = new ToolStripMenuItem(en ? e : ar);
                foreach (var s in members)
                {
                    string id = s.Id;
                    // In English the English name is used when it exists. Otherwise the Arabic
                    // name is used, falling back to the English one.
                    string name = en && s.NameEn != "" ? s.NameEn : s.NameAr != "" ? s.NameAr : s.NameEn;
                    var item = new ToolStripMenuItem(name)
                    {
                        Checked = settings.ActiveScreen == id
                    };
                    // id is copied to a local so each item's handler keeps its own screen.
                    item.Click += (_, _) => settings.ShowScreen(id);
                    group.DropDownItems.Add(item);
                }
                screensMenu.DropDownItems.Add(group);
            }
        };

        var tray = new NotifyIcon
        {
            Icon = System.Drawing.Icon.ExtractAssociatedIcon(Environment.ProcessPath ?? "") ?? System.Drawing.SystemIcons.Application,
            Text = "MelveVo",
            Visible = true,
            ContextMenuStrip = menu
        };
        // Right-click belongs to ContextMenuStrip; a left-click opens the panel.
        tray.MouseClick += (_, e) => { if (e.Button == MouseButtons.Left) window.ShowAndFocus(); };

        window.HiddenToTray += () =>
        {
            // The balloon is shown only once ever, because the flag is saved to settings.
            if (settings.TrayTipShown) return;
            settings.TrayTipShown = true;
            settings.Save();
            tray.ShowBalloonTip(6000, "MelveVo is still running",
                "The MelveVo camera stays on for Discord and OBS. Click the tray icon to open it again, or right-click, Exit.",
                ToolTipIcon.Info);
        };

        Hotkeys.Start(settings, window);

        // Wakes the window when a second launch asks, even with it started hidden.
        new Thread(() =>
        {
            while (true)
            {
                showSignal.WaitOne();
                // Blocks on the auto-reset event forever; each Set wakes it once. The call is
                // marshalled because the window belongs to the UI thread.
                window.BeginInvoke(() => window.ShowAndFocus());
            }
        })
        { IsBackground = true, Name = "show-signal" }.Start();

        // Battery display and low warning
        bool warned = false;
        var batteryTimer = new System.Windows.Forms.Timer { Interval = 2000 };
        batteryTimer.Tick += (_, _) =>
        {
            // Battery is -1 when the source is not USB or the control is not found; -1 shows as
            // "--" and never warns.
            long battery = settings.Source == "usb"
                ? cam.Find(53784)?.Value ?? -1
                : -1;
            string raw = settings.Source == "usb"
                ? cam.Connected
                    ? $"{cam.Model} · {(battery >= 0 ? $"{battery}%" : "--")}"
                    : "camera not connected"
                : string.IsNullOrEmpty(settings.CaptureId)
                    ? "choose a camera"
                    : settings.CaptureName;
            string title = $"MelveVo — {raw}";
            // NotifyIcon.Text throws when longer than 63 characters, so the title is cut.
            tray.Text = title.Length > 63 ? title[..63] : title;

            // Warns once per low spell. The flag resets only above the threshold plus 5, so a
            // reading going back and forth around the threshold does not warn repeatedly. For
            // example, with a threshold of 20 it warns at 20 and can warn again only after passing
            // 25.
            if (battery >= 0 && battery <= settings.LowBatteryWarn && !warned)
            {
                warned = true;
                tray.ShowBalloonTip(5000, "MelveVo",
                    $"Camera battery is at {battery}%", ToolTipIcon.Warning);
            }
            if (battery > settings.LowBatteryWarn + 5) warned = false;
        };
        batteryTimer.Start();

        if (startHidden)
        {
            // Create the handle now so later cross-thread Show calls can be marshalled.
            _ = window.Handle;
        }
        else
        {
            window.Show();
        }

        // A message loop with no main form; it ends only through Application.Exit.
        Application.Run();
        // Shutting down: make the blur key available to other apps again.
        Hotkeys.Stop();
        tray.Visible = false;
        tray.Dispose();
    }
}
