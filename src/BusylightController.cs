/*
 * Finds HID devices through SetupAPI, reads each device's vendor ID, product ID and strings, and
 * writes fixed-size output reports to the devices that match a known vendor and product list.
 * EnumerateAll walks the present HID interfaces and opens each path read-only in ReadDevice, which
 * builds one record per path; EnumerateKuando filters that list. The Send methods turn a colour
 * and its timing into a 65-byte packet and add the shared footer and checksum. WriteToDevice then
 * opens the path again, writes once and closes it. No handle or state is kept between calls, so
 * each send needs only the device path.
 */
using Microsoft.Win32.SafeHandles;
using System.Runtime.InteropServices;

internal static class BusylightController
{
    private const uint DIGCF_PRESENT = 0x00000002;
    private const uint DIGCF_DEVICEINTERFACE = 0x00000010;
    private const uint GENERIC_READ = 0x80000000;
    private const uint GENERIC_WRITE = 0x40000000;
    private const uint FILE_SHARE_READ = 1;
    private const uint FILE_SHARE_WRITE = 2;
    private const uint OPEN_EXISTING = 3;

    // --- P/Invoke ---
    [DllImport("hid.dll", EntryPoint = "HidD_GetHidGuid")]
    private static extern void HidD_GetHidGuid(out Guid g);

    [DllImport("hid.dll", EntryPoint = "HidD_GetAttributes")]
    private static extern bool HidD_GetAttributes(SafeFileHandle dev, ref HiddAttributes a);

    [DllImport("hid.dll", EntryPoint = "HidD_GetManufacturerString", CharSet = CharSet.Unicode)]
    private static extern bool HidD_GetManufacturerString(SafeFileHandle dev, char[] buf, uint len);

    [DllImport("hid.dll", EntryPoint = "HidD_GetProductString", CharSet = CharSet.Unicode)]
    private static extern bool HidD_GetProductString(SafeFileHandle dev, char[] buf, uint len);

    [DllImport("setupapi.dll", EntryPoint = "SetupDiGetClassDevs", SetLastError = true)]
    private static extern nint SetupDiGetClassDevs(ref Guid cls, nint enumerator, nint parent, uint flags);

    [DllImport("setupapi.dll", EntryPoint = "SetupDiEnumDeviceInterfaces", SetLastError = true)]
    private static extern bool SetupDiEnumDeviceInterfaces(nint devSet, nint devInfo,
        ref Guid cls, uint idx, ref SpDevIfaceData data);

    [DllImport("setupapi.dll", EntryPoint = "SetupDiGetDeviceInterfaceDetail",
        CharSet = CharSet.Unicode, SetLastError = true)]
    private static extern bool SetupDiGetDeviceInterfaceDetail(nint devSet, ref SpDevIfaceData iface,
        nint detail, uint detailSize, out uint needed, nint devInfo);

    [DllImport("setupapi.dll", EntryPoint = "SetupDiDestroyDeviceInfoList")]
    private static extern bool SetupDiDestroyDeviceInfoList(nint devSet);

    [DllImport("kernel32.dll", EntryPoint = "CreateFile", CharSet = CharSet.Unicode, SetLastError = true)]
    private static extern SafeFileHandle CreateFile(string path, uint access, uint share,
        nint sec, uint disposition, uint flags, nint tmpl);

    [DllImport("kernel32.dll", EntryPoint = "WriteFile", SetLastError = true)]
    private static extern bool WriteFile(SafeFileHandle h, byte[] buf, uint count,
        out uint written, nint overlapped);

    [StructLayout(LayoutKind.Sequential)]
    private struct HiddAttributes { public uint Size; public ushort VendorID, ProductID, VersionNumber; }

    [StructLayout(LayoutKind.Sequential)]
    private struct SpDevIfaceData { public uint cbSize; public Guid InterfaceClassGuid; public uint Flags; public nint Reserved; }

