using BrimeDor.Camera;
using BrimeDor.Output;

namespace BrimeDor.Capture;

/// <summary>Latest-frame holder fed by the active picture source. The Publish pipeline reads Acquire()
/// (decoded USB JPEGs or capture-card pictures) and composites it to the virtual camera. The USB camera
/// service is switched on and off to match the chosen source.</summary>
public sealed class PictureSource
{
    /// <summary>
    /// Guards only the swap of the latest frame; disposal and the stats fields are updated outside
    /// it.
    /// </summary>
    readonly object gate = new();
    readonly CameraService cam;
    public CaptureService Capture { get; }
    public bool NoUsb => cam.Disabled;
    VideoFrame? latest;
    long ids;
    public DateTime LastFrameAt = DateTime.MinValue;
    public long FrameCounter;
    public int FrameW, FrameH;
    public double Fps;
    int fpsCount;
    DateTime fpsAt = DateTime.UtcNow;
    readonly Settings settings;

    /// <summary>
    /// Both handlers check the current source on every delivery, so switching sources takes effect
    /// on the next frame without re-subscribing.
    /// </summary>
    public PictureSource(CameraService cam, CaptureService capture, Settings settings)
    {
        this.cam = cam; Capture = capture; this.settings = settings;
        // usb pictures → a fresh Jpeg frame each delivery (dims get read lazily by the compositor).
        cam.LiveFrame += jpg =>
        {
            // USB frame ids are offset by 1<<40 so they stay apart from the ids capture-card
            // frames carry, as long as those stay below that value.
            if (settings.Source == "usb") Publish(new VideoFrame(Interlocked.Increment(ref ids) + (1L << 40), jpg));
        };
        // capture-card pictures already arrive as owned frames.
        capture.Frame += f => { if (settings.Source == "capture") Publish(f); else f.Dispose(); };
    }

    /// <summary>A small loop that keeps the USB camera service matching the chosen source: live view and
    /// the device are enabled only while the USB camera is the active source.</summary>
    public void Start()
    {
        // Polls every 150 ms for the life of the process; background, so it never blocks shutdown.
        new Thread(() =>
        {
            while (true)
            {
                bool wantUsb = settings.Source == "usb";
                // Live view is synced on every pass, even when the enabled state already matches.
                cam.LiveViewEnabled = wantUsb;                        // sync to current source
                if (cam.Enabled != wantUsb) cam.SetEnabled(wantUsb);  // attach the USB device only while it's the source
                bool camOk = wantUsb && !cam.Disabled;
                // The mic guard follows the USB camera being wanted and not disabled, not whether
                // frames arrive.
                MicGuard.Enabled = camOk;
                Thread.Sleep(150);
            }
        }) { IsBackground = true, Name = "picture-source" }.Start();
    }

    /// <summary>The configured device is actually picked for this source.</summary>
    public bool Chosen => settings.Source == "usb" ? !string.IsNullOrEmpty(settings.UsbCameraId) : !string.IsNullOrEmpty(settings.CaptureId);
    /// <summary>Picture is actually arriving right now (fresh within 2.5 s). For USB this also needs a
    /// connected camera; for capture, a running capture card.</summary>
    public bool Delivering => DateTime.UtcNow - LastFrameAt < TimeSpan.FromSeconds(2.5) && Chosen &&
        (settings.Source == "usb" ? cam.Connected : Capture.State == CaptureState.Running);
    /// <summary>The capture card is the live source right now (vs USB) and it's delivering frames. The
    /// capture card's format label and frame dims are reported only while this is true.</summary>
    public bool CaptureActive => settings.Source == "capture" && Capture.State == CaptureState.Running && (DateTime.UtcNow - Capture.LastFrameAt) < TimeSpan.FromSeconds(2.5);
    /// <summary>
    /// Any source other than "usb" is reported as capture.
    /// </summary>
    public string Active => settings.Source == "usb" ? "usb" : "capture";

    public void Reset()
    {
        VideoFrame? l;
        // Take the frame out under the lock and dispose it after, so a concurrent Acquire never
        // hands out a frame mid-dispose.
        lock (gate) { l = latest; latest = null; }
        l?.Dispose();
        // Fps is zeroed but the fps window is not, so the next reading may cover the time since
        // the last rollover.
        Fps = 0; FrameW = FrameH = 0;
    }

