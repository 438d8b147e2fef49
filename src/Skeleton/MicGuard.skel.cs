// SKELETON (temporary, never lands): signatures only, so the rest compiles. Replace with src/Output/MicGuard.cs and delete this file.
namespace BrimeDor.Output;
public static class MicGuard
{
    public static event Action<string>? Log;
    public static bool Enabled { get; set; }
    public static void Start() => throw new NotImplementedException();
    public static List<(string name, bool muted)> Check(bool fix) => throw new NotImplementedException();
}