    // --- Bekannte Kuando/Plenom-PIDs ---
    public static readonly HashSet<ushort> KuandoPids = new()
    {
        0x3BCA,
        0x3BCB,
        0x3BCC,
        0x3BCD,
        0x3BCE,
        0x3BCF,
	};

    public const ushort KUANDO_VID = 0x27BB;

    /// <summary>
    /// True only when both IDs match, so a known product ID under another vendor is rejected.
    /// </summary>
    public static bool IsKuando(ushort vid, ushort pid) =>
        vid == KUANDO_VID && KuandoPids.Contains(pid);

    /// <summary>
    /// A device that could not be opened appears with Accessible false, zero IDs and a placeholder
    /// product text, so IsKuando is always false for it.
    /// </summary>
    public record HidDeviceInfo(ushort Vid, ushort Pid, string Manufacturer, string Product,
                                string Path, bool Accessible)
    {
        public bool IsKuando => BusylightController.IsKuando(Vid, Pid);
        /// <summary>
        /// Falls back to the interface path when the product string is null, empty or whitespace,
        /// so every enumerated entry has a non-empty label.
        /// </summary>
        public string DisplayName => !string.IsNullOrWhiteSpace(Product) ? Product : Path;
    }

    // --- Enumeration ---
    public static List<HidDeviceInfo> EnumerateAll()
    {
        var result = new List<HidDeviceInfo>();

        HidD_GetHidGuid(out var hidGuid);
        const uint DIGCF_ALL = DIGCF_PRESENT | DIGCF_DEVICEINTERFACE;
        // Asks only for present devices that expose the HID interface class. A zero or -1 handle
        // means the set could not be built, and an empty list is returned.
        nint devSet = SetupDiGetClassDevs(ref hidGuid, IntPtr.Zero, IntPtr.Zero, DIGCF_ALL);
        if (devSet == IntPtr.Zero || devSet == new IntPtr(-1)) return result;

        try
        {
            uint idx = 0;
            // Indices are tried in order from zero until the enumeration call fails, which ends
            // the loop whether the list is exhausted or another error occurred.
            while (true)
            {
                // cbSize must be set before each call, or the API rejects the structure.
                var ifaceData = new SpDevIfaceData { cbSize = (uint)Marshal.SizeOf<SpDevIfaceData>() };
                if (!SetupDiEnumDeviceInterfaces(devSet, IntPtr.Zero, ref hidGuid, idx++, ref ifaceData))
                    break;

                // The first call passes no buffer only to learn the required detail size in
                // needed; its failing result is expected and ignored.
                SetupDiGetDeviceInterfaceDetail(devSet, ref ifaceData, IntPtr.Zero, 0, out uint needed, IntPtr.Zero);
                if (needed == 0) continue;

                // A continue inside this try still runs the finally, so the buffer is freed on
                // every path.
                nint detail = Marshal.AllocHGlobal((int)needed);
                try
                {
                    // The size field describes the fixed part of the structure, not the allocated
                    // length, and must be in place before the second call fills the buffer.
                    Marshal.WriteInt32(detail, IntPtr.Size == 8 ? 8 : 6); // cbSize der Struktur
                    if (!SetupDiGetDeviceInterfaceDetail(devSet, ref ifaceData, detail, needed, out _, IntPtr.Zero))
                        continue;

                    // The device path starts right after the four-byte size field and is read up
                    // to its terminating null.
                    string path = Marshal.PtrToStringUni(detail + 4) ?? "";
                    if (string.IsNullOrEmpty(path)) continue;

                    // Every path found is added, including devices from other vendors and devices
                    // that could not be opened.
                    result.Add(ReadDevice(path));
                }
                finally { Marshal.FreeHGlobal(detail); }
            }
        }
        finally { SetupDiDestroyDeviceInfoList(devSet); }

        return result;
    }

    /// <summary>
    /// Runs a full enumeration on every call; results are not cached.
    /// </summary>
    public static List<HidDeviceInfo> EnumerateKuando() =>
        EnumerateAll().Where(d => d.IsKuando).ToList();

