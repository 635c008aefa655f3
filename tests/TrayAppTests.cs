/*
 * The tray agent's own jobs: start, autostart, "Logs öffnen", "Neu starten" and "Beenden".
 */
using System.Diagnostics;
using System.IO;

namespace ERPLed.Tests;

public class TrayAppTests : AgentTest
{
    [Theory]
    [InlineData(true)]
    [InlineData(false)]
    public void StartShowsNotConnectedLogsTheStartAndAppliesAutostart(bool autostart)
    {
        new AgentConfig { AutoStartWithWindows = autostart }.Save();
        // With autostart off, an entry is created first, so the test shows that start removes it.
        if (!autostart) AutoStart.Apply(true);

        var app = NewApp();
        Pump(() => Status(app) != "Status: startet...");

        Assert.Equal("Status: nicht verbunden – Einstellungen öffnen", Status(app));
        Assert.Equal("ERP LED – nicht verbunden – Einstellungen öffnen", Get<NotifyIcon>(app, "_tray").Text);
        Assert.Contains("ERP LED gestartet.", File.ReadAllText(Path.Combine(Log.LogDir, "agent.log")));
        if (autostart)
        {
            // The Run entry holds the executable path in double quotes.
            Assert.Equal("\"" + AutoStart.GetExePath() + "\"", RunEntry());
            Assert.EndsWith("ERPLed.exe", AutoStart.GetExePath());
        }
        else Assert.Null(RunEntry());
    }

    [Fact]
    public void OpenLogsShowsTheLogFolderInExplorer()
    {
        var opened = Path.Combine(Dir, "opened");
        // A shell script named explorer.exe, placed first on PATH, writes its first argument to a
        // file, so the test sees which folder the app asked to open.
        File.WriteAllText(Path.Combine(Dir, "explorer.exe"), $"#!/bin/sh\necho \"$1\" > {opened}\n");
        Process.Start("chmod", $"+x {Dir}/explorer.exe").WaitForExit();
        var path = Environment.GetEnvironmentVariable("PATH");
        Environment.SetEnvironmentVariable("PATH", Dir + ":" + path);
        try
        {
            var app = NewApp();
            Get<ToolStripMenuItem>(app, "_miOpenLogs").PerformClick();
            Pump(() => File.Exists(opened));
            Assert.Equal(Log.LogDir, File.ReadAllText(opened).Trim());
        }
        finally { Environment.SetEnvironmentVariable("PATH", path); }
    }

    [Fact]
    public void RestartStartsANewAgentAndEndsThisOne()
    {
        var app = NewApp();
        var log = Path.Combine(Log.LogDir, "agent.log");
        // One start line comes from this app; a second one can only come from the process the
        // restart launched.
        int Starts() => File.ReadAllLines(log).Count(l => l.Contains("ERP LED gestartet."));

        Get<ToolStripMenuItem>(app, "_miRestart").PerformClick();
        try
        {
            // _disposed is already 1 right after the click, so the app disposes itself during the
            // click handler.
            Assert.Equal(1, Get<int>(app, "_disposed"));
            Pump(() => Starts() == 2, 20000);
            Assert.Equal(2, Starts());
        }
        finally
        {
            // Kill every process whose command line contains ERPLed.exe followed by the NUL
            // argument separator, so the restarted agent does not outlive the test; processes that
            // vanish or cannot be read are skipped.
            foreach (var dir in Directory.GetDirectories("/proc").Where(d => char.IsDigit(Path.GetFileName(d)[0])))
            {
                try
                {
                    if (File.ReadAllText(dir + "/cmdline").Contains("ERPLed.exe\0"))
                        Process.GetProcessById(int.Parse(Path.GetFileName(dir))).Kill();
                }
                catch (Exception) { }
            }
        }
    }
}
