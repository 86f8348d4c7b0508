/*
 * Draws WinForms menus on a dark theme: the base renderer works from a dark color table, every
 * item's text is set to one light color, and separators are drawn here as one thin muted line.
 */
using System.Drawing;
using System.Windows.Forms;

namespace ValneTia.Helpers;

// Custom renderer to fix white separator lines on dark theme
internal class DarkMenuRenderer : ToolStripProfessionalRenderer
{
    private static readonly Color TextColor = Color.FromArgb(234, 234, 234);
    private static readonly Color SepColor  = Color.FromArgb( 58, 69, 101);

    public DarkMenuRenderer() : base(new DarkColorTable()) { }

    protected override void OnRenderItemText(ToolStripItemTextRenderEventArgs e)
    {
        // Set before the base call so the base draws with this color, whatever the item's own
        // ForeColor is.
        e.TextColor = TextColor;
        base.OnRenderItemText(e);
    }

    protected override void OnRenderSeparator(ToolStripSeparatorRenderEventArgs e)
    {
        var r = e.Item.ContentRectangle;
        using var pen = new Pen(SepColor);
        // The line is drawn at half the content height, using integer division, so a height of 7
        // puts it at y 3.
        e.Graphics.DrawLine(pen, r.Left, r.Height / 2, r.Right, r.Height / 2);
    }
}
