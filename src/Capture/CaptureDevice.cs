namespace BrimeDor.Capture;

/// <summary>웹캠 장치(ID와 이름).</summary>
public record CaptureDeviceInfo(string Id, string Name);

/// <summary>
/// 웹캠 포맷 하나(해상도/fps/픽셀포맷과 표시용 레이블).
/// </summary>
public record CaptureFormat(string Key, int Width, int Height, double Fps, string Pixel, string Label);
