// SKELETON (temporary, never lands): signatures only, so the rest compiles. Replace with src/Camera/CameraService.cs and delete this file.
namespace BrimeDor.Camera;
public sealed class CameraService
{
    public bool Disabled { get; set; }
    public bool Enabled { get; set; }
    public void SetEnabled(bool on) => throw new NotImplementedException();
    public void Choose(string id, string name, bool none) => throw new NotImplementedException();
    public void Start() => throw new NotImplementedException();
    public void RetryNow() => throw new NotImplementedException();
    public event Action<string>? Log;
    public event Action<byte[]>? LiveFrame;
    public bool LiveViewEnabled { get; set; }
    public double LiveFps;
    public bool Connected;
    public string State = "", Status = "", Model = "", Firmware = "";
    public List<PropInfo> Props = new();
    public ushort[] ControlCodes = Array.Empty<ushort>();
    public PropInfo? Find(ushort code) => throw new NotImplementedException();
    public bool Supports(ushort code) => throw new NotImplementedException();
    public Task<string> SetValue(ushort code, long value) => throw new NotImplementedException();
    public Task<string> ControlRaw(ushort code, ushort type, long value) => throw new NotImplementedException();
    public Task<string> Step(ushort code, int dir) => throw new NotImplementedException();
    public Task<string> Press(ushort code, int ms) => throw new NotImplementedException();
    public Task<string> TakePhoto(string folder) => throw new NotImplementedException();
    public Task<string> ApplyPreset(Preset p) => throw new NotImplementedException();
}
