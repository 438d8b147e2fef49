using System.Drawing;
using System.Drawing.Drawing2D;
using System.Drawing.Imaging;
using System.Runtime.InteropServices;
using System.Text;

namespace BrimeDor.Capture;

/// <summary>Mirror your screen into the conferencing app (Settings → Screen picture). The whole screen, or
/// just one app window (the chosen window is remembered as the target). The window is captured straight
/// into memory and never moved, resized, restored or refocused — if it is closed or minimised, the last
/// image stays. Capture runs at about 15 fps while sharing is on.</summary>
public sealed class ScreenShare : IDisposable
{
    readonly Settings settings;
    Thread? thread;
    volatile bool run;
    readonly object gate = new();
    /// <summary>
    /// Publish draws into back and then swaps it with frame, so readers only ever see a finished
    /// bitmap.
    /// </summary>
    Bitmap? frame, back, raw;       // frame = last published picture; back/raw are the two scratch bitmaps
    nint hwnd;
    long lastCheck;
    List<Mon> mons = new();
    long monsAt;
    public volatile int Width, Height;
    public volatile float Aspect;
    public volatile string Status = "off";    // off | ok | none | minimised | closed | error

    public ScreenShare(Settings settings) { this.settings = settings; }

    public void Start()
    {
        // Start is one-shot; calling it again while the thread exists does nothing.
        if (thread != null) return;
        run = true;
        thread = new Thread(Run) { IsBackground = true, Name = "screen-share", Priority = ThreadPriority.BelowNormal };
        thread.Start();
    }

    public void Dispose()
    {
        run = false;
        // The wait is bounded at 800 ms; if the thread is still running, the bitmaps may be
        // disposed underneath it.
        try { thread?.Join(800); } catch { }
        lock (gate) { frame?.Dispose(); frame = null; Aspect = 0; }
        back?.Dispose(); back = null; raw?.Dispose(); raw = null;
    }

    /// <summary>True when a picture exists. The aspect ratio feeds the compositor's aspect-preserving fit.</summary>
    public bool Ready(out float aspect) { aspect = Aspect; return aspect > 0; }

    /// <summary>Draw the current picture into a destination rectangle — under the lock; the
    /// bitmap can only be swapped between draws, never while one is in flight.</summary>
    public bool DrawTo(Graphics g, Rectangle dest, ImageAttributes? attr)
    {
        lock (gate)
        {
            if (frame == null) return false;
            // The caller's interpolation and pixel-offset modes are restored after the draw so
            // shared Graphics state is left unchanged.
            var mode = g.InterpolationMode;
            var pixels = g.PixelOffsetMode;
            g.InterpolationMode = InterpolationMode.HighQualityBilinear;
            g.PixelOffsetMode = PixelOffsetMode.Half;
            if (attr != null)
                g.DrawImage(frame, dest, 0, 0, frame.Width, frame.Height, GraphicsUnit.Pixel, attr);
            else
                g.DrawImage(frame, dest, 0, 0, frame.Width, frame.Height, GraphicsUnit.Pixel);
            g.InterpolationMode = mode;
            g.PixelOffsetMode = pixels;
            return true;
        }
    }

    void Run()
    {
        // so this thread measures true screen-space pixels (matches the monitor bounds / the window rects)
        try { SetThreadDpiAwarenessContext(new nint(-4)); } catch { }
        var sw = new System.Diagnostics.Stopwatch();
        while (run)
        {
            sw.Restart();
            try
            {
                var sh = settings.Share;
                // Switching sharing off drops the bitmaps and zeroes Aspect, so Ready reports
                // false and the compositor stops drawing it.
                if (sh == null || !sh.On) { if (frame != null) Release(); Status = "off"; Thread.Sleep(250); continue; }
                if (sh.Source == "window") CaptureWindow(sh); else CaptureScreen(sh);
            }
            catch { Status = "error"; Thread.Sleep(400); }
            // Pads each pass to about 66 ms: a 20 ms capture sleeps 46 ms, and a slow pass still
            // sleeps at least 4 ms.
            Thread.Sleep(Math.Clamp(66 - (int)sw.ElapsedMilliseconds, 4, 100));   // ~15 fps while on
        }
    }

