/*
 * Starts the tray helper: sets up visual styles, creates TrayApp, runs a formless message
 * loop until the application exits, then disposes the app.
 */
using System;
using System.Windows.Forms;

namespace ERPLed.Agent;

internal static class Program
{
    [STAThread]
    private static void Main()
    {
        ApplicationConfiguration.Initialize();
        var app = new TrayApp();
        Application.Run();
        app.Dispose();
    }
}

internal static class ApplicationConfiguration
{
    public static void Initialize()
    {
        Application.EnableVisualStyles();
        Application.SetCompatibleTextRenderingDefault(false);
    }
}
