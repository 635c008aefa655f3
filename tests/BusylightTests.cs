/*
 * The light through the HID stand-in: the reports themselves, the settings dialog's device list
 * and saving, the light test window and the keepalive.
 */
using System.IO;

namespace ERPLed.Tests;

/// <summary>
/// Each test presents devices through BUSYLIGHT_DEVICES via Devices and reads back the reports
/// written to the returned files.
/// </summary>
public class BusylightTests : AgentTest
{
    /// <summary>
    /// Fields are vendor ID, product ID, path, product string and manufacturer; 0x27BB with 0x3BCD
    /// passes IsKuando.
    /// </summary>
    private const string Kuando = "27BB,3BCD,{path},Busylight Omega,Kuando";

    [Fact]
    public void ReportsCarryScaledColourTimingFooterAndChecksum()
    {
        var light = Devices(Kuando)[0];

        // 255, 128 and 2 scale to 0x64, 0x32 and 0x00 with steady timing FF 00; the checksum is 17
        // + 255 + 100 + 50 + 255 = 677 plus the footer's 858, 1535 = 0x05FF.
        Assert.True(BusylightController.SendColor(light, 255, 128, 2));
        // SpeedToTiming(5) is 8 + 600 / 9 = 74 = 0x4A for both times and blue 255 becomes 0x64,
        // giving checksum 520 + 858 = 1378 = 0x0562.
        Assert.True(BusylightController.SendColorBlink(light, 0, 0, 255,
            BusylightController.SpeedToTiming(5), BusylightController.SpeedToTiming(5)));
        Assert.True(BusylightController.SendOff(light));
        Assert.True(BusylightController.SendKeepalive(light));

        // Report pads the head to 114 hex digits, 57 bytes, so with six footer bytes and two
        // checksum bytes each line is one 65-byte packet.
        Assert.Equal(new[]
        {
            Report("0011FF643200FF00", "05FF"),
            Report("0011FF0000644A4A", "0562"),
            Report("0011FF000000FF00", "0569"),
            Report("008F", "03E9"),
        }, Reports(light));
        // Speeds are clamped, so 0 matches 1 and 20 gives the fastest value 8.
        Assert.Equal(BusylightController.SpeedToTiming(1), BusylightController.SpeedToTiming(0));
        Assert.Equal(8, BusylightController.SpeedToTiming(20));
        // A path not among the presented devices cannot be opened, so the send returns false.
        Assert.False(BusylightController.SendOff(Path.Combine(Dir, "not-listed")));
    }

    [Fact]
    public void SettingsDialogListsOnlyKuandoLightsAndPreselects()
    {
        // Only the first two entries are openable Kuando lights: the third has another vendor, the
        // fourth an unknown product ID, and the fifth a path with no file, which reads as
        // inaccessible with zero IDs.
        var dev = Devices(Kuando, "27BB,3BCA,{path},Busylight Alpha", "046D,3BCD,{path},Maus,Logitech",
            "27BB,1234,{path},Unbekannt", "27BB,3BCC,{path}-missing,Weg");
        var app = NewApp();
        // Index 0 is (kein Gerät), so with no saved path the first Kuando light, index 1, is
        // preselected.
        Assert.Equal(1, Get<ComboBox>(Open<PairingForm>(app, "_miPair", "_pairingForm"), "_cbDevice").SelectedIndex);

        var form = Own(new PairingForm(new AgentConfig { BusylightDevicePath = dev[1] }, app));
        form.Show();
        var combo = Get<ComboBox>(form, "_cbDevice");
        Assert.Equal(new[] { "(kein Gerät)", "Busylight Omega  [Kuando]", "Busylight Alpha" }, combo.Items.Cast<string>());
        Assert.Equal(2, combo.SelectedIndex);

        // Once the list shrinks to Omega, the saved Alpha path is gone and the selection falls
        // back to (kein Gerät), not to Omega.
        Devices(Kuando);
        Get<Button>(form, "_btnRefreshDevices").PerformClick();
        Assert.Equal(new[] { "(kein Gerät)", "Busylight Omega  [Kuando]" }, combo.Items.Cast<string>());
        Assert.Equal(0, combo.SelectedIndex);
    }