    void Release()
    {
        lock (gate) { frame?.Dispose(); frame = null; Aspect = 0; }
        back?.Dispose(); back = null; raw?.Dispose(); raw = null;
        Width = Height = 0;
    }

    void CaptureScreen(Share sh)
    {
        var t = Environment.TickCount64;
        // The monitor list is refreshed at most once a second, so plugging or unplugging a display
        // shows up within about a second.
        if (mons.Count == 0 || t - monsAt > 1000) { mons = Monitors(); monsAt = t; }
        if (mons.Count == 0) { Status = "error"; return; }
        int i = sh.Screen;
        // An index that is out of range, e.g. after a display was removed, falls back to the
        // primary screen, or to the first one.
        if (i < 0 || i >= mons.Count) { i = mons.FindIndex(m => m.Primary); if (i < 0) i = 0; }
        var b = mons[i].Bounds;
        if (b.Width <= 0 || b.Height <= 0) { Status = "error"; return; }
        EnsureRaw(b.Width, b.Height);
        if (!CopyDesktop(b)) { Status = "error"; return; }
        Width = b.Width; Height = b.Height; Status = "ok";
        Publish(new Rectangle(0, 0, b.Width, b.Height));
    }

    void CaptureWindow(Share sh)
    {
        if (string.IsNullOrEmpty(sh.App)) { Status = "none"; return; }
        var t = Environment.TickCount64;
        // Looking the window up again is throttled to once a second; a handle that is gone or was
        // reused by another exe triggers a search by app and title.
        if (t - lastCheck >= 1000)
        {
            lastCheck = t;
            var cur = hwnd;
            if (cur == 0 || !IsWindow(cur) || !string.Equals(ExeOf(cur), sh.App, StringComparison.OrdinalIgnoreCase))
                hwnd = FindWindowFor(sh.App, sh.Title);
        }
        var h = hwnd;
        if (h == 0 || !IsWindow(h)) { Status = "closed"; return; }
        if (IsIconic(h) || !IsWindowVisible(h)) { Status = "minimised"; return; }
        if (!GetWindowRect(h, out var r)) { Status = "closed"; return; }
        // The extended frame bounds exclude the invisible resize border GetWindowRect counts, so the shot
        // fills the visible picture. If DWM can't report them, the window rect is used
        // (DwmGetWindowAttribute(DWMWA_EXTENDED_FRAME_BOUNDS = 9)):
        if (DwmGetWindowAttribute(h, 9, out RECT frame, Marshal.SizeOf<RECT>()) != 0) frame = r;
        int bw = r.Right - r.Left, bh = r.Bottom - r.Top;
        int fw = frame.Right - frame.Left, fh = frame.Bottom - frame.Top;
        // Up to 16384 px on a side is accepted; outside that, or at zero size, the previous
        // picture is kept and Status is left as it was.
        if (bw <= 0 || bh <= 0 || fw <= 0 || fh <= 0 || bw > 16384 || bh > 16384) return;    // mid-resize; keep the last frame
        EnsureRaw(bw, bh);
        // Render just the window into its own bitmap (PW_RENDERFULLCONTENT = 2, Windows 8.1+):
        bool ok = false;
        // Cleared to black first so parts the window does not paint don't show stale pixels from
        // the reused bitmap.
        using (var g = Graphics.FromImage(raw!))
        {
            g.Clear(Color.Black);
            nint dc = g.GetHdc();
            try { ok = PrintWindow(h, dc, 2) /* PW_RENDERFULLCONTENT */; }
            finally { g.ReleaseHdc(dc); }
        }
        Rectangle region;
        // PrintWindow draws the full window rect, so the visible frame is cut out by its offset
        // inside it. For example, r.Left=100 and frame.Left=107 give a crop starting at x=7.
        if (ok) region = Rectangle.Intersect(new Rectangle(frame.Left - r.Left, frame.Top - r.Top, fw, fh), new Rectangle(0, 0, bw, bh));
        else
        {
            // Fallback for anything that refuses to print: raw screen pixels of the window's area.
            EnsureRaw(fw, fh);
            if (!CopyDesktop(new Rectangle(frame.Left, frame.Top, fw, fh))) { Status = "error"; return; }
            region = new Rectangle(0, 0, fw, fh);
        }
        // Values below 2 would make the scaled height and aspect ratio degenerate.
        if (region.Width < 2 || region.Height < 2) return;   // nothing usable to show
        Width = region.Width; Height = region.Height; Status = "ok";
        Publish(region);
    }

