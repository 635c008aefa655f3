/*
 * Shows the light test window: lists every HID device that BusylightController finds, with its
 * name, manufacturer, VID:PID, whether it could be opened and whether it is a Kuando light, and
 * sends steady red, green and blue, a fast blink or off to the chosen one. The result line says
 * whether the send worked. "Suchen" lists the devices again.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Windows.Forms;

namespace ERPLed.Agent;

/// <summary>
/// Rows of _lvDevices and entries of _devices are filled together in the same order, so the
/// selected row index picks its device record in Send.
/// </summary>
internal sealed class BusyLightForm : Form
{
    private readonly ListView _lvDevices = new();
    private readonly Label _lblResult = new();
    private List<BusylightController.HidDeviceInfo> _devices = new();

    public BusyLightForm()
    {
        Text = "ERP LED – Busylight testen";
        StartPosition = FormStartPosition.CenterScreen;
        FormBorderStyle = FormBorderStyle.FixedDialog;
        MaximizeBox = false;
        MinimizeBox = false;
        Font = UiTheme.FontRegular(9.75f);
        BackColor = UiTheme.WindowBack;
        ClientSize = new Size(640, 430);
        Icon = IconUtil.GetAppIconOrFallback();

        BuildUi();
        // Devices are listed once on opening, so the window shows them before any click on Suchen.
        RefreshDevices();
    }

    private void BuildUi()
    {
        // Sized from ClientSize, which the constructor sets before calling BuildUi, leaving an
        // 18-pixel margin: 640 by 430 gives a 604 by 394 card.
        Panel shell = new()
        {
            Left = 18, Top = 18,
            Width = ClientSize.Width - 36, Height = ClientSize.Height - 36,
            BackColor = UiTheme.CardBack,
            BorderStyle = BorderStyle.FixedSingle,
        };
        Controls.Add(shell);

        Panel header = new() { Left = 0, Top = 0, Width = shell.Width, Height = 72, BackColor = UiTheme.HeaderBack };
        shell.Controls.Add(header);
        header.Controls.Add(new Label
        {
            Text = "Busylight testen", AutoSize = true, Left = 22, Top = 14,
            Font = UiTheme.FontBold(15), ForeColor = Color.White,
        });
        header.Controls.Add(new Label
        {
            Text = "HID-Geräte suchen und Testfarben senden.", AutoSize = true, Left = 24, Top = 44,
            Font = UiTheme.FontRegular(9), ForeColor = Color.FromArgb(200, 225, 255),
        });

        // The list starts 18 pixels under the 72-pixel header, at 90, and is 604 - 44 = 560 wide,
        // room for the five columns of 550 in all.
        _lvDevices.Left = 22; _lvDevices.Top = header.Bottom + 18;
        _lvDevices.Width = shell.Width - 44; _lvDevices.Height = 170;
        _lvDevices.View = View.Details;
        _lvDevices.FullRowSelect = true;
        _lvDevices.HideSelection = false;
        _lvDevices.MultiSelect = false;
        _lvDevices.Font = UiTheme.FontRegular(9.25f);
        _lvDevices.Columns.Add("Gerät", 190);
        _lvDevices.Columns.Add("Hersteller", 130);
        _lvDevices.Columns.Add("VID:PID", 90);
        _lvDevices.Columns.Add("Zugriff", 70);
        _lvDevices.Columns.Add("Kuando", 70);
        shell.Controls.Add(_lvDevices);

        // The button row starts 16 pixels under the list, at 90 + 170 + 16 = 276.
        int top = _lvDevices.Bottom + 16, left = 22;
        // Moves left past each new button plus an 8-pixel gap, so the five buttons land at 22,
        // 116, 210, 304 and 398; the button text is also the label in Send's result line.
        void AddButton(string text, Color back, Func<string, bool> send)
        {
            var btn = MakeButton(text, back, left, top);
            btn.Click += (_, __) => Send(text, send);
            shell.Controls.Add(btn);
            left = btn.Right + 8;
        }
        // Each delegate takes only the device path; colours are given on the 0-255 scale, which
        // the controller turns into level 100 for 255.
        AddButton("Rot", UiTheme.Danger, p => BusylightController.SendColor(p, 255, 0, 0));
        AddButton("Grün", UiTheme.Success, p => BusylightController.SendColor(p, 0, 255, 0));
        AddButton("Blau", UiTheme.AccentBlue, p => BusylightController.SendColor(p, 0, 0, 255));
        // Red with both timing bytes at 0x10, the fast blink.
        AddButton("Blinken", UiTheme.Danger, p => BusylightController.SendColorBlink(p, 255, 0, 0,
            BusylightController.BlinkFastOn, BusylightController.BlinkFastOff));
        AddButton("Aus", UiTheme.TextMuted, BusylightController.SendOff);

        // Right-aligned on the same row at 604 - 22 - 86 = 496, 12 pixels past the last colour
        // button, which ends at 484.
        var btnRefresh = MakeButton("Suchen", Color.FromArgb(230, 235, 245), shell.Width - 22 - 86, top);
        btnRefresh.ForeColor = UiTheme.Text;
        // MakeButton sets a zero border; this light-coloured button gets a one-pixel border back
        // against the card.
        btnRefresh.FlatAppearance.BorderSize = 1;
        btnRefresh.FlatAppearance.BorderColor = UiTheme.Border;
        btnRefresh.Click += (_, __) => RefreshDevices();
        shell.Controls.Add(btnRefresh);

        _lblResult.Left = 22; _lblResult.Top = top + 46;
        _lblResult.Width = shell.Width - 44; _lblResult.Height = 22;
        _lblResult.Font = UiTheme.FontRegular(9.25f);
        _lblResult.ForeColor = UiTheme.TextMuted;
        shell.Controls.Add(_lblResult);
    }

    private static Button MakeButton(string text, Color back, int left, int top)
    {
        var btn = new Button
        {
            Text = text, Left = left, Top = top, Width = 86, Height = 32,
            FlatStyle = FlatStyle.Flat, BackColor = back, ForeColor = Color.White,
            Font = UiTheme.FontRegular(9.5f),
        };
        btn.FlatAppearance.BorderSize = 0;
        return btn;
    }

    /// <summary>
    /// Lists every device found and preselects the first Kuando light, else the first device.
    /// </summary>
    private void RefreshDevices()
    {
        // All HID devices, not only Kuando lights, so other vendors and devices that could not be
        // opened are listed too.
        _devices = BusylightController.EnumerateAll();
        // Cleared first so that row order matches _devices one to one.
        _lvDevices.Items.Clear();
        foreach (var d in _devices)
            _lvDevices.Items.Add(new ListViewItem(new[]
            {
                d.DisplayName, d.Manufacturer, $"{d.Vid:X4}:{d.Pid:X4}",
                d.Accessible ? "ja" : "nein", d.IsKuando ? "ja" : "nein",
            }));

        // FindIndex gives -1 when no Kuando light is present; the first device is then chosen, and
        // an empty list selects nothing. An unopenable device first and a Kuando light second
        // selects index 1.
        int idx = _devices.FindIndex(d => d.IsKuando);
        if (idx < 0 && _devices.Count > 0) idx = 0;
        if (idx >= 0) _lvDevices.Items[idx].Selected = true;
        ShowResult($"{_devices.Count} HID-Gerät(e) gefunden.", null);
    }

    private void Send(string what, Func<string, bool> send)
    {
        if (_lvDevices.SelectedIndices.Count == 0)
        {
            ShowResult("Bitte zuerst ein Gerät auswählen.", false);
            return;
        }
        // MultiSelect is off, so at most one index is selected.
        var device = _devices[_lvDevices.SelectedIndices[0]];
        // Success names the device by DisplayName, failure by its path, the value that was opened.
        if (send(device.Path))
            ShowResult($"✓ {what} an {device.DisplayName} gesendet.", true);
        else
            ShowResult($"✗ {what} konnte nicht an {device.Path} gesendet werden.", false);
    }

    private void ShowResult(string msg, bool? ok)
    {
        _lblResult.Text = msg;
        // null gives muted text, true the success colour and false the danger colour.
        _lblResult.ForeColor = ok == null ? UiTheme.TextMuted : ok.Value ? UiTheme.Success : UiTheme.Danger;
    }
}
