// SKELETON (temporary, never lands): signatures only, so the rest compiles. Replace with src/PanelWindow.cs and delete this file.
using System.Windows.Forms;
namespace BrimeDor;
public sealed class PanelWindow : Form
{
    public PanelWindow(Settings settings) => throw new NotImplementedException();
    public bool ReallyClose;
    public event Action? HiddenToTray;
    public void ShowAndFocus() => throw new NotImplementedException();
    public static void DeleteScreenCopies(string id, string? keep) => throw new NotImplementedException();
}
