using System.Diagnostics;

namespace BrimeDor.Camera;

/// <summary>The Sony USB lane. One background thread owns the link: it connects to the chosen camera,
/// keeps its properties fresh and pulls live view pictures. The page's commands use the same device
/// through one gate, so a command and the thread never talk to the camera at the same time.</summary>
public sealed class CameraService
{
    volatile bool enabled, liveView, retryNow;
    public bool Disabled { get; set; }
    public bool Enabled { get => enabled; set => enabled = value; }
    public bool LiveViewEnabled { get => liveView; set => liveView = value; }
    public event Action<string>? Log;
    public event Action<byte[]>? LiveFrame;
    public double LiveFps;
    public volatile bool Connected;
    /// <summary>off | none | connecting | connected | unplugged | busy | error; Status says it in words.</summary>
    public volatile string State = "off", Status = "", Model = "", Firmware = "";
    public volatile List<PropInfo> Props = new();
    public volatile ushort[] ControlCodes = Array.Empty<ushort>();

    volatile string chosenId = "", chosenName = "";
    volatile bool chosenNone;
    // Set and cleared only by the thread, and only while it holds the gate.
    volatile SonyCamera? dev;
    string openId = "", lastLogged = "";
    readonly SemaphoreSlim gate = new(1, 1);
    // Choose, SetEnabled and RetryNow wake the thread so they act at once, not at its next pass.
    readonly AutoResetEvent wake = new(false);

    const ushort Int8 = 1, Int16 = 3, UInt16 = 4;
    // Sony buttons take 2 for down and 1 for up.
    const long Down = 2, Up = 1;

    public void Start()
    {
        // --no-usb: no thread, so nothing ever lists or opens a USB device.
        if (Disabled) { SetState("off", "Sony USB is off (--no-usb)"); return; }
        new Thread(Run) { IsBackground = true, Name = "sony-camera" }.Start();
    }

    public void SetEnabled(bool on) { Enabled = on; wake.Set(); }

    public void Choose(string id, string name, bool none)
    {
        chosenId = id ?? ""; chosenName = name ?? ""; chosenNone = none;
        RetryNow();
    }

    public void RetryNow() { retryNow = true; wake.Set(); }

    public PropInfo? Find(ushort code) => Props.FirstOrDefault(p => p.Code == code);

    public bool Supports(ushort code) => Find(code) != null || ControlCodes.Contains(code);

    void Run()
    {
        var retryAt = DateTime.MinValue;
        var propsAt = DateTime.MinValue;
        var fpsClock = Stopwatch.StartNew();
        var frameClock = new Stopwatch();
        int fpsCount = 0;
        while (true)
        {
            string id = chosenId;
            try
            {
                if (retryNow) { retryNow = false; retryAt = DateTime.MinValue; }
                if (!Enabled || chosenNone || id == "")
                {
                    // Let the device go so other programs can have it.
                    Close();
                    if (!Enabled) SetState("off", "USB camera not in use");
                    else SetState("none", "No USB camera chosen");
                    wake.WaitOne(300);
                    continue;
                }
                if (dev != null && !string.Equals(openId, id, StringComparison.OrdinalIgnoreCase)) Close();
                if (dev == null)
                {
                    if (DateTime.UtcNow < retryAt) { wake.WaitOne(200); continue; }
                    Open(id);
                    if (dev == null) retryAt = DateTime.UtcNow.AddSeconds(3);
                    propsAt = DateTime.UtcNow.AddSeconds(1);
                    fpsCount = 0; fpsClock.Restart();
                    continue;
                }

                if (DateTime.UtcNow >= propsAt)
                {
                    Props = OnDevice(c => c.GetAllProps());
                    propsAt = DateTime.UtcNow.AddSeconds(1);
                }
                if (!LiveViewEnabled) { LiveFps = 0; wake.WaitOne(200); continue; }

                frameClock.Restart();
                var jpg = OnDevice(c => c.GetLiveView());
                if (jpg != null) { LiveFrame?.Invoke(jpg); fpsCount++; }
                if (fpsClock.ElapsedMilliseconds >= 1000)
                {
                    LiveFps = fpsCount * 1000.0 / fpsClock.ElapsedMilliseconds;
                    fpsCount = 0; fpsClock.Restart();
                }
                // The camera renews its live view about 30 times a second; asking faster only
                // fetches the same picture again. No picture yet: wait a little longer.
                int wait = (jpg == null ? 100 : 33) - (int)frameClock.ElapsedMilliseconds;
                if (wait > 0) Thread.Sleep(wait);
            }
            catch (Exception e)
            {
                // A failed call or a pulled cable: drop the link, then connect again shortly.
                Close();
                bool present;
                try { present = SonyCamera.ListSony(true).Any(d => string.Equals(d.id, id, StringComparison.OrdinalIgnoreCase)); }
                catch { present = false; }
                if (present) SetState("error", $"Camera link lost: {e.Message}");
                else SetState("unplugged", $"{chosenName} was unplugged");
                retryAt = DateTime.UtcNow.AddSeconds(2);
            }
        }
    }

    void Open(string id)
    {
        string name = chosenName;
        SetState("connecting", $"Connecting to {name}…");
        List<(string id, string name)> found;
        // Without Windows Portable Devices (or its driver) nothing can be listed at all.
        try { found = SonyCamera.ListSony(true); }
        catch (Exception e) { SetState("error", $"USB cameras cannot be listed: {e.Message}"); return; }
        if (!found.Any(d => string.Equals(d.id, id, StringComparison.OrdinalIgnoreCase)))
        {
            SetState("unplugged", $"{name} not found: plug it in and turn it on");
            return;
        }
        SonyCamera? c = null;
        List<PropInfo> props;
        try
        {
            c = SonyCamera.Connect(id);
            props = c.GetAllProps();
        }
        catch (Exception e)
        {
            // Present but it will not talk to us: another program holds it.
            c?.Dispose();
            SetState("busy", $"{name} is in use by another program ({e.Message})");
            return;
        }
        Model = c.Model; Firmware = c.Firmware; ControlCodes = c.ControlCodes; Props = props;
        gate.Wait();
        dev = c; openId = id;
        gate.Release();
        Connected = true;
        SetState("connected", $"{c.Model} connected");
    }

