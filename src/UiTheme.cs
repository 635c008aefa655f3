/// <summary>
/// Supplies a fixed colour palette and Segoe UI font factories: each colour getter returns the same
/// value every time, while each font call builds a new Font.
/// </summary>
internal static class UiTheme
{
    public static Color WindowBack => Color.FromArgb(236, 240, 247);
    public static Color CardBack => Color.White;
    /// <summary>
    /// HeaderBack and AccentBlue hold the same colour but are separate, so changing one leaves the
    /// other as it is.
    /// </summary>
    public static Color HeaderBack => Color.FromArgb(45, 125, 245);
    public static Color AccentBlue => Color.FromArgb(45, 125, 245);
    public static Color Success => Color.FromArgb(52, 199, 89);
    public static Color Danger => Color.FromArgb(220, 50, 50);
    public static Color Border => Color.FromArgb(210, 218, 230);
    public static Color Text => Color.FromArgb(24, 30, 42);
    public static Color TextMuted => Color.FromArgb(96, 105, 120);
    public static Color LabelText => Color.FromArgb(72, 80, 95);
    public static Color MenuBack => Color.White;

    /// <summary>
    /// Each call creates a new Font, which the caller owns and should dispose when it is no longer
    /// used.
    /// </summary>
    public static Font FontRegular(float size) => new("Segoe UI", size, FontStyle.Regular);
    /// <summary>
    /// Applies the Bold style on top of the Semibold family, so its family differs from FontBold's.
    /// </summary>
    public static Font FontSemibold(float size) => new("Segoe UI Semibold", size, FontStyle.Bold);
    public static Font FontBold(float size) => new("Segoe UI", size, FontStyle.Bold);
}

/// <summary>
/// Hands the flat colour table to the professional renderer, which then draws menus with these
/// colours instead of its defaults.
/// </summary>
internal sealed class FlatMenuRenderer : System.Windows.Forms.ToolStripProfessionalRenderer
{
    public FlatMenuRenderer() : base(new FlatMenuColorTable()) { }
}

internal sealed class FlatMenuColorTable : System.Windows.Forms.ProfessionalColorTable
{
    public override Color ToolStripDropDownBackground => Color.White;
    public override Color MenuItemSelected => Color.FromArgb(235, 242, 255);
    public override Color MenuItemBorder => Color.FromArgb(220, 228, 240);
    /// <summary>
    /// The selection gradient begins and ends on the same colour, so it draws as a flat fill.
    /// </summary>
    public override Color MenuItemSelectedGradientBegin => Color.FromArgb(235, 242, 255);
    public override Color MenuItemSelectedGradientEnd => Color.FromArgb(235, 242, 255);
    public override Color MenuBorder => Color.FromArgb(210, 218, 230);
    public override Color SeparatorDark => Color.FromArgb(210, 218, 230);
    public override Color SeparatorLight => Color.White;
    public override Color CheckBackground => Color.FromArgb(235, 242, 255);
    public override Color CheckSelectedBackground => Color.FromArgb(220, 235, 255);
}