    void EnsureRaw(int w, int h)
    {
        if (raw != null && raw.Width == w && raw.Height == h) return;
        raw?.Dispose();
        // plain 32-bpp RGB — PrintWindow/BitBlt draw into it directly:
        raw = new Bitmap(w, h, PixelFormat.Format32bppRgb);
    }

    bool CopyDesktop(Rectangle b)     // framebuffer BitBlt (CAPTUREBLT covers WS_EX_LAYERED surfaces)
    {
        using var g = Graphics.FromImage(raw!);
        nint dc = g.GetHdc();
        nint desk = GetDC(0);
        try
        {
            // 0x00CC0020 is SRCCOPY; 0x40000000 is CAPTUREBLT.
            return BitBlt(dc, 0, 0, raw!.Width, raw!.Height, desk, b.X, b.Y, 0x00CC0020 | 0x40000000);
        }
        finally { ReleaseDC(0, desk); g.ReleaseHdc(dc); }
    }

    void Publish(Rectangle src)
    {
        // Width is capped at 1920 and the height scaled to match. A 2560x1440 source gives
        // 1920x1080; the height is never below 2.
        int w = Math.Min(src.Width, 1920), h = Math.Max(2, (int)Math.Round(src.Height * (double)w / src.Width));
        if (back == null || back.Width != w || back.Height != h) { back?.Dispose(); back = new Bitmap(w, h, PixelFormat.Format32bppRgb); }
        using (var g = Graphics.FromImage(back))
        {
            g.CompositingMode = System.Drawing.Drawing2D.CompositingMode.SourceCopy;   // opaque static capture: no blend
            // At 1:1 scale, nearest-neighbour with no pixel offset copies the pixels exactly;
            // otherwise bilinear smooths the downscale.
            g.InterpolationMode = w == src.Width ? InterpolationMode.NearestNeighbor : InterpolationMode.HighQualityBilinear;
            g.PixelOffsetMode = w == src.Width ? System.Drawing.Drawing2D.PixelOffsetMode.None : System.Drawing.Drawing2D.PixelOffsetMode.Half;
            g.DrawImage(raw!, new Rectangle(0, 0, w, h), src.X, src.Y, src.Width, src.Height, GraphicsUnit.Pixel);
        }
        // After the swap, the old frame becomes the next scratch bitmap, so at steady size no
        // allocation happens.
        lock (gate) { (frame, back) = (back, frame); Aspect = (float)frame.Width / frame.Height; }
    }

    /// <summary>Remember the given window as the mirroring target (its app and title).</summary>
    public bool Choose(nint h)
    {
        if (h == 0 || !IsWindow(h)) return false;
        var exe = ExeOf(h);
        if (exe == "") return false;
        settings.Share.App = exe;
        settings.Share.Title = TitleOf(h);
        // Resetting lastCheck keeps the next pass from searching again right away and replacing
        // the chosen handle.
        hwnd = h; lastCheck = Environment.TickCount64;
        return true;
    }

    static nint FindWindowFor(string app, string title)
    {
        nint first = 0, sameApp = 0;
        foreach (var (h, t, e) in Windows())
        {
            if (!string.Equals(e, app, StringComparison.OrdinalIgnoreCase)) continue;
            // An exact title match wins. Otherwise the first window of the app in EnumWindows
            // order (top of the z-order) is used.
            if (string.Equals(t, title, StringComparison.Ordinal)) { first = h; break; }   // same window
            if (sameApp == 0) sameApp = h;                                                  // else the app's first (topmost) window
        }
        return first != 0 ? first : sameApp;
    }

    readonly record struct Mon(int Index, Rectangle Bounds, bool Primary);

