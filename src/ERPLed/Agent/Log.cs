/*
 * Appends timestamped lines to the agent's log file in LogDir. Calls come from the UI thread and
 * from background fetches alike, so writes are serialised by one lock.
 */
using System.IO;

namespace ERPLed.Agent;

internal static class Log
{
    private static readonly object Sync = new();

    public static string LogDir => Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "ERPLed", "Logs");

    public static void Info(string message) => Write("INFO ", message);
    public static void Error(string message) => Write("ERROR", message);

    private static void Write(string level, string message)
    {
        lock (Sync)
        {
            Directory.CreateDirectory(LogDir);
            File.AppendAllText(Path.Combine(LogDir, "agent.log"),
                $"{DateTime.Now:yyyy-MM-dd HH:mm:ss} {level} {message}{Environment.NewLine}");
        }
    }
}