    static HidDeviceInfo ReadDevice(string path)
    {
        // Opens read-only with read and write sharing, so a device that another handle already
        // holds open can still be queried.
        var h = CreateFile(path, GENERIC_READ, FILE_SHARE_READ | FILE_SHARE_WRITE, IntPtr.Zero, OPEN_EXISTING, 0, IntPtr.Zero);
        if (h.IsInvalid)
            return new HidDeviceInfo(0, 0, "", "(kein Zugriff)", path, false);

        using (h)
        {
            var attrs = new HiddAttributes { Size = (uint)Marshal.SizeOf<HiddAttributes>() };
            HidD_GetAttributes(h, ref attrs);

            var buf = new char[256];
            // The length is given in bytes, two per UTF-16 char, so 256 chars are passed as 512.
            // The text ends at the first null, so a shorter product string drops the rest of the
            // manufacturer string left in the shared buffer; a failed call yields an empty string.
            string mfg = HidD_GetManufacturerString(h, buf, (uint)(buf.Length * 2)) ? new string(buf).Split('\0')[0] : "";
            string prod = HidD_GetProductString(h, buf, (uint)(buf.Length * 2)) ? new string(buf).Split('\0')[0] : "";

            return new HidDeviceInfo(attrs.VendorID, attrs.ProductID, mfg, prod, path, true);
        }
    }

    // --- HID-Report senden ---

    // Kuando-Protokoll (VID 0x27BB):
    // - Farbwerte pro Kanal: 0-100
    // - Timing-Bytes: 1=sehr schnell  255=sehr langsam  0=Ausschalten
    // - onTime=255, offTime=0 = Dauerlicht
    public const byte BlinkFastOn  = 0x10; // on-time ~16  = sehr schnell
    public const byte BlinkFastOff = 0x10; // off-time ~16 = sehr schnell

    /// <summary>
    /// Lays out byte 0 as the report ID, bytes 1 and 2 as a fixed header, bytes 3 to 5 as the
    /// colour levels, bytes 6 and 7 as the on and off times, and the last eight bytes as the footer
    /// and checksum.
    /// </summary>
    private static byte[] BuildPacket(byte r100, byte g100, byte b100, byte onTime = 255, byte offTime = 0)
    {
        // r100..b100: 0-100
        // onTime:  255=dauerhaft, 16=blink
        // offTime: 0=Dauerlicht, 16=Blink-Pause
        const int PacketLen = 65;
        var p = new byte[PacketLen];

        // HID-Header
        p[0] = 0x00;  // report id (muss 0 sein fuer Windows HID-Write)
        p[1] = 0x11;  // report type: 0x11 = LED
        p[2] = 0xFF;

        // LED-Daten (Offset 3-8)
        p[3] = r100;      // red
        p[4] = g100;      // green
        p[5] = b100;      // blue
        p[6] = onTime;    // onTime: 255=Dauerlicht
        p[7] = offTime;   // offTime: 0=kein Blink
        p[8] = 0x00;

        // Footer (Standard-Kuando)
        SetFooterAndChecksum(p);
        return p;
    }

    /// <summary>
    /// Blinkt Farbe r/g/b (0-255, wird auf 0-100 umgerechnet).
    /// Timing-Bytes 1(schnell)-255(langsam), 0=aus. Beide 16 = sehr schnell blinken.
    /// </summary>
    public static bool SendColorBlink(string devicePath, byte r, byte g, byte b,
        byte onTime = BlinkFastOn, byte offTime = BlinkFastOff)
    {
        // Integer scaling truncates: 255 gives 100, 128 gives 12800 / 255 = 50, and any value
        // below 3 gives 0.
        byte r100 = (byte)(r * 100 / 255);
        byte g100 = (byte)(g * 100 / 255);
        byte b100 = (byte)(b * 100 / 255);
        return WriteToDevice(devicePath, BuildPacket(r100, g100, b100, onTime, offTime));
    }

