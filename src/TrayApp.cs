/*
 * Runs the tray agent. The constructor loads settings and builds the tray icon and menu. If a
 * server URL and token are stored, it starts a background loop that fetches the state from the
 * server and sends the returned colour to the light. Each fetch goes through TryFetchStateAsync,
 * which turns the HTTP outcome into an AgentState through SetState. SetState stores the state
 * under _sync and posts icon and menu updates to the UI thread through RunOnUi. PairAsync trades a
 * pairing code for a token, saves it and restarts polling, while StopTimers and Dispose tear
 * everything down, and Dispose does its work at most once.
 */
using System.Diagnostics;
using System.Drawing;
using System.Net.Http.Headers;
using System.Text;
using System.Text.Json;

/// <summary>
/// Built on the UI thread, _ui captures that thread's context; otherwise a new
/// WindowsFormsSynchronizationContext is created.
/// </summary>
internal sealed class TrayApp : IDisposable
{
    private readonly NotifyIcon _tray;
    private readonly ContextMenuStrip _menu;
    private readonly ToolStripMenuItem _miStatus, _miPair, _miBusylight, _miOpenLogs, _miRestart, _miExit;
    /// <summary>
    /// RunOnUi posts through this context because SetState is also called from thread-pool threads,
    /// and controls may only be touched on the UI thread.
    /// </summary>
    private readonly SynchronizationContext _ui;
    private readonly CancellationTokenSource _cts = new();
    private readonly HttpClient _http = new();
    /// <summary>
    /// Allows one timer-driven fetch at a time; a tick that finds the gate taken is skipped rather
    /// than queued.
    /// </summary>
    private readonly SemaphoreSlim _pollGate = new(1, 1);
    private readonly TrayIconCache _icons = new();
    private readonly System.Windows.Forms.Timer _blinkTimer = new() { Interval = 700 };
    private bool _blinkOn = true;
    private System.Threading.Timer? _pollTimer;
    private System.Threading.Timer? _keepaliveTimer;
    /// <summary>
    /// Counts the StopTimers calls, so a polling run whose first fetch outlasts one creates no timers.
    /// </summary>
    private int _pollRun;
    private AgentConfig _cfg;
    private AgentState _state = AgentState.NotConnected;
    /// <summary>
    /// Guards _state, _statusText and _lastError, which are written by background fetches and read
    /// by the blink tick.
    /// </summary>
    private readonly object _sync = new();
    private string _statusText = "nicht verbunden";
    private string _lastError = "";
    private PairingForm? _pairingForm;
    private BusyLightForm? _busylightForm;
    /// <summary>
    /// 0 until Dispose first runs; it is swapped to 1 atomically so a second Dispose call returns
    /// at once.
    /// </summary>
    private int _disposed = 0;

    public TrayApp()
    {
        _ui = SynchronizationContext.Current ?? new WindowsFormsSynchronizationContext();

        _cfg = AgentConfig.Load();

        // An autostart failure is only logged and does not stop startup.
        try { AutoStart.Apply(_cfg.AutoStartWithWindows); }
        catch (Exception ex) { Log.Error("Autostart: " + ex.Message); }

        _menu = new ContextMenuStrip
        {
            ShowImageMargin = true,
            ShowCheckMargin = false,
            BackColor = UiTheme.MenuBack,
            ForeColor = UiTheme.Text,
            Font = UiTheme.FontRegular(9.5f),
            Renderer = new FlatMenuRenderer(),
        };

        _miStatus     = new ToolStripMenuItem("Status: startet...") { Enabled = false };
        _miPair       = new ToolStripMenuItem("Verbindung / Einstellungen...");
        _miBusylight  = new ToolStripMenuItem("Busylight testen...");
        _miOpenLogs   = new ToolStripMenuItem("Logs öffnen");
        _miRestart    = new ToolStripMenuItem("Neu starten");
        _miExit       = new ToolStripMenuItem("Beenden");

        _miStatus.Image    = SystemIcons.Information.ToBitmap();
        _miPair.Image      = SystemIcons.Shield.ToBitmap();
        _miBusylight.Image = SystemIcons.Application.ToBitmap();
        _miOpenLogs.Image  = SystemIcons.WinLogo.ToBitmap();
        _miRestart.Image   = SystemIcons.Warning.ToBitmap();
        _miExit.Image      = SystemIcons.Error.ToBitmap();

        _miPair.Click      += (_, _) => ShowPairingDialog();
        _miBusylight.Click += (_, _) => ShowBusylightForm();
        _miOpenLogs.Click  += (_, _) => OpenLogs();
        _miRestart.Click   += (_, _) => RestartApp();
        _miExit.Click      += (_, _) => ExitApp();

        _menu.Items.AddRange(new ToolStripItem[]
        {
            _miStatus, new ToolStripSeparator(), _miPair, _miBusylight,
            new ToolStripSeparator(), _miRestart, _miOpenLogs,
            new ToolStripSeparator(), _miExit
        });

        _tray = new NotifyIcon
        {
            Visible     = true,
            Icon        = _icons.GetIcon(AgentState.NotConnected),
            Text        = "ERP LED",
            ContextMenuStrip = _menu,
        };
        _tray.DoubleClick += (_, _) => ShowPairingDialog();

        // Every 700 ms while the state is Error, the icon switches between red and dim red; for
        // any other state the tick leaves the icon alone.
        _blinkTimer.Tick += (_, _) =>
        {
            _blinkOn = !_blinkOn;
            AgentState st; lock (_sync) { st = _state; }
            if (st == AgentState.Error)
                _tray.Icon = _blinkOn ? _icons.Red : _icons.RedDim;
        };

        Log.Info("ERP LED gestartet.");

        // Without both a token and a server URL no polling starts; it begins later from PairAsync
        // after a successful pairing.
        if (string.IsNullOrWhiteSpace(_cfg.Token) || string.IsNullOrWhiteSpace(_cfg.ServerUrl))
        {
            SetState(AgentState.NotConnected, "nicht verbunden – Einstellungen öffnen");
            return;
        }

        SetState(AgentState.NotConnected, "verbinde...");
        // Fire-and-forget, so the constructor returns before the first request completes.
        _ = Task.Run(() => StartPollingAsync(_cts.Token));
    }

