/*
 * Checks PanelWindow's picture choice and its close-to-tray behaviour. Each test runs its body on
 * a new STA thread through Sta, which rethrows any failure on the calling thread. The first test
 * sends one chosen file through UseImage twice. It checks the JSON answer, the copy made in
 * Settings.ScreensDir and the removal of earlier copies, and then clears every copy with
 * DeleteScreenCopies. The second test closes the window with and without ReallyClose and reads
 * back the bounds kept in Settings.
 */
using System.Drawing;
using System.Drawing.Imaging;
using System.Text.Json;
using System.Windows.Forms;
using BrimeDor;
using Xunit;

public class PanelTests
{
    // WinForms wants its windows on a single-threaded apartment.
    static void Sta(Action body)
    {
        // Set on the STA thread and read only after Join, so no locking is needed.
        Exception? error = null;
        var t = new Thread(() => { try { body(); } catch (Exception e) { error = e; } });
        t.SetApartmentState(ApartmentState.STA);
        t.Start();
        t.Join();
        // ExceptionDispatchInfo rethrows the original exception with its own stack trace, so xUnit
        // reports the real failing line.
        if (error != null) System.Runtime.ExceptionServices.ExceptionDispatchInfo.Capture(error).Throw();
    }

    [Fact]
    public Task PictureChoiceCopiesSetsImageAndDropsOlderCopies() => Task.Run(() => Sta(() =>
    {
        // A random id keeps the files of each run apart in the shared screens folder.
        string id = "c" + Guid.NewGuid().ToString("N")[..8];
        var s = new Settings();
        s.Screens.Add(new ScreenDef { Id = id, Group = "mine", Enabled = true });
        Directory.CreateDirectory(Settings.ScreensDir);
        string older = Path.Combine(Settings.ScreensDir, id + "_1.png");
        // This name starts with the id but not with id + "_", so it checks that only this screen's
        // copies are removed.
        string otherScreen = Path.Combine(Settings.ScreensDir, id + "x_1.png");
        File.WriteAllText(older, "old");
        File.WriteAllText(otherScreen, "other");
        // The upper-case extension and the temp folder place the source outside ScreensDir.
        string chosen = Path.Combine(Path.GetTempPath(), id + "-chosen.PNG");
        using (var bmp = new Bitmap(8, 6)) bmp.Save(chosen, ImageFormat.Png);
        try
        {
            using var w = new PanelWindow(s);
            var answer = JsonDocument.Parse(w.UseImage(id, chosen)).RootElement;
            Assert.Equal("imagePicked", answer.GetProperty("type").GetString());
            Assert.Equal(id, answer.GetProperty("id").GetString());
            string image = answer.GetProperty("image").GetString()!;
            Assert.Equal(image, s.FindScreen(id)!.Image);
            // The copy must land directly in ScreensDir and carry the id + "_" prefix.
            Assert.Equal(Path.GetFullPath(Settings.ScreensDir), Path.GetDirectoryName(Path.GetFullPath(image)));
            Assert.StartsWith(id + "_", Path.GetFileName(image));
            // The copy matches the chosen file byte for byte.
            Assert.Equal(File.ReadAllBytes(chosen), File.ReadAllBytes(image));
            Assert.False(File.Exists(older));
            Assert.True(File.Exists(otherScreen));

            // A second choice replaces the first copy.
            string second = JsonDocument.Parse(w.UseImage(id, chosen)).RootElement.GetProperty("image").GetString()!;
            // Each choice gets a new file name, and the earlier copy is deleted.
            Assert.NotEqual(image, second);
            Assert.False(File.Exists(image));
            Assert.True(File.Exists(second));

            // Reset/delete/clear: every copy of this screen goes, other screens' stay.
            PanelWindow.DeleteScreenCopies(id, null);
            Assert.False(File.Exists(second));
            Assert.True(File.Exists(otherScreen));

            var bad = JsonDocument.Parse(w.UseImage("no-such-screen", chosen)).RootElement;
            Assert.True(bad.TryGetProperty("error", out _));
            // An unknown screen gives an error answer, and no file is copied for it.
            Assert.Empty(Directory.GetFiles(Settings.ScreensDir, "no-such-screen*"));
        }
        finally
        {
            File.Delete(chosen);
            File.Delete(otherScreen);
            // Cleanup runs even when an assertion fails, so leftover copies do not reach the next
            // run.
            PanelWindow.DeleteScreenCopies(id, null);
        }
    }));

    [Fact]
    public Task CloseHidesToTrayUntilReallyCloseAndKeepsBounds() => Task.Run(() => Sta(() =>
    {
        var s = new Settings();
        using var w = new PanelWindow(s);
        int hidden = 0;
        // Counts HiddenToTray events, so the test can tell a hide from a real close.
        w.HiddenToTray += () => hidden++;
        w.Show();
        var bounds = new Rectangle(20, 30, 500, 400);
        w.Bounds = bounds;
        // Pending window messages are handled here, so the new bounds are applied before Close
        // reads them.
        Application.DoEvents();

        // Without ReallyClose, closing only hides the window: it is not disposed, the event fires
        // once, and the bounds are saved into s.
        w.Close();
        Assert.False(w.Visible);
        Assert.False(w.IsDisposed);
        Assert.Equal(1, hidden);
        Assert.Equal(bounds, s.WindowBounds);
        Assert.False(s.WindowMaximized);

        w.ShowAndFocus();
        Assert.True(w.Visible);
        w.ReallyClose = true;
        w.Close();
        // With ReallyClose set, the window is disposed, and the hidden count stays at 1.
        Assert.True(w.IsDisposed);
        Assert.Equal(1, hidden);

        // The next window opens where the last one was.
        using var again = new PanelWindow(s);
        // A new window built from the same settings opens with the saved bounds.
        Assert.Equal(bounds, again.Bounds);
    }));
}
