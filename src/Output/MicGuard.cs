using NAudio.CoreAudioApi;

namespace BrimeDor.Output;

/// <summary>While the Sony USB camera is the source, its own microphone shows up as a capture device
/// and conferencing apps may pick it instead of the real one. The guard keeps that microphone muted.</summary>
public static class MicGuard
{
    public static event Action<string>? Log;
    static volatile bool enabled;
    public static bool Enabled { get => enabled; set => enabled = value; }

    public static void Start() => new Thread(() =>
    {
        string lastError = "";
        while (true)
        {
            if (Enabled)
                try { Check(true); lastError = ""; }
                catch (Exception e)
                {
                    // The same failure every pass is logged once.
                    if (e.Message != lastError) Log?.Invoke("Mic guard: " + e.Message);
                    lastError = e.Message;
                }
            Thread.Sleep(2000);
        }
    }) { IsBackground = true, Name = "mic-guard" }.Start();

    /// <summary>Every active capture endpoint as (name, muted); with fix, the camera's own is muted.</summary>
    public static List<(string name, bool muted)> Check(bool fix)
    {
        var list = new List<(string name, bool muted)>();
        using var devices = new MMDeviceEnumerator();
        foreach (var d in devices.EnumerateAudioEndPoints(DataFlow.Capture, DeviceState.Active))
            using (d)
            {
                string name = d.FriendlyName;
                var volume = d.AudioEndpointVolume;
                bool muted = volume.Mute;
                if (fix && !muted && IsCamera(d))
                {
                    volume.Mute = true;
                    muted = true;
                    Log?.Invoke($"Muted the camera's microphone: {name}");
                }
                list.Add((name, muted));
            }
        return list;
    }

    // The camera's microphone: its names say Sony, or one of its device ids carries Sony's USB
    // vendor id (the same vid_054c SonyCamera.ListSony goes by).
    static bool IsCamera(MMDevice d)
    {
        if (d.FriendlyName.Contains("Sony", StringComparison.OrdinalIgnoreCase)
            || d.DeviceFriendlyName.Contains("Sony", StringComparison.OrdinalIgnoreCase)) return true;
        var props = d.Properties;
        for (int i = 0; i < props.Count; i++)
        {
            // Some values are of kinds NAudio cannot read; those are not ids anyway.
            try { if (props[i].Value is string s && s.Contains("vid_054c", StringComparison.OrdinalIgnoreCase)) return true; }
            catch { }
        }
        return false;
    }
}
