/*
 * Holds the agent's settings and keeps them as a JSON file in the user's application-data folder.
 * Load gives the saved settings, or defaults when none are saved; Save writes them back whole.
 */
using System.IO;
using System.Text.Json;

namespace ERPLed.Agent;

internal sealed class AgentConfig
{
    public string ServerUrl { get; set; } = "";
    public string AgentName { get; set; } = Environment.MachineName;
    public string Token { get; set; } = "";
    public int PollIntervalSeconds { get; set; } = 5;
    public bool AutoStartWithWindows { get; set; }
    public string BusylightDevicePath { get; set; } = "";

    public static string FilePath => Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "ERPLed", "config.json");

    public static AgentConfig Load() =>
        File.Exists(FilePath) ? JsonSerializer.Deserialize<AgentConfig>(File.ReadAllText(FilePath)) ?? new() : new();

    public void Save()
    {
        Directory.CreateDirectory(Path.GetDirectoryName(FilePath)!);
        File.WriteAllText(FilePath, JsonSerializer.Serialize(this, new JsonSerializerOptions { WriteIndented = true }));
    }
}
