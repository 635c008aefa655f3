/*
 * Pairing and polling against the ERP server stand-in, and against a server in the test for the
 * answers that the stand-in does not give.
 */
using System.Diagnostics;
using System.IO;
using System.Net.Sockets;

namespace ERPLed.Tests;

public class ServerTests : AgentTest
{
    [Fact]
    public void PairingFromTheDialogStartsPollingThatDrivesTheLight()
    {
        // The first device path from Devices becomes the configured light, and Reports(light)
        // later reads back what the agent sent to that same path.
        var light = Devices("27BB,3BCD,{path},Busylight Omega,Kuando")[0];
        new AgentConfig { BusylightDevicePath = light, PollIntervalSeconds = 1 }.Save();
        var state = Path.Combine(Dir, "state.json");
        // The server script is started with this file's path, so rewriting the file further down
        // changes what later polls receive.
        File.WriteAllText(state, "{\"r\":0,\"g\":255,\"b\":0,\"blink\":false,\"blinkSpeed\":5}");
        int port = FreePort();
        // The script gets the port, the state file and the pairing code 4711, which is why 4711
        // pairs below and 0815 is refused.
        using var server = Process.Start(new ProcessStartInfo("erp_server.py", $"{port} {state} 4711") { UseShellExecute = false, RedirectStandardError = true });
        // Wait until a TCP connect to the port succeeds, so the first pairing attempt cannot reach
        // a server that is still starting up; each probe socket is closed at once.
        Pump(() => { try { new TcpClient("127.0.0.1", port).Close(); return true; } catch (SocketException) { return false; } });
        try
        {
            var app = NewApp();
            var form = Open<PairingForm>(app, "_miPair", "_pairingForm");
            var result = Get<Label>(form, "_lblResult");
            // Pair fills the three boxes, clicks on the UI thread and waits until the label no
            // longer reads "Verbinde...", then returns the label's final text.
            string Pair(string url, string code)
            {
                Get<TextBox>(form, "_tbServer").Text = url;
                Get<TextBox>(form, "_tbName").Text = "Lager";
                Get<TextBox>(form, "_tbCode").Text = code;
                OnUi(() => { Get<Button>(form, "_btnPair").PerformClick(); return 0; });
                Pump(() => result.Text != "Verbinde...");
                return result.Text;
            }

            // A code of one space counts as not filled in.
            Assert.Equal("Server-URL, Agent-Name und Pairing-Code müssen ausgefüllt sein.", Pair($"http://127.0.0.1:{port}", " "));
            // A second FreePort() gives a port with no listener, so the connection itself fails,
            // unlike the wrong-code case next.
            Assert.StartsWith("✗ Server nicht erreichbar: ", Pair($"http://127.0.0.1:{FreePort()}", "4711"));
            Assert.Equal("✗ Pairing-Code ungültig oder bereits verwendet.", Pair($"http://127.0.0.1:{port}", "0815"));
            Assert.Equal("✓ Verbindung hergestellt.", Pair($"http://127.0.0.1:{port}/", "4711"));
            var cfg = AgentConfig.Load();
            // The URL is stored as typed, trailing slash included, and the device path saved
            // before pairing is kept.
            Assert.Equal(($"http://127.0.0.1:{port}/", "Lager", light), (cfg.ServerUrl, cfg.AgentName, cfg.BusylightDevicePath));
            Assert.NotEmpty(cfg.Token);

            // LastReport waits until the newest report for the light starts with the given prefix
            // and returns that whole report; each step uses a prefix that an older report does not
            // match, so a stale report cannot end the wait.
            string LastReport(string head)
            {
                Pump(() => Reports(light).LastOrDefault()?.StartsWith(head) == true);
                return Reports(light).Last();
            }
            Assert.Equal(Report("0011FF006400FF00", "05CD"), LastReport("0011FF0064"));
            Pump(() => Status(app) == "Status: verbunden");
            Assert.Equal("Status: verbunden", Status(app));
            Assert.Same(Get<TrayIconCache>(app, "_icons").GetIcon(AgentState.Online), Get<NotifyIcon>(app, "_tray").Icon);

            // Changing the state file while polling runs shows that polls reread it; the
            // one-second interval keeps this wait short.
            File.WriteAllText(state, "{\"r\":255,\"g\":0,\"b\":0,\"blink\":true,\"blinkSpeed\":10}");
            Assert.Equal(Report("0011FF6400000808", "04DE"), LastReport("0011FF64"));
            File.WriteAllText(state, "null");
            Assert.Equal(Report("0011FF000000FF00", "0569"), LastReport("0011FF000000"));
        }
        finally { server.Kill(); }
    }