    [Fact]
    public void SaveStoresTheSettingsAndASecondOpenShowsThem()
    {
        var light = Devices(Kuando)[0];
        var app = NewApp();
        var form = Open<PairingForm>(app, "_miPair", "_pairingForm");
        Get<TextBox>(form, "_tbServer").Text = " http://erp.example ";
        Get<TextBox>(form, "_tbName").Text = "Empfang";
        Get<NumericUpDown>(form, "_numPoll").Value = 12;
        Get<CheckBox>(form, "_cbAutostart").Checked = true;

        Get<Button>(form, "_btnSave").PerformClick();

        Assert.Equal("✓ Einstellungen gespeichert.", Get<Label>(form, "_lblResult").Text);
        var cfg = AgentConfig.Load();
        Assert.Equal(("http://erp.example", "Empfang", light, 12, true),
            (cfg.ServerUrl, cfg.AgentName, cfg.BusylightDevicePath, cfg.PollIntervalSeconds, cfg.AutoStartWithWindows));
        Assert.NotNull(RunEntry());

        form.Close();
        var again = Open<PairingForm>(app, "_miPair", "_pairingForm");
        Assert.Equal("http://erp.example", Get<TextBox>(again, "_tbServer").Text);
        Assert.Equal(12, Get<NumericUpDown>(again, "_numPoll").Value);
        Assert.True(Get<CheckBox>(again, "_cbAutostart").Checked);
        // Choosing (kein Gerät) saves an empty path, and unchecking autostart removes the Run
        // entry.
        Get<ComboBox>(again, "_cbDevice").SelectedIndex = 0;
        Get<CheckBox>(again, "_cbAutostart").Checked = false;
        Get<Button>(again, "_btnSave").PerformClick();
        Assert.Equal("", AgentConfig.Load().BusylightDevicePath);
        Assert.Null(RunEntry());
    }

    [Fact]
    public void TestWindowSendsToTheChosenLightAndSaysWhetherItWorked()
    {
        // The first device's file is missing, so it is listed as (kein Zugriff) and the
        // preselection skips it for the Kuando light in row 1.
        var dev = Devices("046D,C52B,{path}-missing,Maus", Kuando);
        var form = Open<BusyLightForm>(NewApp(), "_miBusylight", "_busylightForm");
        var list = Get<ListView>(form, "_lvDevices");
        var result = Get<Label>(form, "_lblResult");
        // Searches nested controls, since the buttons sit inside the shell panel rather than on
        // the form.
        void Click(string text) => Controls(form).OfType<Button>().Single(b => b.Text == text).PerformClick();

        Assert.Equal(new[] { "(kein Zugriff)", "Busylight Omega" }, list.Items.Cast<ListViewItem>().Select(i => i.Text));
        Assert.Equal(new[] { "Busylight Omega", "Kuando", "27BB:3BCD", "ja", "ja" },
            list.Items[1].SubItems.Cast<ListViewItem.ListViewSubItem>().Select(s => s.Text));
        Assert.True(list.Items[1].Selected);

        // First eight bytes per click: level 100 on one channel for Rot, Grün and Blau with steady
        // FF 00, red with 10 10 for Blinken, all zero for Aus.
        foreach (var text in new[] { "Rot", "Grün", "Blau", "Blinken", "Aus" }) Click(text);
        Assert.Equal(new[] { "0011FF640000FF00", "0011FF006400FF00", "0011FF000064FF00", "0011FF6400001010", "0011FF000000FF00" },
            Reports(dev[1]).Select(r => r.Substring(0, 16)));
        Assert.StartsWith("✓ Aus", result.Text);

        list.Items[0].Selected = true;
        Click("Rot");
        Assert.StartsWith("✗ Rot konnte nicht", result.Text);
    }

    [Fact]
    public void KeepaliveReachesTheSavedLightWhilePolling()
    {
        var light = Devices(Kuando)[0];
        using var server = new FakeServer(200, "{\"ok\":true,\"color\":null}");
        new AgentConfig { ServerUrl = server.Url, Token = "t", BusylightDevicePath = light, PollIntervalSeconds = 60 }.Save();

        var app = NewApp();
        // A null colour is expected to switch the light off, so the first report is the off packet
        // with checksum 0569.
        Pump(() => Reports(light).Length == 1, 3000);
        Assert.Equal(Report("0011FF000000FF00", "0569"), Reports(light).Single());

        // The second report, awaited up to nine seconds, is the keepalive, 0x8F with checksum
        // 03E9.
        Pump(() => Reports(light).Length == 2, 9000);
        Assert.Equal(Report("008F", "03E9"), Reports(light).Last());
    }

    private static IEnumerable<Control> Controls(Control c) =>
        c.Controls.Cast<Control>().SelectMany(child => Controls(child).Prepend(child));
}