    void Close()
    {
        if (dev == null) return;
        gate.Wait();
        try { dev.Dispose(); }
        finally { dev = null; gate.Release(); }
        Connected = false; LiveFps = 0;
        Props = new(); ControlCodes = Array.Empty<ushort>(); Model = ""; Firmware = "";
    }

    T OnDevice<T>(Func<SonyCamera, T> call)
    {
        gate.Wait();
        try { return call(dev!); }
        finally { gate.Release(); }
    }

    void SetState(string state, string status)
    {
        State = state; Status = status;
        // A retry passes through "connecting" each time; the log only gets real changes.
        if (state == "connecting" || status == lastLogged) return;
        lastLogged = status;
        Log?.Invoke("USB camera: " + status);
    }

    // ---- commands from the page ------------------------------------------------------

    /// <summary>Runs one job on the device while the thread waits, and hands back the text the page shows.</summary>
    async Task<string> Use(Func<SonyCamera, string> job)
    {
        if (Disabled) return "Sony USB is off (--no-usb)";
        // A camera call that never returns must not hold the web thread forever.
        if (!await gate.WaitAsync(TimeSpan.FromSeconds(15))) return "camera is not answering";
        try
        {
            var c = dev;
            if (c == null) return "camera not connected";
            return await Task.Run(() => job(c));
        }
        catch (Exception e) { return "failed: " + e.Message; }
        finally { gate.Release(); }
    }

    static string Answer(uint rc) => rc == SonyCamera.RespOk ? "OK" : $"camera refused (0x{rc:X4})";

    string Missing() => Disabled ? "Sony USB is off (--no-usb)" : dev == null ? "camera not connected" : "not supported by this camera";

    public Task<string> SetValue(ushort code, long value)
    {
        // The property's own data type decides how many bytes the camera gets.
        var p = Find(code);
        if (p == null) return Task.FromResult(Missing());
        return Use(c =>
        {
            uint rc = c.SetProp(code, p.Type, value);
            return rc == SonyCamera.RespOk ? PropNames.Show(code, value) : Answer(rc);
        });
    }

    public Task<string> ControlRaw(ushort code, ushort type, long value) => Use(c => Answer(c.Control(code, type, value)));

    public Task<string> Step(ushort code, int dir)
    {
        var p = Find(code);
        if (p == null) return Task.FromResult(Missing());
        // These move one notch per call (+1 / -1) instead of taking a value.
        if (PropNames.Steppers.Contains(code))
            return Use(c => Answer(c.Control(code, Int16, Math.Sign(dir))));
        if (p.Options.Count == 0) return Task.FromResult("no values to step through");
        int i = p.Options.IndexOf(p.Value);
        int j = i < 0 ? (dir > 0 ? 0 : p.Options.Count - 1) : i + Math.Sign(dir);
        // At either end the value stays as it is.
        if (j < 0 || j >= p.Options.Count) return Task.FromResult(p.Text);
        return SetValue(code, p.Options[j]);
    }

    public Task<string> Press(ushort code, int ms) => Use(c =>
    {
        uint rc = c.Control(code, UInt16, Down);
        if (rc != SonyCamera.RespOk) return Answer(rc);
        Thread.Sleep(ms);
        return Answer(c.Control(code, UInt16, Up));
    });

    public Task<string> TakePhoto(string folder) => Use(c =>
    {
        // Half press first so the camera focuses, then the full press takes the picture.
        uint rc = c.Control(PropNames.BtnHalfPress, UInt16, Down);
        if (rc != SonyCamera.RespOk) return "focus: " + Answer(rc);
        Thread.Sleep(500);
        rc = c.Control(PropNames.BtnShutter, UInt16, Down);
        Thread.Sleep(120);
        c.Control(PropNames.BtnShutter, UInt16, Up);
        c.Control(PropNames.BtnHalfPress, UInt16, Up);
        if (rc != SonyCamera.RespOk) return "shutter: " + Answer(rc);
        // The camera needs a moment to write the picture before it can hand it over.
        (string name, byte[] data)? shot = null;
        for (int n = 0; n < 25 && shot == null; n++)
        {
            Thread.Sleep(200);
            shot = c.DownloadCaptured();
        }
        if (shot == null) return "photo taken, but the camera did not hand it over";
        Directory.CreateDirectory(folder);
        string file = Path.GetFileName(shot.Value.name);
        string path = Path.Combine(folder, file);
        // Camera numbering starts over on a new card; never overwrite an earlier photo.
        if (File.Exists(path)) path = Path.Combine(folder, $"{DateTime.Now:yyyyMMdd-HHmmss}-{file}");
        File.WriteAllBytes(path, shot.Value.data);
        Log?.Invoke("Photo saved: " + path);
        return path;
    });

    public async Task<string> ApplyPreset(Preset p)
    {
        if (dev == null) return Missing();
        var lines = new List<string>();
        // In order: the exposure mode decides what the later steps may set.
        foreach (var s in p.Steps)
            lines.Add(PropNames.Name(s.Code) + ": " + (Supports(s.Code) ? await SetValue(s.Code, s.Value) : "not supported, skipped"));
        return string.Join("\n", lines);
    }
}
