using System.Drawing;
using System.Text.Json;
using System.Windows.Forms;
using Microsoft.Web.WebView2.Core;
using Microsoft.Web.WebView2.WinForms;

namespace BrimeDor;

/// <summary>The control panel page in a window of its own. Closing it only hides it: the tray
/// keeps the camera running.</summary>
public sealed class PanelWindow : Form
{
    readonly Settings settings;
    readonly WebView2? web;
    /// <summary>Set by the tray's Exit so the close goes through instead of hiding.</summary>
    public bool ReallyClose;
    public event Action? HiddenToTray;
    // The last state other than minimized, so a restore goes back to maximized when it was.
    bool maximized;

    public PanelWindow(Settings settings)
    {
        this.settings = settings;
        Text = "MelveVo";
        Icon = Icon.ExtractAssociatedIcon(Environment.ProcessPath ?? "") ?? SystemIcons.Application;

        // Saved bounds are used only while some screen still shows them (a monitor may be gone).
        var r = settings.WindowBounds;
        if (r.Width > 0 && r.Height > 0 && Screen.AllScreens.Any(s => s.WorkingArea.IntersectsWith(r)))
        {
            StartPosition = FormStartPosition.Manual;
            Bounds = r;
        }
        else
        {
            StartPosition = FormStartPosition.CenterScreen;
            Size = new Size(1200, 800);
        }
        maximized = settings.WindowMaximized;
        if (maximized) WindowState = FormWindowState.Maximized;

        string? runtime = null;
        try { runtime = CoreWebView2Environment.GetAvailableBrowserVersionString(); }
        catch (WebView2RuntimeNotFoundException) { }
        if (runtime == null)
        {
            ShowNoPanel("The WebView2 runtime is not installed, so the panel cannot show in this window.");
            return;
        }
        web = new WebView2 { Dock = DockStyle.Fill, ZoomFactor = settings.UiScale };
        Controls.Add(web);
        Settings.UiScaleChanged += OnUiScaleChanged;
        StartWeb();
    }

    async void StartWeb()
    {
        try
        {
            // Its own browser data beside settings.json, not in the folder of the exe.
            var env = await CoreWebView2Environment.CreateAsync(null, Path.Combine(Settings.Dir, "WebView2"));
            await web!.EnsureCoreWebView2Async(env);
            web.CoreWebView2.WebMessageReceived += OnWebMessage;
            web.ZoomFactor = settings.UiScale;
            web.Source = new Uri($"http://localhost:{settings.Port}");
        }
        catch (Exception e)
        {
            Controls.Remove(web);
            ShowNoPanel($"The panel cannot show in this window: {e.Message}");
        }
    }

    /// <summary>Without a browser the window still says where the panel is; the tray and the
    /// camera keep running.</summary>
    void ShowNoPanel(string why)
    {
        Controls.Add(new Label
        {
            Dock = DockStyle.Fill,
            TextAlign = ContentAlignment.MiddleCenter,
            Font = new Font("Segoe UI", 12),
            Text = $"{why}\n\nOpen the panel in your browser:\nhttp://localhost:{settings.Port}\n\nMelveVo keeps running in the tray.",
        });
    }

    // Raised on a web request thread; the control belongs to the UI thread.
    void OnUiScaleChanged()
    {
        if (IsHandleCreated) BeginInvoke(() => web!.ZoomFactor = settings.UiScale);
    }

    /// <summary>The page posts {"type":"pickImage","id":"&lt;screen id&gt;"}.</summary>
    void OnWebMessage(object? sender, CoreWebView2WebMessageReceivedEventArgs e)
    {
        var j = JsonDocument.Parse(e.WebMessageAsJson).RootElement;
        if (j.ValueKind != JsonValueKind.Object || !j.TryGetProperty("type", out var type) || type.GetString() != "pickImage") return;
        string id = j.TryGetProperty("id", out var v) ? v.GetString() ?? "" : "";
        // A modal dialog inside a WebView2 event handler would nest its message loop; run it after.
        BeginInvoke(() => PickImage(id));
    }

    void PickImage(string id)
    {
        using var dialog = new OpenFileDialog
        {
            Title = "Choose a picture for the screen",
            Filter = "Pictures|*.jpg;*.jpeg;*.png;*.bmp;*.gif|All files|*.*",
        };
        // Cancelled: the screen keeps its picture and the page is told nothing.
        if (dialog.ShowDialog(this) != DialogResult.OK) return;
        web!.CoreWebView2.PostWebMessageAsJson(UseImage(id, dialog.FileName));
    }

    /// <summary>Copies the chosen picture into ScreensDir as the screen's image and returns the
    /// answer for the page: {"type":"imagePicked","id":...,"image":path} or {...,"error":text}.</summary>
    public string UseImage(string id, string file)
    {
        var item = settings.FindScreen(id);
        if (item == null) return JsonSerializer.Serialize(new { type = "imagePicked", id, error = "unknown screen" });
        try
        {
            Directory.CreateDirectory(Settings.ScreensDir);
            // A new name each time, so the picture on air is never overwritten while it is read.
            string copy = Path.Combine(Settings.ScreensDir, $"{id}_{DateTime.Now.Ticks}{Path.GetExtension(file).ToLowerInvariant()}");
            File.Copy(file, copy);
            item.Image = copy;
            settings.Save();
            DeleteScreenCopies(id, copy);
            return JsonSerializer.Serialize(new { type = "imagePicked", id, image = copy });
        }
        catch (Exception e)
        {
            return JsonSerializer.Serialize(new { type = "imagePicked", id, error = e.Message });
        }
    }

    /// <summary>Removes the screen's picture copies (named "&lt;id&gt;_..."), all but keep.</summary>
    public static void DeleteScreenCopies(string id, string? keep)
    {
        if (!Directory.Exists(Settings.ScreensDir)) return;
        foreach (var f in Directory.GetFiles(Settings.ScreensDir, id + "_*"))
        {
            if (keep != null && string.Equals(Path.GetFullPath(f), Path.GetFullPath(keep), StringComparison.OrdinalIgnoreCase)) continue;
            // A copy still open for drawing stays; the next choice or reset removes it.
            try { File.Delete(f); } catch (IOException) { }
        }
    }

    public void ShowAndFocus()
    {
        Show();
        if (WindowState == FormWindowState.Minimized)
            WindowState = maximized ? FormWindowState.Maximized : FormWindowState.Normal;
        // Windows may refuse the foreground to a process the user is not in; going topmost for
        // a moment still lifts the window above the others.
        TopMost = true;
        TopMost = false;
        Activate();
    }

    protected override void OnResize(EventArgs e)
    {
        base.OnResize(e);
        if (WindowState != FormWindowState.Minimized) maximized = WindowState == FormWindowState.Maximized;
    }

    protected override void OnFormClosing(FormClosingEventArgs e)
    {
        settings.WindowBounds = WindowState == FormWindowState.Normal ? Bounds : RestoreBounds;
        settings.WindowMaximized = maximized;
        settings.Save();
        // Only the user's close hides; Exit, log off and shutdown close for real.
        if (!ReallyClose && e.CloseReason == CloseReason.UserClosing)
        {
            e.Cancel = true;
            Hide();
            HiddenToTray?.Invoke();
        }
        base.OnFormClosing(e);
    }

    protected override void Dispose(bool disposing)
    {
        // The event is static: a closed window must stop listening.
        Settings.UiScaleChanged -= OnUiScaleChanged;
        base.Dispose(disposing);
    }
}
