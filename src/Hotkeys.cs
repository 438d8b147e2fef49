using System;
using System.Linq;
using System.Runtime.InteropServices;
using System.Windows.Forms;

namespace BrimeDor;

/// <summary>
/// A global keyboard shortcut that works while Discord or OBS is focused.
///
/// Blur is a critical safety action, so it must not depend on this app's own window.
/// A hotkey is registered against a message-only window here, which receives
/// WM_HOTKEY no matter which app is in front.
///
/// Kept to the plain hotkey set (no keyboard hook) so the app leaks no global state
/// and cannot interfere with other input handling.
/// </summary>
public static class Hotkeys
{
    const int WM_HOTKEY = 0x0312;
    const int MOD_ALT = 0x0001, MOD_CONTROL = 0x0002, MOD_SHIFT = 0x0004, MOD_WIN = 0x0008;
    const int MOD_NOREPEAT = 0x4000; // no auto-repeat while the keys are held

    public const string BlurKey = "Ctrl+Alt+B";

    [DllImport("user32.dll", SetLastError = true)]
    static extern bool RegisterHotKey(IntPtr h, int id, int mods, int vk);

    [DllImport("user32.dll")]
    static extern bool UnregisterHotKey(IntPtr h, int id);

    /// <summary>"Ctrl+Alt+B", "F9" → modifiers and a virtual-key code. False when the
    /// text has no key, names two keys, or is a bare letter with no modifier.</summary>
    public static bool TryParse(string? text, out int mods, out int vk)
    {
        mods = 0;
        vk = 0;
        if (string.IsNullOrWhiteSpace(text)) return false;

        string? key = null;
        // Modifier names may repeat and come in any order. Any other token counts as the key.
        foreach (string raw in text.Split('+', StringSplitOptions.TrimEntries))
        {
            switch (raw.ToLowerInvariant())
            {
                case "ctrl" or "control": mods |= MOD_CONTROL; break;
                case "alt": mods |= MOD_ALT; break;
                case "shift": mods |= MOD_SHIFT; break;
                case "win" or "windows" or "meta": mods |= MOD_WIN; break;
                default:
                    if (key != null) return false; // two keys, no such shortcut
                    key = raw.ToUpperInvariant();
                    break;
            }
        }
        if (key == null) return false;

        // For A–Z and 0–9 the virtual-key code equals the uppercase ASCII code.
        if (key.Length == 1 && char.IsAsciiLetterUpper(key[0])) vk = key[0];
        else if (key.Length == 1 && char.IsAsciiDigit(key[0])) vk = key[0];
        else if (key.Length is 2 or 3 && key[0] == 'F' && int.TryParse(key.AsSpan(1), out int f) && f is >= 1 and <= 24)
            vk = 0x70 + f - 1; // VK_F1..VK_F24
        else return false;

        // A letter or digit alone would fire while typing in any app.
        if (mods == 0 && vk is >= 0x30 and <= 0x5A) return false;
        return true;
    }

    /// <summary>Canonical "Ctrl+Alt+B" text, "" when empty or unusable, null when invalid.</summary>
    public static string? Normalize(string? text)
    {
        if (string.IsNullOrWhiteSpace(text)) return "";
        if (!TryParse(text, out int mods, out int vk)) return null;
        var parts = new System.Collections.Generic.List<string>();
        if ((mods & MOD_CONTROL) != 0) parts.Add("Ctrl");
        if ((mods & MOD_ALT) != 0) parts.Add("Alt");
        if ((mods & MOD_SHIFT) != 0) parts.Add("Shift");
        if ((mods & MOD_WIN) != 0) parts.Add("Win");
        // Codes at 0x70 and above are F keys; the rest are the letter or digit itself.
        parts.Add(vk >= 0x70 ? "F" + (vk - 0x70 + 1) : ((char)vk).ToString());
        return string.Join("+", parts);
    }

