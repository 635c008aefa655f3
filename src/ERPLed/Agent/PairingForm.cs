/*
 * Shows a fixed-size settings dialog that edits an AgentConfig and hands the real work to TrayApp:
 * pairing goes through TrayApp.PairAsync and saving goes through TrayApp.SaveConfig. The
 * constructor must build the controls first, then fill them from the passed config, then list
 * busy-light devices, because each step writes into controls the step before created. The _devices
 * list and the device combo box are offset by one, since combo entry zero is always the no-device
 * choice. Messages from validation, pairing and saving all land in one result label, whose colour
 * marks success or failure.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Windows.Forms;

namespace ERPLed.Agent;

internal sealed class PairingForm : System.Windows.Forms.Form
{
    private readonly AgentConfig _cfg;
    private readonly TrayApp _app;

    private readonly System.Windows.Forms.TextBox _tbServer = new();
    private readonly System.Windows.Forms.TextBox _tbName = new();
    private readonly System.Windows.Forms.TextBox _tbCode = new();
    private readonly CheckBox _cbAutostart = new();
    private readonly ComboBox _cbDevice = new();
    private readonly Button _btnRefreshDevices = new();
    private readonly NumericUpDown _numPoll = new();
    private readonly Button _btnPair = new();
    private readonly Button _btnSave = new();
    private readonly Button _btnClose = new();
    private readonly System.Windows.Forms.Label _lblResult = new();

    /// <summary>
    /// Devices found by the latest refresh. Combo index i+1 maps to _devices[i], and OnSaveClick
    /// reads the path from here, so this list must stay in step with the combo items.
    /// </summary>
    private List<BusylightController.HidDeviceInfo> _devices = new();

    public PairingForm(AgentConfig cfg, TrayApp app)
    {
        _cfg = cfg;
        _app = app;

        Text = "ERP LED – Verbindung & Einstellungen";
        StartPosition = System.Windows.Forms.FormStartPosition.CenterScreen;
        FormBorderStyle = System.Windows.Forms.FormBorderStyle.FixedDialog;
        MaximizeBox = false;
        MinimizeBox = false;
        ShowInTaskbar = true;
        Font = UiTheme.FontRegular(9.75f);
        BackColor = UiTheme.WindowBack;
        ClientSize = new System.Drawing.Size(560, 540);
        Icon = IconUtil.GetAppIconOrFallback();

        // BuildUi must run first because it sets the 1–60 range on _numPoll that LoadValues relies
        // on, and it creates every control the later calls fill.
        BuildUi();
        LoadValues();
        RefreshDevices();
    }

    private void BuildUi()
    {
        System.Windows.Forms.Panel shell = new()
        {
            Left = 18,
            Top = 18,
            Width = ClientSize.Width - 36,
            Height = ClientSize.Height - 36,
            BackColor = UiTheme.CardBack,
            BorderStyle = System.Windows.Forms.BorderStyle.FixedSingle,
        };
        Controls.Add(shell);

        // Header
        System.Windows.Forms.Panel header = new()
        {
            Left = 0,
            Top = 0,
            Width = shell.Width,
            Height = 72,
            BackColor = UiTheme.HeaderBack,
        };
        shell.Controls.Add(header);

        header.Controls.Add(new System.Windows.Forms.Label
        {
            Text = "ERP LED",
            AutoSize = true,
            Left = 22,
            Top = 14,
            Font = UiTheme.FontBold(15),
            ForeColor = System.Drawing.Color.White,
        });
        header.Controls.Add(new System.Windows.Forms.Label
        {
            Text = "Server-Verbindung, Pairing und Gerätezuweisung.",
            AutoSize = true,
            Left = 24,
            Top = 44,
            Font = UiTheme.FontRegular(9),
            ForeColor = System.Drawing.Color.FromArgb(200, 225, 255),
        });

        // Rows are placed by a running offset, and inputs sit 3 px above their label so the text
        // lines up. With the 560 px client width the shell is 524 px wide, so fieldW = 524 − 155 −
        // 44 = 325. Fields then span x 177 to 502, which leaves a 22 px right margin that mirrors
        // the labels' left margin.
        int top = header.Bottom + 22;
        int labelW = 155;
        int fieldW = shell.Width - labelW - 44;

        shell.Controls.Add(MakeLabel("Server-URL:", labelW, top));
        _tbServer.Left = labelW + 22; _tbServer.Top = top - 3; _tbServer.Width = fieldW;
        _tbServer.BorderStyle = System.Windows.Forms.BorderStyle.FixedSingle;
        _tbServer.Font = UiTheme.FontRegular(9.75f);
        shell.Controls.Add(_tbServer);
        top += 34;

        shell.Controls.Add(MakeLabel("Agent-Name:", labelW, top));
        _tbName.Left = labelW + 22; _tbName.Top = top - 3; _tbName.Width = fieldW;
        _tbName.BorderStyle = System.Windows.Forms.BorderStyle.FixedSingle;
        _tbName.Font = UiTheme.FontRegular(9.75f);
        shell.Controls.Add(_tbName);
        top += 34;

        System.Windows.Forms.Label lblCode = new()
        {
            Text = "Pairing-Code:",
            AutoSize = true,
            Left = 22, Top = top,
            ForeColor = UiTheme.LabelText,
            Font = UiTheme.FontRegular(9.75f),
        };
        shell.Controls.Add(lblCode);
        _tbCode.Left = labelW + 22; _tbCode.Top = top - 3; _tbCode.Width = fieldW;
        _tbCode.BorderStyle = System.Windows.Forms.BorderStyle.FixedSingle;
        _tbCode.Font = UiTheme.FontRegular(9.75f);
        shell.Controls.Add(_tbCode);
        top += 34;

        _btnPair.Left = labelW + 22;
        _btnPair.Top = top;
        _btnPair.Width = 150;
        _btnPair.Height = 32;
        _btnPair.Text = "Verbinden / Pairing";
        _btnPair.FlatStyle = System.Windows.Forms.FlatStyle.Flat;
        _btnPair.BackColor = UiTheme.AccentBlue;
        _btnPair.ForeColor = System.Drawing.Color.White;
        _btnPair.FlatAppearance.BorderSize = 0;
        _btnPair.Font = UiTheme.FontRegular(9.5f);
        _btnPair.Click += OnPairClick;
        shell.Controls.Add(_btnPair);
        top += 46;

        _lblResult.Left = 22; _lblResult.Top = top;
        _lblResult.Width = shell.Width - 44;
        _lblResult.Height = 22;
        _lblResult.Font = UiTheme.FontRegular(9.25f);
        _lblResult.ForeColor = UiTheme.TextMuted;
        shell.Controls.Add(_lblResult);
        top += 30;

        // Divider
        System.Windows.Forms.Panel divider = new()
        {
            Left = 22, Top = top,
            Width = shell.Width - 44,
            Height = 1,
            BackColor = UiTheme.Border,
        };
        shell.Controls.Add(divider);
        top += 16;

        // Busylight device picker
        shell.Controls.Add(MakeLabel("Busylight-Gerät:", labelW, top));
        _cbDevice.Left = labelW + 22; _cbDevice.Top = top - 3;
        // Narrowed by 90 px to make room for the refresh button. The combo spans 177 to 412, and
        // the button runs from 420 to 498, inside the 502 px field edge.
        _cbDevice.Width = fieldW - 90; _cbDevice.Height = 24;
        _cbDevice.DropDownStyle = System.Windows.Forms.ComboBoxStyle.DropDownList;
        _cbDevice.Font = UiTheme.FontRegular(9.5f);
        shell.Controls.Add(_cbDevice);

        _btnRefreshDevices.Left = _cbDevice.Right + 8;
        _btnRefreshDevices.Top = top - 3;
        _btnRefreshDevices.Width = 78; _btnRefreshDevices.Height = 24;
        _btnRefreshDevices.Text = "Suchen";
        _btnRefreshDevices.FlatStyle = System.Windows.Forms.FlatStyle.Flat;
        _btnRefreshDevices.BackColor = System.Drawing.Color.FromArgb(230, 235, 245);
        _btnRefreshDevices.ForeColor = UiTheme.Text;
        _btnRefreshDevices.FlatAppearance.BorderColor = UiTheme.Border;
        _btnRefreshDevices.Font = UiTheme.FontRegular(9f);
        _btnRefreshDevices.Click += (_, __) => RefreshDevices();
        shell.Controls.Add(_btnRefreshDevices);
        top += 34;

        // Poll interval
        shell.Controls.Add(MakeLabel("Poll-Intervall (Sek.):", labelW, top));
        _numPoll.Left = labelW + 22; _numPoll.Top = top - 3;
        _numPoll.Width = 70;
        _numPoll.Minimum = 1; _numPoll.Maximum = 60;
        _numPoll.Font = UiTheme.FontRegular(9.75f);
        shell.Controls.Add(_numPoll);
        top += 34;

        // Autostart
        _cbAutostart.Left = labelW + 22; _cbAutostart.Top = top;
        _cbAutostart.Text = "Mit Windows starten";
        _cbAutostart.AutoSize = true;
        _cbAutostart.Font = UiTheme.FontRegular(9.75f);
        _cbAutostart.ForeColor = UiTheme.Text;
        shell.Controls.Add(_cbAutostart);
        top += 34;

        // Divider 2
        System.Windows.Forms.Panel divider2 = new()
        {
            Left = 22, Top = top,
            Width = shell.Width - 44,
            Height = 1,
            BackColor = UiTheme.Border,
        };
        shell.Controls.Add(divider2);
        top += 16;

        // Buttons
        _btnSave.Left = labelW + 22; _btnSave.Top = top;
        _btnSave.Width = 110; _btnSave.Height = 32;
        _btnSave.Text = "Speichern";
        _btnSave.FlatStyle = System.Windows.Forms.FlatStyle.Flat;
        _btnSave.BackColor = UiTheme.Success;
        _btnSave.ForeColor = System.Drawing.Color.White;
        _btnSave.FlatAppearance.BorderSize = 0;
        _btnSave.Font = UiTheme.FontRegular(9.5f);
        _btnSave.Click += OnSaveClick;
        shell.Controls.Add(_btnSave);

        _btnClose.Left = _btnSave.Right + 10; _btnClose.Top = top;
        _btnClose.Width = 90; _btnClose.Height = 32;
        _btnClose.Text = "Schließen";
        _btnClose.FlatStyle = System.Windows.Forms.FlatStyle.Flat;
        _btnClose.BackColor = System.Drawing.Color.FromArgb(230, 235, 245);
        _btnClose.ForeColor = UiTheme.Text;
        _btnClose.FlatAppearance.BorderColor = UiTheme.Border;
        _btnClose.Font = UiTheme.FontRegular(9.5f);
        _btnClose.Click += (_, __) => Close();
        shell.Controls.Add(_btnClose);
    }

    /// <summary>
    /// Fixed-width labels with middle-left text keep every input column aligned at labelW + 22,
    /// whereas the pairing-code label is auto-sized.
    /// </summary>
    private static System.Windows.Forms.Label MakeLabel(string text, int width, int top) =>
        new()
        {
            Text = text,
            Width = width,
            Left = 22,
            Top = top,
            AutoSize = false,
            TextAlign = System.Drawing.ContentAlignment.MiddleLeft,
            Font = UiTheme.FontRegular(9.75f),
            ForeColor = UiTheme.LabelText,
        };

    private void LoadValues()
    {
        _tbServer.Text = _cfg.ServerUrl;
        _tbName.Text = _cfg.AgentName;
        // Clamped because NumericUpDown throws when given a value outside its Minimum and Maximum.
        // A stored 0 becomes 1 and a stored 120 becomes 60.
        _numPoll.Value = Math.Max(1, Math.Min(60, _cfg.PollIntervalSeconds));
        _cbAutostart.Checked = _cfg.AutoStartWithWindows;

        // A non-blank token is taken as an existing pairing. The message shows the stored URL, not
        // anything typed into the dialog.
        if (!string.IsNullOrWhiteSpace(_cfg.Token))
        {
            _lblResult.Text = "✓ Bereits verbunden mit " + _cfg.ServerUrl;
        }
    }

    private void RefreshDevices()
    {
        _btnRefreshDevices.Enabled = false;
        _cbDevice.Items.Clear();
        // Index zero is always this placeholder, so device entries start at one.
        _cbDevice.Items.Add("(kein Gerät)");

        _devices = BusylightController.EnumerateKuando();
        foreach (var d in _devices)
            _cbDevice.Items.Add(d.DisplayName + (d.Manufacturer.Length > 0 ? $"  [{d.Manufacturer}]" : ""));

        // A saved path selects its matching device, compared case-insensitively, so a match at
        // _devices[2] selects index 3. A saved path that is no longer present falls back to the
        // placeholder. With no saved path, the first device found is preselected.
        int selectedIdx = 0;
        if (!string.IsNullOrEmpty(_cfg.BusylightDevicePath))
        {
            int found = _devices.FindIndex(d => d.Path.Equals(_cfg.BusylightDevicePath, StringComparison.OrdinalIgnoreCase));
            if (found >= 0) selectedIdx = found + 1;
        }
        else if (_devices.Count > 0)
        {
            selectedIdx = 1; // first Kuando device
        }
        _cbDevice.SelectedIndex = selectedIdx;

        _btnRefreshDevices.Enabled = true;
    }

    /// <summary>
    /// Checks that all three fields are filled, then awaits TrayApp.PairAsync with trimmed values
    /// and shows its message prefixed by a check mark or a cross. The pair button stays disabled
    /// while waiting so a second click cannot send the same code again.
    /// </summary>
    private async void OnPairClick(object? sender, EventArgs e)
    {
        if (string.IsNullOrWhiteSpace(_tbServer.Text) ||
            string.IsNullOrWhiteSpace(_tbName.Text) ||
            string.IsNullOrWhiteSpace(_tbCode.Text))
        {
            ShowResult("Server-URL, Agent-Name und Pairing-Code müssen ausgefüllt sein.", false);
            return;
        }

        _btnPair.Enabled = false;
        _lblResult.Text = "Verbinde...";
        _lblResult.ForeColor = UiTheme.TextMuted;

        var (ok, msg) = await _app.PairAsync(_tbServer.Text.Trim(), _tbName.Text.Trim(), _tbCode.Text.Trim());
        ShowResult(ok ? "✓ " + msg : "✗ " + msg, ok);
        _btnPair.Enabled = true;
    }

    private void OnSaveClick(object? sender, EventArgs e)
    {
        // Starts from AgentConfig.Load() rather than _cfg, so settings this form does not edit
        // come from that freshly loaded copy instead of the snapshot passed to the constructor.
        var cfg = AgentConfig.Load();
        cfg.ServerUrl = _tbServer.Text.Trim();
        cfg.AgentName = _tbName.Text.Trim();
        cfg.AutoStartWithWindows = _cbAutostart.Checked;
        cfg.PollIntervalSeconds = (int)_numPoll.Value;

        // Subtracting one undoes the placeholder offset. Index 0 gives −1 and stores an empty
        // path, meaning no device. The bounds check also covers a combo with no selection, where
        // −1 becomes −2.
        int devIdx = _cbDevice.SelectedIndex - 1;
        cfg.BusylightDevicePath = devIdx >= 0 && devIdx < _devices.Count ? _devices[devIdx].Path : "";

        _app.SaveConfig(cfg);
        ShowResult("✓ Einstellungen gespeichert.", true);
    }

    /// <summary>
    /// Used by validation, pairing and saving alike: success colours the text green and failure
    /// colours it red.
    /// </summary>
    private void ShowResult(string msg, bool ok)
    {
        _lblResult.Text = msg;
        _lblResult.ForeColor = ok ? UiTheme.Success : UiTheme.Danger;
    }
}
