namespace BrimeDor.Camera;

/// <summary>One camera setting of a preset; Live = it can change while the picture runs.</summary>
public record PresetStep(ushort Code, long Value, bool Live = false);

/// <summary>A named look: its steps are applied in order (Presets.All).</summary>
public record Preset(string Id, string Name, string Icon, string Help, PresetStep[] Steps, bool SideBySide);
