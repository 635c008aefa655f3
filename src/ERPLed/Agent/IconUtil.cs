/*
 * Gives the windows their icon: the one the agent's exe carries, else the system's application icon.
 */
using System.Drawing;

namespace ERPLed.Agent;

internal static class IconUtil
{
    public static Icon GetAppIconOrFallback()
    {
        try { return Icon.ExtractAssociatedIcon(Application.ExecutablePath) ?? SystemIcons.Application; }
        catch { return SystemIcons.Application; }
    }
}
