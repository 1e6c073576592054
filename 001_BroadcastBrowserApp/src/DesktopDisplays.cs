using System.ComponentModel;
using System.Runtime.InteropServices;
using BroadcastBrowser.Core;

namespace BroadcastBrowser.App;

/// <summary>
/// The Windows desktop displays and their display modes, read and changed through the Win32 display settings calls.
/// Sizes and positions are physical pixels on the virtual desktop.
/// </summary>
internal static class DesktopDisplays
{
    internal sealed record Display(string Id, string Name, string DeviceName, DisplayMode Current);

    internal sealed record DisplayMode(int X, int Y, int Width, int Height, int Frequency, int BitsPerPixel, int Orientation);

    private const int AttachedToDesktop = 0x1, PrimaryDevice = 0x4, MirroringDriver = 0x8;
    private const int CurrentSettings = -1;
    private const uint BitsPerPixelField = 0x40000, WidthField = 0x80000, HeightField = 0x100000, FrequencyField = 0x400000;
    private const uint TestOnly = 0x2;
    private const uint NoActivate = 0x10;

    /// <summary>Every display that is part of the desktop; mirroring drivers are not displays of their own.</summary>
    internal static IReadOnlyList<Display> Enumerate()
    {
        var displays = new List<Display>();
        for (uint index = 0; ; index++)
        {
            var adapter = new DisplayDevice { Size = Marshal.SizeOf<DisplayDevice>() };
            if (!EnumDisplayDevices(null, index, ref adapter, 0)) break;
            if ((adapter.StateFlags & AttachedToDesktop) == 0 || (adapter.StateFlags & MirroringDriver) != 0
                || Current(adapter.DeviceName) is not { } current) continue;
            var monitor = new DisplayDevice { Size = Marshal.SizeOf<DisplayDevice>() };
            var label = EnumDisplayDevices(adapter.DeviceName, 0, ref monitor, 0) ? monitor.DeviceString : adapter.DeviceString;
            displays.Add(new("gpu:" + adapter.DeviceName,
                $"{label} · {adapter.DeviceName.TrimStart('\\', '.')}{((adapter.StateFlags & PrimaryDevice) != 0 ? " · primary" : "")}",
                adapter.DeviceName, current));
        }
        return displays;
    }

    internal static Display Find(string id)
        => Enumerate().FirstOrDefault(display => display.Id == id)
            ?? throw new InvalidOperationException("The display is no longer connected. Reconnect it or choose another display in Output setup.");

    /// <summary>The supported modes Windows lists for the display, each once.</summary>
    internal static IReadOnlyList<DisplayMode> Modes(string deviceName)
    {
        var modes = new List<DisplayMode>();
        var settings = NewDevMode();
        for (var index = 0; EnumDisplaySettingsEx(deviceName, index, ref settings, 0); index++)
        {
            var mode = ToMode(settings);
            if (IsSupported(mode) && !modes.Any(known => ModeId(known) == ModeId(mode))) modes.Add(mode);
        }
        return modes;
    }

    internal static string ModeId(DisplayMode mode) => $"{mode.Width}x{mode.Height}@{mode.Frequency}";

    /// <summary>
    /// Full-colour modes with a real refresh rate; Windows reports 0 or 1 Hz for a hardware default it does not name.
    /// </summary>
    internal static bool IsSupported(DisplayMode? mode) => mode is { Width: > 0, Height: > 0, Frequency: > 1, BitsPerPixel: 32 };

    internal static VideoMode Describe(DisplayMode mode)
        => new(ModeId(mode), $"{mode.Width} × {mode.Height} · {mode.Frequency} Hz", mode.Width, mode.Height, 1, mode.Frequency);