    /// <summary>
    /// Only the command byte and the footer are set; bytes 2 to 56 stay zero.
    /// </summary>
    private static byte[] BuildKeepalivePacket()
    {
        // byte[1]=0x8F, rest = Standard-Footer
        const int PacketLen = 65;
        var p = new byte[PacketLen];
        p[0] = 0x00;  // report id
        p[1] = 0x8F;  // Keepalive-Befehl

        SetFooterAndChecksum(p);
        return p;
    }

    /// <summary>
    /// Writes the fixed footer into the last eight bytes, then sums bytes 1 through n-3, leaving
    /// out byte 0. The sum is stored big-endian in the last two bytes. For the keepalive packet,
    /// 143 + 4 + 4 + 85 + 765 = 1001 = 0x03E9, so the last two bytes become 0x03 and 0xE9.
    /// </summary>
    private static void SetFooterAndChecksum(byte[] p)
    {
        int n = p.Length;
        p[n-8] = 0x04; p[n-7] = 0x04; p[n-6] = 0x55;
        p[n-5] = 0xFF; p[n-4] = 0xFF; p[n-3] = 0xFF;
        int chk = 0;
        // At most 62 bytes are summed, so the total stays below 65536 and fits in two bytes.
        for (int i = 1; i <= n - 3; i++) chk += p[i];
        p[n-2] = (byte)((chk >> 8) & 0xFF);
        p[n-1] = (byte)(chk & 0xFF);
    }

    /// <summary>
    /// Rechnet SPEED (1=langsam, 10=schnell) in Kuando-Timing-Byte um.
    /// Kuando: 1=sehr schnell, 255=sehr langsam, 0=aus.
    /// </summary>
    public static byte SpeedToTiming(int speed)
    {
        // speed 1 (langsam) -> 128, speed 5 -> 74, speed 10 (schnell) -> 8
        int s = Math.Max(1, Math.Min(10, speed));
        // Out-of-range speeds are clamped first, so 0 behaves like 1 and 20 like 10. The division
        // is integer, so speed 2 gives 8 + 960 / 9 = 114.
        return (byte)(8 + 120 * (10 - s) / 9);
    }

    /// <summary>Setzt Farbe einmalig (kein Blinken).</summary>
    public static bool SendColor(string devicePath, byte r, byte g, byte b)
    {
        byte r100 = (byte)(r * 100 / 255);
        byte g100 = (byte)(g * 100 / 255);
        byte b100 = (byte)(b * 100 / 255);
        // Uses the steady 255/0 timing, so it differs from SendColorBlink only in its timing
        // bytes.
        return WriteToDevice(devicePath, BuildPacket(r100, g100, b100, 0xFF, 0x00));
    }

    /// <summary>
    /// Switching off sends a steady packet with all three levels at zero, not a zero timing byte.
    /// </summary>
    public static bool SendOff(string devicePath) => SendColor(devicePath, 0, 0, 0);

    /// <summary>Sendet Keepalive-Paket.</summary>
    public static bool SendKeepalive(string devicePath) =>
        WriteToDevice(devicePath, BuildKeepalivePacket());

    /// <summary>
    /// Opens, writes and closes on every call, so no handle is held between sends. A false result
    /// means either that the path could not be opened or that the write failed. The whole packet,
    /// including the report ID byte, goes out in one synchronous write.
    /// </summary>
    static bool WriteToDevice(string path, byte[] packet)
    {
        var h = CreateFile(path, GENERIC_WRITE | GENERIC_READ,
            FILE_SHARE_READ | FILE_SHARE_WRITE, IntPtr.Zero,
            OPEN_EXISTING, 0, IntPtr.Zero);
        if (h.IsInvalid) return false;

        using (h)
        {
            return WriteFile(h, packet, (uint)packet.Length, out _, IntPtr.Zero);
        }
    }
}