    /// <summary>
    /// The state is stored before the UI update is posted. Stopping the blink timer before setting
    /// the icon, and restarting it only for Error, means every other state shows a steady icon.
    /// </summary>
    private void SetState(AgentState state, string text, string error = "")
    {
        lock (_sync) { _state = state; _statusText = text; _lastError = error; }
        RunOnUi(() =>
        {
            _miStatus.Text = "Status: " + text;
            _tray.Text     = ("ERP LED – " + text).Truncate(63);
            _blinkTimer.Stop();
            _tray.Icon = _icons.GetIcon(state);
            if (state == AgentState.Error) _blinkTimer.Start();
        });
    }

    /// <summary>
    /// Fetches once right away, then starts the timers, even if that first fetch failed, unless
    /// StopTimers ran meanwhile (a 401, a newer pairing or Dispose). The
    /// interval has a floor of 2 seconds: PollIntervalSeconds 0 or 1 gives 2000 ms, and 30 gives
    /// 30000 ms. The interval is fixed here until polling is restarted.
    /// </summary>
    private async Task StartPollingAsync(CancellationToken ct)
    {
        int run = _pollRun;
        await TryFetchStateAsync(ct);
        if (run != _pollRun) return;
        int intervalMs = Math.Max(2, _cfg.PollIntervalSeconds) * 1000;

        _pollTimer = new System.Threading.Timer(_ =>
        {
            _ = Task.Run(async () =>
            {
                // WaitAsync(0) returns false at once while an earlier fetch is still running, so
                // slow responses do not pile up requests.
                if (!await _pollGate.WaitAsync(0)) return;
                try { await TryFetchStateAsync(_cts.Token); }
                finally { _pollGate.Release(); }
            });
        }, null, intervalMs, intervalMs);

        // Every 8 seconds a keepalive goes to the device. The path is read from _cfg on each tick,
        // so a changed device setting applies without restarting.
        _keepaliveTimer = new System.Threading.Timer(_ =>
        {
            var path = _cfg.BusylightDevicePath;
            if (!string.IsNullOrEmpty(path)) BusylightController.SendKeepalive(path);
        }, null, 8000, 8000);
    }

