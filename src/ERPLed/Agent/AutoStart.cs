/*
 * Adds or removes the agent's entry in the current user's Run key, so that it starts with Windows,
 * and tells the path of the agent's own exe.
 */
using Microsoft.Win32;

namespace ERPLed.Agent;

internal static class AutoStart
{
    private const string RunKey = @"Software\Microsoft\Windows\CurrentVersion\Run";
    private const string EntryName = "ERPLed";

    public static void Apply(bool enable)
    {
        using var key = Registry.CurrentUser.CreateSubKey(RunKey);
        if (enable) key.SetValue(EntryName, "\"" + GetExePath() + "\"");
        else key.DeleteValue(EntryName, false);
    }

    /// <summary>
    /// The assembly's own file, not the process's main module, which under Mono is the runtime.
    /// </summary>
    public static string GetExePath() => typeof(AutoStart).Assembly.Location;
}