    void Publish(VideoFrame f)
    {
        VideoFrame? old;
        // The lock is held only for the swap; disposing the old frame drops this holder's
        // reference while readers that called Acquire keep theirs.
        lock (gate) { old = latest; latest = f; }   // SWAP, don't hold the lock to dispose
        FrameW = f.Width; FrameH = f.Height;
        Interlocked.Increment(ref FrameCounter);
        LastFrameAt = DateTime.UtcNow;
        // Frames are counted until at least a second has passed, then averaged over the real
        // elapsed time: 31 frames over 1.03 s gives about 30.1 fps.
        fpsCount++;
        var dt = (LastFrameAt - fpsAt).TotalSeconds;
        if (dt >= 1) { Fps = fpsCount / dt; fpsCount = 0; fpsAt = LastFrameAt; }
        old?.Dispose();
    }

    /// <summary>A safe reference to the newest frame (the caller owns the added reference), or null.</summary>
    public VideoFrame? Acquire() { lock (gate) return latest is { } f && f.TryAddRef() ? f : null; }

    /// <summary>Camera has delivered something recently (for the picture overlay).</summary>
    public bool HasPicture
    {
        get
        {
            // No frame at all means no picture, even if the USB camera reports as connected.
            lock (gate) { if (latest == null) return false; }
            if ((DateTime.UtcNow - LastFrameAt) < TimeSpan.FromSeconds(3)) return true;
            // A connected USB camera counts as a picture even when frames are older than 3 s.
            return settings.Source == "usb" && cam.Connected;
        }
    }

    /// <summary>ok | nosignal | busy | none — for the status display. 'busy' = user must free the device.</summary>
    public string CameraStatus()
    {
        if (!Chosen) return "none";
        if (settings.Source == "usb") return cam.State == "busy" ? "busy" : HasPicture ? "ok" : "nosignal";
        // Capture reports "nosignal" unless a frame is held and delivery is fresh within 2.5 s
        // with the card running.
        return Capture.State == CaptureState.Busy ? "busy" : !HasPicture || !Delivering ? "nosignal" : "ok";
    }

    public object Status()
    {
        var cs = Capture.State;
        // Running splits on the card's no-signal flag; Off and Connecting, and any state not
        // listed, show as "connecting".
        var csvc = settings.Source == "capture" ? (cs == CaptureState.Running ? (Capture.NoSignal ? "noSignal" : "ok")
                        : cs is CaptureState.Off or CaptureState.Connecting ? "connecting" : cs == CaptureState.Unplugged ? "unplugged"
                        : cs == CaptureState.Busy ? "busy" : cs == CaptureState.Stalled ? "stalled" : cs == CaptureState.BadFormat ? "badFormat" : "connecting")
                    : cam.Disabled ? "usbOff" : "usb";
        return new
        {
            source = settings.Source,
            active = Active,
            csvc,
            usbNoSignal = false,
            captureId = settings.CaptureId,
            captureName = settings.CaptureName,
            // keyed as '<width>x<height>@<fps>|<pixelFormat>' so the UI's format selector can pre-fill the
            // configured stream. Empty until a width is configured.
            captureFormat = new { width = settings.CaptureWidth, height = settings.CaptureHeight, fps = settings.CaptureFps, pixelFormat = settings.CapturePixelFormat,
                key = FormatKey() },
            captureBadge = CaptureActive ? Capture.FormatLabel : "",
            captureFps = Math.Round(Capture.Fps, 1),
            captureW = CaptureActive ? Capture.FrameW : 0,                                    // actual frame dims the driver is delivering
            captureH = CaptureActive ? Capture.FrameH : 0,
            usbOff = cam.Disabled,
        };
    }

    string FormatKey()
    {
        // A non-positive width means no format is configured, so the key is empty.
        if (settings.CaptureWidth <= 0) return "";
        return $"{settings.CaptureWidth}x{settings.CaptureHeight}@{settings.CaptureFps:0.##}|{settings.CapturePixelFormat}";
    }

}