    /// <summary>
    /// Pairs each RegisterHotKey id with the screen id it triggers; "live" and "blur" are reserved
    /// names.
    /// </summary>
    static readonly System.Collections.Generic.List<(int Id, string Screen)> registered = new();
    static Sink? sink;
    static Settings settings = null!;

    /// <summary>Shortcuts the OS refused because another program already owns them.</summary>
    public static volatile string[] Errors = Array.Empty<string>();

    /// <summary>Registrations are made on the UI thread; RegisterHotKey ties a
    /// hotkey to the registering thread, and the settings page calls all this code
    /// from web-server threads.</summary>
    static Control? marshal;

    public static void Start(Settings s, Control owner)
    {
        settings = s;
        marshal = owner;
        sink = new Sink { Pressed = id => OnPressed(id) };
        // Message-only: needs no visible window and takes no input away from others.
        var cp = new CreateParams { Parent = new IntPtr(-3) }; // HWND_MESSAGE
        sink.CreateHandle(cp);
        Apply();
    }

    public static void Stop()
    {
        if (sink == null) return;
        Unregister();
        sink.DestroyHandle();
        sink = null;
    }

    /// <summary>Called after the settings page saves new shortcuts.</summary>
    public static void Reapply()
    {
        if (sink == null || marshal == null || marshal.IsDisposed) return;
        try
        {
            // Apply must run on the thread that owns the sink, because a hotkey belongs to the
            // thread that registered it.
            if (marshal.InvokeRequired) marshal.BeginInvoke((Action)Apply);
            else Apply();
        }
        catch { }
    }

    static void Unregister()
    {
        // Uses the old handle, so it must run before DestroyHandle.
        foreach (var (id, _) in registered) UnregisterHotKey(sink!.Handle, id);
        registered.Clear();
    }

    static void Apply()
    {
        if (sink == null || sink.Handle == IntPtr.Zero) return;
        Unregister();
        var errors = new System.Collections.Generic.List<string>();
        // Ids restart at 1 on each apply because every earlier registration was removed first.
        int next = 1;
        void Reg(string screen, string? text)
        {
            // Blank or unparsable shortcuts are skipped silently and are not reported as errors.
            if (string.IsNullOrEmpty(text) || !TryParse(text, out int mods, out int vk)) return;
            // MOD_NOREPEAT: holding the keys must not fire a burst of picture builds,
            // and on the blur shortcut it would also toggle the blur back and forth.
            int id = next++;
            if (RegisterHotKey(sink!.Handle, id, mods | MOD_NOREPEAT, vk))
                registered.Add((id, screen));
            else
                errors.Add(screen);
        }

        Reg("live", settings.LiveHotkey);
        Reg("blur", BlurKey);
        foreach (var s in settings.Screens.ToArray()) if (s.Enabled) Reg(s.Id, s.Hotkey);
        // Replaced as a whole array, so readers on other threads always see a complete list.
        Errors = errors.ToArray();
    }

    static void OnPressed(int id)
    {
        var hit = registered.FirstOrDefault(r => r.Id == id);
        // An unknown id gives the default tuple, whose Screen is null.
        if (hit.Screen == null) return;
        if (hit.Screen == "blur") { settings.ToggleBlur(); return; }
        if (hit.Screen == "live") { settings.ShowScreen(""); return; }
        // Pressing the same screen's key again takes it off.
        settings.ShowScreen(settings.ActiveScreen == hit.Screen ? "" : hit.Screen);
    }

    /// <summary>Never visible; only exists to receive the message.</summary>
    sealed class Sink : NativeWindow
    {
        public Action<int>? Pressed;
        protected override void WndProc(ref Message m)
        {
            if (m.Msg == WM_HOTKEY) Pressed?.Invoke((int)m.WParam);
            // Calling the base keeps default handling for every message, including WM_HOTKEY.
            base.WndProc(ref m);
        }
    }
}
