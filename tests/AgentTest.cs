/*
 * Base of the tests: each starts from no settings, no log and no Run entry in the HOME that the
 * test command sets, with devices of the HID stand-in in files of its own. Helpers pump the
 * message loop and reach private members.
 */
using System.IO;
using System.Net;
using System.Reflection;
using System.Text;
using System.Threading;
using Microsoft.Win32;

namespace ERPLed.Tests;

public abstract class AgentTest : IDisposable
{
    protected readonly string Dir = Path.Combine(Path.GetTempPath(), "erpled-test-" + Guid.NewGuid().ToString("N"));
    private readonly List<IDisposable> _owned = new();

    protected AgentTest()
    {
        Directory.CreateDirectory(Dir);
        var appDir = Path.GetDirectoryName(AgentConfig.FilePath)!;
        if (Directory.Exists(appDir)) Directory.Delete(appDir, true);
        AutoStart.Apply(false);
    }

    public void Dispose()
    {
        foreach (var o in _owned) o.Dispose();
        Pump(() => false, 200);
        Environment.SetEnvironmentVariable("BUSYLIGHT_DEVICES", null);
        Directory.Delete(Dir, true);
    }

    protected T Own<T>(T o) where T : IDisposable { _owned.Add(o); return o; }

    /// <summary>Starts the agent, and later runs a click, on the Windows Forms context that the agent's
    /// message loop has; it is current only meanwhile, since xunit's own awaits must not post to it.</summary>
    private protected TrayApp NewApp() => Own(OnUi(() => new TrayApp()));

    protected static T OnUi<T>(Func<T> step)
    {
        var old = SynchronizationContext.Current;
        SynchronizationContext.SetSynchronizationContext(new WindowsFormsSynchronizationContext());
        try { return step(); }
        finally { SynchronizationContext.SetSynchronizationContext(old); }
    }

    /// <summary>Presents devices to the HID stand-in as in BUSYLIGHT_DEVICES, "{path}" standing for
    /// an empty file of each; the returned paths, in order, are where their reports land.</summary>
    protected string[] Devices(params string[] devices)
    {
        var paths = devices.Select((d, i) => Path.Combine(Dir, "dev" + i)).ToArray();
        foreach (var p in paths) File.WriteAllText(p, "");
        Environment.SetEnvironmentVariable("BUSYLIGHT_DEVICES",
            string.Join(";", devices.Select((d, i) => d.Replace("{path}", paths[i]))));
        return paths;
    }

    protected static string[] Reports(string device) =>
        File.ReadAllLines(device).Where(l => l.Length > 0).ToArray();

    /// <summary>A report as the light gets it: the first bytes, zeros, the footer and checksum.</summary>
    protected static string Report(string head, string checksum) => head.PadRight(114, '0') + "040455FFFFFF" + checksum;

    protected static string? RunEntry() =>
        Registry.CurrentUser.OpenSubKey(@"Software\Microsoft\Windows\CurrentVersion\Run")?.GetValue("ERPLed") as string;

    protected static void Pump(Func<bool> until, int timeoutMs = 5000)
    {
        var end = DateTime.UtcNow.AddMilliseconds(timeoutMs);
        while (!until() && DateTime.UtcNow < end) { Application.DoEvents(); Thread.Sleep(20); }
    }

    protected static T Get<T>(object o, string field) =>
        (T)o.GetType().GetField(field, BindingFlags.Instance | BindingFlags.NonPublic)!.GetValue(o);

    private protected static string Status(TrayApp app) => Get<ToolStripMenuItem>(app, "_miStatus").Text;

    /// <summary>Clicks a tray menu item and gives back the window it opened.</summary>
    private protected static T Open<T>(TrayApp app, string item, string field) where T : Form
    {
        Get<ToolStripMenuItem>(app, item).PerformClick();
        var form = Get<T>(app, field);
        Pump(() => form.Visible);
        return form;
    }

    protected static int FreePort()
    {
        var l = new System.Net.Sockets.TcpListener(IPAddress.Loopback, 0);
        l.Start();
        int port = ((IPEndPoint)l.LocalEndpoint).Port;
        l.Stop();
        return port;
    }

    /// <summary>An HTTP server on 127.0.0.1 that gives every request the same answer, with the status
    /// that Status has then, and counts them; the first answer waits HoldFirstMs.</summary>
    protected sealed class FakeServer : IDisposable
    {
        private readonly HttpListener _listener = new();
        public readonly string Url = $"http://127.0.0.1:{FreePort()}";
        public int Requests, Status, HoldFirstMs;

        public FakeServer(int status, string body)
        {
            Status = status;
            _listener.Prefixes.Add(Url + "/");
            _listener.Start();
            _ = Serve(Encoding.UTF8.GetBytes(body));
        }

        private async Task Serve(byte[] body)
        {
            while (true)
            {
                HttpListenerContext ctx;
                try { ctx = await _listener.GetContextAsync(); }
                catch (Exception) { return; }
                _ = Task.Delay(Interlocked.Increment(ref Requests) == 1 ? HoldFirstMs : 0).ContinueWith(_ =>
                {
                    ctx.Response.StatusCode = Status;
                    ctx.Response.OutputStream.Write(body, 0, body.Length);
                    ctx.Response.Close();
                });
            }
        }

        public void Dispose() => _listener.Close();
    }
}