    /// <summary>The displays in the order Windows enumerates them.</summary>
    static List<Mon> Monitors()
    {
        var list = new List<Mon>();
        // Bounds are in virtual-screen coordinates, so on scaled displays they would come back scaled
        // unless measured in raw screen space. Scope it to this call and restore the previous context.
        nint prev = 0;
        // Returns 0 when it fails, so the restore below is skipped.
        try { prev = SetThreadDpiAwarenessContext(new nint(-4)); } catch { }   // unavailable on older Windows
        try
        {
            EnumDisplayMonitors(0, 0, (nint hm, nint hdc, ref RECT r, nint d) =>
            {
                var mi = new MONITORINFO { cbSize = Marshal.SizeOf<MONITORINFO>() };
                if (GetMonitorInfo(hm, ref mi))
                    list.Add(new Mon(list.Count, Rectangle.FromLTRB(mi.rcMonitor.Left, mi.rcMonitor.Top, mi.rcMonitor.Right, mi.rcMonitor.Bottom), (mi.dwFlags & 1) != 0));
                return true;
            }, 0);
        }
        catch { }
        finally { if (prev != 0) { try { SetThreadDpiAwarenessContext(prev); } catch { } } }
        return list;
    }

    /// <summary>Index of the primary screen; 0 if it can't be found.</summary>
    public static int PrimaryIndex()
    {
        try { int i = Monitors().FindIndex(m => m.Primary); return i < 0 ? 0 : i; } catch { return 0; }
    }

    /// <summary>Number of displays the share dropdown lists (same enumeration the capture uses).</summary>
    public static int MonitorCount() { try { return Monitors().Count; } catch { return 1; } }

    static List<(nint Hwnd, string Title, string Exe)> Windows()
    {
        var list = new List<(nint, string, string)>();
        uint me = (uint)Environment.ProcessId;
        EnumWindows((h, _) =>
        {
            try
            {
                // Only windows a user could pick are kept; every rejection returns true so
                // enumeration carries on.
                if (!IsWindowVisible(h) || IsIconic(h)) return true;
                // 14 is DWMWA_CLOAKED; cloaked windows, such as those on other virtual desktops,
                // are skipped.
                if (DwmGetWindowAttribute(h, 14, out int cloaked, 4) == 0 && cloaked != 0) return true;   // DWMWA_CLOAKED
                var ex = GetWindowLong(h, -20);
                // WS_EX_APPWINDOW overrides the tool-window, no-activate and owned filters below.
                bool tabbed = (ex & 0x00040000) != 0;    // WS_EX_APPWINDOW
                if ((ex & 0x00000080) != 0 && !tabbed) return true;   // WS_EX_TOOLWINDOW
                if ((ex & 0x08000000) != 0 && !tabbed) return true;   // WS_EX_NOACTIVATE
                if ((ex & 0x00000020) != 0) return true;                  // WS_EX_TRANSPARENT
                if (GetWindow(h, 4) != 0 && !tabbed) return true;         // GW_OWNER: owned windows
                GetWindowThreadProcessId(h, out var pid);
                if (pid == me) return true;                               // the app's own windows
                var t = TitleOf(h);
                if (t == "" || t == "Program Manager") return true;
                // Windows smaller than 240x160 are dropped as too small to share.
                if (!GetWindowRect(h, out var r) || r.Right - r.Left < 240 || r.Bottom - r.Top < 160) return true;
                list.Add((h, t, ExeOf(h)));
            }
            catch { }
            return true;
        }, 0);
        return list;
    }

    /// <summary>Screens + windows for the sharing selector (one call, fresh each time it's opened).</summary>
    public static object ListSources()
    {
        var screens = new List<object>();
        try { foreach (var m in Monitors()) screens.Add(new { index = m.Index, name = "Screen " + (m.Index + 1), w = m.Bounds.Width, h = m.Bounds.Height, primary = m.Primary }); } catch { }
        var wins = new List<object>();
        try { foreach (var (h, t, e) in Windows()) wins.Add(new { hwnd = ((long)h).ToString(), title = t, app = e }); } catch { }
        return new { screens, windows = wins };
    }