    /// <summary>
    /// Returns true only when a JSON body was parsed, including an ok=false reply, which still sets
    /// Error. Cancellation returns false without changing the state. A 401 stops polling; every
    /// other failure sets Error and leaves the timers running.
    /// </summary>
    private async Task<bool> TryFetchStateAsync(CancellationToken ct)
    {
        string? rawBody = null;
        try
        {
            // The token goes both into the query string and into a bearer header. The header is
            // reset on the shared client for every call, so it follows the current _cfg token.
            var url = _cfg.ServerUrl.TrimEnd('/') + "/api/busylight/state.php?token=" + Uri.EscapeDataString(_cfg.Token);
            _http.DefaultRequestHeaders.Authorization = new AuthenticationHeaderValue("Bearer", _cfg.Token);

            var resp = await _http.GetAsync(url, ct);
            rawBody  = await resp.Content.ReadAsStringAsync();

            // Both timers stop here, so polling resumes only when a new pairing succeeds or the
            // app restarts.
            if (resp.StatusCode == System.Net.HttpStatusCode.Unauthorized)
            {
                SetState(AgentState.NotConnected, "nicht autorisiert – Pairing wiederholen");
                StopTimers();
                return false;
            }
            if (!resp.IsSuccessStatusCode)
            {
                Log.Error($"Poll HTTP {(int)resp.StatusCode}: {rawBody.Truncate(200)}");
                SetState(AgentState.Error, $"Server-Fehler {(int)resp.StatusCode}");
                return false;
            }

            // Checks that the body starts with '{' after any leading whitespace, so a non-JSON
            // page gets its own message instead of a deserialization error.
            var trimmed = rawBody.TrimStart();
            if (trimmed.Length == 0 || trimmed[0] != '{')
            {
                Log.Error("Poll: Keine JSON-Antwort vom Server. Antwort: " + rawBody.Truncate(300));
                SetState(AgentState.Error, "API-Endpoint antwortet kein JSON – Endpoint vorhanden?");
                return false;
            }

            LedStateResponse? data;
            try { data = JsonSerializer.Deserialize<LedStateResponse>(rawBody); }
            catch (JsonException jex)
            {
                Log.Error("Poll JSON-Fehler: " + jex.Message + " | Body: " + rawBody.Truncate(300));
                SetState(AgentState.Error, "Ungültiges JSON vom Server");
                return false;
            }

            // Ok must be exactly true; a missing or false value takes the error branch.
            if (data?.Ok == true)
            {
                SetState(AgentState.Online, "verbunden");
                ApplyLedState(data.Color);
            }
            else
            {
                Log.Error("Poll: ok=false vom Server. Body: " + rawBody.Truncate(300));
                SetState(AgentState.Error, "Server meldet Fehler – Token gültig?");
            }
            return true;
        }
        catch (OperationCanceledException) { return false; }
        catch (HttpRequestException hex)
        {
            Log.Error("Poll Verbindungsfehler: " + hex.Message);
            SetState(AgentState.Error, "Server nicht erreichbar");
            return false;
        }
        catch (Exception ex)
        {
            Log.Error("Poll-Fehler: " + ex.Message + (rawBody != null ? " | Body: " + rawBody.Truncate(200) : ""));
            SetState(AgentState.Error, "Unbekannter Fehler");
            return false;
        }
    }

    /// <summary>
    /// A null colour turns the light off. With no device path configured, nothing is sent at all.
    /// </summary>
    private void ApplyLedState(LedColor? color)
    {
        var path = _cfg.BusylightDevicePath;
        if (!string.IsNullOrEmpty(path))
        {
            if (color == null) { BusylightController.SendOff(path); return; }
            if (color.Blink)
            {
                // One timing value from SpeedToTiming is used for both the on and the off phase of
                // the blink.
                byte t = BusylightController.SpeedToTiming(color.BlinkSpeed);
                BusylightController.SendColorBlink(path, color.R, color.G, color.B, t, t);
            }
            else
            {
                BusylightController.SendColor(path, color.R, color.G, color.B);
            }
            return;
        }
    }

    /// <summary>
    /// Reports the outcome as a tuple for the dialog; exceptions are caught and turned into a false
    /// result with a message. No cancellation token is passed, so the request runs until it
    /// completes or the client times out.
    /// </summary>
    public async Task<(bool Ok, string Message)> PairAsync(string serverUrl, string agentName, string pairingCode)
    {
        string? rawBody = null;
        try
        {
            var url  = serverUrl.TrimEnd('/') + "/api/busylight/register.php";
            var body = JsonSerializer.Serialize(new { pairingCode, agentName });
            var resp = await _http.PostAsync(url, new StringContent(body, Encoding.UTF8, "application/json"));
            rawBody  = await resp.Content.ReadAsStringAsync();

            var trimmed = rawBody.TrimStart();
            if (trimmed.Length == 0 || trimmed[0] != '{')
            {
                Log.Error($"Pairing HTTP {(int)resp.StatusCode}: Server antwortet kein JSON. Body: {rawBody.Truncate(300)}");
                return (false, $"Server antwortet kein JSON (HTTP {(int)resp.StatusCode}) – Endpoint hochgeladen?");
            }

            RegisterResponse? data;
            try { data = JsonSerializer.Deserialize<RegisterResponse>(rawBody); }
            catch (JsonException jex)
            {
                Log.Error("Pairing JSON-Fehler: " + jex.Message + " | Body: " + rawBody.Truncate(300));
                return (false, "Ungültiges JSON vom Server");
            }

            // Only a successful reply with a non-empty token changes the settings. They are saved
            // before polling restarts, so the new loop uses the new URL and token.
            if (data?.Ok == true && !string.IsNullOrWhiteSpace(data.Token))
            {
                _cfg.ServerUrl = serverUrl; _cfg.AgentName = agentName; _cfg.Token = data.Token;
                _cfg.Save(); Log.Info("Pairing erfolgreich. Token gespeichert.");
                // The old timers are stopped first so they do not run alongside the new ones.
                StopTimers();
                _ = Task.Run(() => StartPollingAsync(_cts.Token));
                return (true, "Verbindung hergestellt.");
            }

            // The server's own message is shown when it sends one.
            var msg = data?.Message ?? "Server hat Fehler zurückgegeben.";
            Log.Error("Pairing fehlgeschlagen: " + msg);
            return (false, msg);
        }
        catch (HttpRequestException hex) { Log.Error("Pairing Verbindungsfehler: " + hex.Message); return (false, "Server nicht erreichbar: " + hex.Message); }
        catch (Exception ex) { Log.Error("Pairing-Fehler: " + ex.Message + (rawBody != null ? " | Body: " + rawBody.Truncate(200) : "")); return (false, "Fehler: " + ex.Message); }
    }