    /// <summary>
    /// Sets the display to the mode until it is changed back, without saving it as the user's setting; with test,
    /// Windows only says whether it would accept the mode.
    /// </summary>
    internal static void Apply(string deviceName, DisplayMode mode, bool test)
    {
        var settings = NewDevMode();
        settings.Fields = BitsPerPixelField | WidthField | HeightField | FrequencyField;
        settings.BitsPerPel = (uint)mode.BitsPerPixel;
        settings.PelsWidth = (uint)mode.Width;
        settings.PelsHeight = (uint)mode.Height;
        settings.DisplayFrequency = (uint)mode.Frequency;
        var result = ChangeDisplaySettingsEx(deviceName, ref settings, IntPtr.Zero, test ? TestOnly : 0, IntPtr.Zero);
        if (result != 0)
            throw new InvalidOperationException($"Windows rejected {mode.Width} × {mode.Height} at {mode.Frequency} Hz on {deviceName} (code {result}).");
    }

    /// <summary>Covers the display with the window, above other windows, without taking focus.</summary>
    internal static void Place(IntPtr window, DisplayMode mode)
    {
        if (!SetWindowPos(window, new IntPtr(-1), mode.X, mode.Y, mode.Width, mode.Height, NoActivate))
            throw new Win32Exception();
    }

    /// <summary>Checks, without changing anything, that the display exists and would accept the mode.</summary>
    internal static void ValidateConfiguration(string deviceId, string modeId)
    {
        var display = Find(deviceId);
        var mode = Modes(display.DeviceName).FirstOrDefault(candidate => ModeId(candidate) == modeId)
            ?? throw new InvalidOperationException("The selected display mode is not available on this display.");
        if (ModeId(display.Current) != modeId) Apply(display.DeviceName, mode, true);
    }

    private static DisplayMode? Current(string deviceName)
    {
        var settings = NewDevMode();
        return EnumDisplaySettingsEx(deviceName, CurrentSettings, ref settings, 0) ? ToMode(settings) : null;
    }

    private static DisplayMode ToMode(DevMode settings) => new(settings.PositionX, settings.PositionY, (int)settings.PelsWidth,
        (int)settings.PelsHeight, (int)settings.DisplayFrequency, (int)settings.BitsPerPel, (int)settings.DisplayOrientation);

    private static DevMode NewDevMode() => new() { Size = (ushort)Marshal.SizeOf<DevMode>() };

    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
    private struct DisplayDevice
    {
        public int Size;
        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 32)] public string DeviceName;
        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 128)] public string DeviceString;
        public int StateFlags;
        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 128)] public string DeviceId;
        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 128)] public string DeviceKey;
    }

    /// <summary>The display form of the Win32 DEVMODE structure; field order and sizes must match it exactly.</summary>
    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
    private struct DevMode
    {
        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 32)] public string DeviceName;
        public ushort SpecVersion, DriverVersion, Size, DriverExtra;
        public uint Fields;
        public int PositionX, PositionY;
        public uint DisplayOrientation, DisplayFixedOutput;
        public short Color, Duplex, YResolution, TTOption, Collate;
        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 32)] public string FormName;
        public ushort LogPixels;
        public uint BitsPerPel, PelsWidth, PelsHeight, DisplayFlags, DisplayFrequency;
        public uint IcmMethod, IcmIntent, MediaType, DitherType, Reserved1, Reserved2, PanningWidth, PanningHeight;
    }

    [DllImport("user32.dll", CharSet = CharSet.Unicode)]
    private static extern bool EnumDisplayDevices(string? device, uint index, ref DisplayDevice displayDevice, uint flags);

    [DllImport("user32.dll", CharSet = CharSet.Unicode)]
    private static extern bool EnumDisplaySettingsEx(string deviceName, int modeIndex, ref DevMode mode, uint flags);

    [DllImport("user32.dll", CharSet = CharSet.Unicode)]
    private static extern int ChangeDisplaySettingsEx(string deviceName, ref DevMode mode, IntPtr window, uint flags, IntPtr parameter);

    [DllImport("user32.dll", SetLastError = true)]
    private static extern bool SetWindowPos(IntPtr window, IntPtr insertAfter, int x, int y, int width, int height, uint flags);
}
