/*
 * Gives Windows Forms tool strip menus a flat dark look. DarkMenuColors supplies the colour table,
 * and DarkMenuRenderer, built on it, recolours text and arrows and draws its own check mark. A
 * menu takes this look when its Renderer is set to a DarkMenuRenderer.
 */
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Windows.Forms;

namespace BrimeDor;

/// <summary>Dark colours for the tray's popup menu - bg #0E0F10, a flat #28292C highlight.</summary>
internal sealed class DarkMenuColors : ProfessionalColorTable
{
    /// <summary>
    /// Each gradient's begin, middle and end get one colour, so margins and highlights render flat.
    /// </summary>
    static readonly Color Bg = Color.FromArgb(0x0E, 0x0F, 0x10), Hover = Color.FromArgb(0x28, 0x29, 0x2C), Line = Color.FromArgb(0x31, 0x32, 0x36);

    public override Color ToolStripDropDownBackground => Bg;
    public override Color ImageMarginGradientBegin => Bg;
    public override Color ImageMarginGradientMiddle => Bg;
    public override Color ImageMarginGradientEnd => Bg;
    public override Color MenuItemSelected => Hover;
    public override Color MenuItemSelectedGradientBegin => Hover;
    public override Color MenuItemSelectedGradientEnd => Hover;
    public override Color MenuItemPressedGradientBegin => Hover;
    public override Color MenuItemPressedGradientMiddle => Hover;
    public override Color MenuItemPressedGradientEnd => Hover;
    public override Color MenuItemBorder => Line;
    public override Color MenuBorder => Line;
    public override Color SeparatorDark => Line;
    public override Color SeparatorLight => Line;
    // What a checked item is drawn on.
    public override Color CheckBackground => Hover;
    public override Color CheckSelectedBackground => Hover;
    public override Color CheckPressedBackground => Hover;
    public override Color ButtonSelectedBorder => Line;
}

internal sealed class DarkMenuRenderer : ToolStripProfessionalRenderer
{
    static readonly Color Text = Color.FromArgb(0xED, 0xED, 0xED), Dim = Color.FromArgb(0x71, 0x73, 0x77), Mark = Color.FromArgb(0xE4, 0xE4, 0xE4);

    /// <summary>
    /// Rounded edges are turned off so the menu's corners stay square.
    /// </summary>
    public DarkMenuRenderer() : base(new DarkMenuColors()) { RoundedEdges = false; }

    protected override void OnRenderItemText(ToolStripItemTextRenderEventArgs e)
    {
        // Disabled items are drawn in the dim grey instead of the normal text colour.
        e.TextColor = e.Item.Enabled ? Text : Dim;
        base.OnRenderItemText(e);
    }

    protected override void OnRenderArrow(ToolStripArrowRenderEventArgs e)
    {
        e.ArrowColor = Color.FromArgb(0xA4, 0xA6, 0xA9);
        base.OnRenderArrow(e);
    }

    // A small centred square as the check mark.
    protected override void OnRenderItemCheck(ToolStripItemImageRenderEventArgs e)
    {
        var r = e.ImageRectangle;
        // Side is half the shorter edge of the image area, at least 6: a 16x16 area gets an
        // 8-pixel square inset by 4 on each side.
        int s = Math.Max(6, Math.Min(r.Width, r.Height) / 2);
        using var b = new SolidBrush(Mark);
        // The base method is not called, so the stock check glyph is never drawn.
        e.Graphics.FillRectangle(b, r.X + (r.Width - s) / 2, r.Y + (r.Height - s) / 2, s, s);
    }
}
