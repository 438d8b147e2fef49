// SKELETON (temporary, never lands): signatures only, so the rest compiles. Replace with src/Output/Compositor.cs and delete this file.
using BrimeDor.AI;
using BrimeDor.Camera;
using BrimeDor.Capture;
namespace BrimeDor.Output;
public sealed class Compositor
{
    public Compositor(PictureSource src, CameraService cam, Settings settings) => throw new NotImplementedException();
    public FaceService? Faces { get; set; }
    public Segmenter? Segmenter { get; set; }
    public ScreenShare? Sharer { get; set; }
    public event Action<string>? Log;
    public void Start() => throw new NotImplementedException();
    public void Restart() => throw new NotImplementedException();
    public double OutFps, OutTargetFps;
    public int OutW, OutH;
    public string DrawError = "";
    public bool ShowingLive, ViewerConnected;
    public string ShownId = "", ShownReason = "";
    public double ShownSeconds;
    public Recorder Recorder { get; } = new();
    public long PreviewCounter;
    public byte[]? PreviewJpeg;
    public void PreviewTransition() => throw new NotImplementedException();
    public byte[] RenderThumb(ScreenDef s, int w, int h) => throw new NotImplementedException();
}