    static string TitleOf(nint h)
    {
        int n = GetWindowTextLength(h);
        if (n <= 0) return "";
        var sb = new StringBuilder(n + 1);
        // The buffer holds the length plus a terminator; a title that grows between the two calls
        // is truncated.
        GetWindowText(h, sb, sb.Capacity);
        return sb.ToString();
    }

    static string ExeOf(nint h)
    {
        GetWindowThreadProcessId(h, out var pid);
        if (pid == 0) return "";
        // Limited query rights are enough for the image name and are granted for more processes
        // than full query rights.
        nint p = OpenProcess(0x1000 /* QUERY_LIMITED_INFORMATION */, false, pid);
        if (p != 0)
        {
            try
            {
                var sb = new StringBuilder(1024);
                uint cap = (uint)sb.Capacity;
                if (QueryFullProcessImageName(p, 0, sb, ref cap))
                    return Path.GetFileName(sb.ToString());
            }
            finally { CloseHandle(p); }
        }
        // Falls back to the process name with ".exe" appended. This may differ from the real file
        // name, and it returns "" if the process is gone.
        try { return System.Diagnostics.Process.GetProcessById((int)pid).ProcessName + ".exe"; }
        catch { return ""; }
    }

    delegate bool EnumWindowsProc(nint h, nint lp);

    [DllImport("user32.dll")] static extern bool EnumWindows(EnumWindowsProc cb, nint lp);
    [DllImport("user32.dll")] static extern bool IsWindow(nint h);
    [DllImport("user32.dll")] static extern bool IsWindowVisible(nint h);
    [DllImport("user32.dll")] static extern bool IsIconic(nint h);
    [DllImport("user32.dll")] static extern int GetWindowTextLength(nint h);
    [DllImport("user32.dll", CharSet = CharSet.Unicode)] static extern int GetWindowText(nint h, StringBuilder sb, int max);
    [DllImport("user32.dll", EntryPoint = "GetWindowLongW")] static extern int GetWindowLong(nint h, int index);
    [DllImport("user32.dll")] static extern uint GetWindowThreadProcessId(nint h, out uint pid);
    [DllImport("user32.dll")] static extern bool GetWindowRect(nint h, out RECT r);
    [DllImport("user32.dll")] static extern nint GetWindow(nint h, uint cmd);

    delegate bool MonitorEnumProc(nint hMonitor, nint hdc, ref RECT r, nint data);

    [StructLayout(LayoutKind.Sequential)]
    struct RECT { public int Left, Top, Right, Bottom; }

    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
    struct MONITORINFO { public int cbSize; public RECT rcMonitor, rcWork; public uint dwFlags; }

    [DllImport("user32.dll")] static extern nint SetThreadDpiAwarenessContext(nint ctx);
    [DllImport("user32.dll")] static extern nint GetDC(nint h);
    [DllImport("user32.dll")] static extern int ReleaseDC(nint h, nint dc);

    [DllImport("user32.dll")]
    static extern bool EnumDisplayMonitors(nint hdc, nint clip, MonitorEnumProc cb, nint data);
    [DllImport("user32.dll")]
    static extern bool GetMonitorInfo(nint hMonitor, ref MONITORINFO mi);

    [DllImport("gdi32.dll")]
    static extern bool BitBlt(nint dst, int x, int y, int w, int h, nint src, int sx, int sy, int rop);

    [DllImport("user32.dll")]
    static extern bool PrintWindow(nint h, nint hdc, uint flags);

    [DllImport("dwmapi.dll")]
    static extern int DwmGetWindowAttribute(nint h, int attr, out RECT value, int size);
    [DllImport("dwmapi.dll", EntryPoint = "DwmGetWindowAttribute")]
    static extern int DwmGetWindowAttribute(nint h, int attr, out int value, int size);

    [DllImport("kernel32.dll")]
    static extern nint OpenProcess(uint access, bool inherit, uint pid);
    [DllImport("kernel32.dll")]
    static extern bool CloseHandle(nint h);
    [DllImport("kernel32.dll", CharSet = CharSet.Unicode)]
    static extern bool QueryFullProcessImageName(nint p, uint flags, StringBuilder sb, ref uint size);
}
