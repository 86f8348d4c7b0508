using System.Drawing;
using System.Windows.Forms;

namespace ValneTia.Helpers;

// Dark colours for the tray menu drawn by DarkMenuRenderer.
internal class DarkColorTable : ProfessionalColorTable
{
    /// <summary>
    /// Three colours fill the whole table. Hover is also the item border colour, so a selected item
    /// shows no separate outline.
    /// </summary>
    private static readonly Color Back     = Color.FromArgb(22, 27, 34);
    private static readonly Color Hover    = Color.FromArgb(40, 48, 72);
    private static readonly Color Border   = Color.FromArgb(58, 69, 101);

    public override Color ToolStripDropDownBackground => Back;
    public override Color ImageMarginGradientBegin => Back;
    public override Color ImageMarginGradientMiddle => Back;
    public override Color ImageMarginGradientEnd => Back;
    public override Color MenuBorder => Border;
    public override Color MenuItemBorder => Hover;
    public override Color MenuItemSelected => Hover;
    public override Color MenuItemSelectedGradientBegin => Hover;
    public override Color MenuItemSelectedGradientEnd => Hover;
    public override Color SeparatorDark => Border;
    public override Color SeparatorLight => Border;
}