    /// <summary>
    /// Each case fails in a different way (ok false, a body that is not JSON, status 500 despite ok
    /// true), and each expects its own status text.
    /// </summary>
    [Theory]
    [InlineData(200, "{\"ok\":false,\"message\":\"kaputt\"}", "Server meldet Fehler – Token gültig?")]
    [InlineData(200, "<html>Not Found</html>", "API-Endpoint antwortet kein JSON – Endpoint vorhanden?")]
    [InlineData(500, "{\"ok\":true}", "Server-Fehler 500")]
    public void ServerErrorsSetTheBlinkingErrorStateAndPollingGoesOn(int status, string body, string text)
    {
        using var server = new FakeServer(status, body);
        new AgentConfig { ServerUrl = server.Url, Token = "t", PollIntervalSeconds = 2 }.Save();
        var app = NewApp();
        var icons = Get<TrayIconCache>(app, "_icons");
        var tray = Get<NotifyIcon>(app, "_tray");

        Pump(() => Status(app) == "Status: " + text);
        Assert.Equal("Status: " + text, Status(app));
        // Seeing RedDim and then Red shows the icon alternates, i.e. blinks, rather than staying
        // on one error icon.
        Pump(() => tray.Icon == icons.RedDim);
        Assert.Same(icons.RedDim, tray.Icon);
        Pump(() => tray.Icon == icons.Red);
        Assert.Same(icons.Red, tray.Icon);
        // With a two-second interval, more than one request within 3000 ms shows polling goes on
        // after the error.
        Pump(() => server.Requests > 1, 3000);
        Assert.True(server.Requests > 1);
    }

    [Fact]
    public void UnknownTokenAsksForPairingAndStopsPolling()
    {
        using var server = new FakeServer(401, "{\"ok\":false}");
        new AgentConfig { ServerUrl = server.Url, Token = "t", PollIntervalSeconds = 2 }.Save();
        var app = NewApp();

        Pump(() => Status(app) == "Status: nicht autorisiert – Pairing wiederholen");
        Assert.Equal("Status: nicht autorisiert – Pairing wiederholen", Status(app));
        // Five seconds is longer than two intervals, so a count of one proves the 401 ended
        // polling.
        Pump(() => false, 5000);
        Assert.Equal(1, server.Requests);
    }

    [Fact]
    public void PairingWhileTheFirstFetchWaitsLeavesOnePollingThatA401Stops()
    {
        // HoldFirstMs delays the first answer, so pairing finishes while the first fetch is still
        // open; this body also answers the pairing with token "neu".
        using var server = new FakeServer(200, "{\"ok\":true,\"token\":\"neu\"}") { HoldFirstMs = 1500 };
        new AgentConfig { ServerUrl = server.Url, Token = "alt", PollIntervalSeconds = 2 }.Save();
        var app = NewApp();
        Pump(() => server.Requests == 1);

        var paired = app.PairAsync(server.Url, "Lager", "4711");
        Pump(() => paired.IsCompleted);
        Assert.Equal("neu", AgentConfig.Load().Token);
        // Let polling run with the new token before the server switches to 401.
        Pump(() => false, 2500);
        server.Status = 401;
        Pump(() => Status(app) == "Status: nicht autorisiert – Pairing wiederholen");
        int requests = server.Requests;
        // No new request over more than two intervals after the 401 shows that no second polling
        // loop survived the pairing.
        Pump(() => false, 4500);
        Assert.Equal(requests, server.Requests);
    }
}