    /// <summary>
    /// Later fetches and keepalive ticks read the new object, but the poll interval stays the same
    /// until polling restarts. Autostart errors are ignored here.
    /// </summary>
    public void SaveConfig(AgentConfig cfg)
    {
        _cfg = cfg; _cfg.Save();
        try { AutoStart.Apply(_cfg.AutoStartWithWindows); } catch { }
    }

    /// <summary>
    /// Only one pairing window exists at a time: an open one is brought to the front. FormClosed
    /// clears the field so the next call creates a fresh window.
    /// </summary>
    private void ShowPairingDialog()
    {
        if (_pairingForm != null && !_pairingForm.IsDisposed)
        {
            _pairingForm.BringToFront();
            _pairingForm.Activate();
            return;
        }

        _pairingForm = new PairingForm(_cfg, this);
        _pairingForm.FormClosed += (_, _) =>
        {
            _pairingForm = null;
        };

        _pairingForm.Show();
    }

    /// <summary>
    /// Same single-window handling as the pairing dialog, for the light test window.
    /// </summary>
    private void ShowBusylightForm()
    {
        if (_busylightForm != null && !_busylightForm.IsDisposed)
        {
            _busylightForm.BringToFront();
            _busylightForm.Activate();
            return;
        }

        _busylightForm = new BusyLightForm();
        _busylightForm.FormClosed += (_, _) =>
        {
            _busylightForm = null;
        };

        _busylightForm.Show();
    }

    private void OpenLogs() { try { Process.Start("explorer.exe", Log.LogDir); } catch { } }
    /// <summary>
    /// Starts a new instance before this one exits.
    /// </summary>
    private void RestartApp() { try { Process.Start(AutoStart.GetExePath()); } catch { } ExitApp(); }
    private void ExitApp() { Dispose(); System.Windows.Forms.Application.Exit(); }
    /// <summary>
    /// Change(Infinite) stops further ticks before Dispose. The fields are nulled so later calls do
    /// nothing and StartPollingAsync can assign new timers.
    /// </summary>
    private void StopTimers() { Interlocked.Increment(ref _pollRun); try { _pollTimer?.Change(Timeout.Infinite, Timeout.Infinite); _pollTimer?.Dispose(); } catch { } try { _keepaliveTimer?.Change(Timeout.Infinite, Timeout.Infinite); _keepaliveTimer?.Dispose(); } catch { } _pollTimer = null; _keepaliveTimer = null; }
    /// <summary>
    /// Post does not wait for the action to run; exceptions thrown inside the action, and by Post
    /// itself, are swallowed.
    /// </summary>
    private void RunOnUi(Action a) { try { _ui.Post(_ => { try { a(); } catch { } }, null); } catch { } }

    /// <summary>
    /// Stops the timers first, then cancels the token so in-flight fetches end as cancelled. The
    /// tray, menu and blink timer are disposed by a posted UI-thread action; the rest is disposed
    /// right away on the calling thread.
    /// </summary>
    public void Dispose()
    {
        if (Interlocked.Exchange(ref _disposed, 1) != 0) return;
        StopTimers();
        try { _cts.Cancel(); } catch { }
        RunOnUi(() =>
        {
            try { _blinkTimer.Stop(); _blinkTimer.Dispose(); } catch { }
            try { _tray.Visible = false; _tray.Dispose(); } catch { }
            try { _menu.Dispose(); } catch { }
        });
        try { _icons.Dispose(); } catch { }
        try { _pollGate.Dispose(); } catch { }
        try { _http.Dispose(); } catch { }
        try { _cts.Dispose(); } catch { }
    }
}

internal static class StringExt
{
    /// <summary>
    /// Returns "" for a null or empty string or when max is 0 or less; otherwise it returns at most
    /// the first max characters, so "abcdef".Truncate(4) gives "abcd".
    /// </summary>
    public static string Truncate(this string s, int max)
        => string.IsNullOrEmpty(s) || max <= 0 ? "" : s.Length <= max ? s : s[..max];
}
