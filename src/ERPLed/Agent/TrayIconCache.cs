/*
 * Draws the tray icons once, in code: a grey dot for not connected, a green one for online and a
 * red one for error, plus the dim red that the error blink alternates with.
 */
using System.Drawing;
using System.Drawing.Drawing2D;

namespace ERPLed.Agent;

internal sealed class TrayIconCache : IDisposable
{
    private readonly Icon _notConnected = Draw(Color.FromArgb(150, 155, 165));
    private readonly Icon _online = Draw(UiTheme.Success);

    public Icon Red { get; } = Draw(UiTheme.Danger);
    public Icon RedDim { get; } = Draw(Color.FromArgb(110, 40, 40));

    public Icon GetIcon(AgentState state) => state switch
    {
        AgentState.Online => _online,
        AgentState.Error => Red,
        _ => _notConnected,
    };

    private static Icon Draw(Color color)
    {
        using var bmp = new Bitmap(16, 16);
        using (var g = Graphics.FromImage(bmp))
        using (var brush = new SolidBrush(color))
        {
            g.SmoothingMode = SmoothingMode.AntiAlias;
            g.FillEllipse(brush, 1, 1, 14, 14);
        }
        return Icon.FromHandle(bmp.GetHicon());
    }

    public void Dispose()
    {
        _notConnected.Dispose();
        _online.Dispose();
        Red.Dispose();
        RedDim.Dispose();
    }
}
