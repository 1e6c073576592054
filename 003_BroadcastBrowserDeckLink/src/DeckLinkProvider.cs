/*
 * Lists DeckLink devices that can output progressive video and creates outputs for them. It also
 * provides static helpers shared with the output: configuration checks, device lookup by id, an
 * MTA-thread check and COM release. Every device, mode and iterator taken from the driver is
 * released in a finally, except the device Find returns, which its caller must release. Device ids
 * and mode ids are built here and compared or parsed elsewhere, so their text forms must stay
 * consistent.
 */
using System.Runtime.InteropServices;
using BroadcastBrowser.Core;
using DeckLinkAPI;

namespace BroadcastBrowser.DeckLink;

public sealed class DeckLinkProvider : IVideoOutputProvider
{
    /// <summary>
    /// The iterator source is injected, and the parameterless constructor creates the driver's
    /// iterator class.
    /// </summary>
    readonly Func<object> createIterator;
    public DeckLinkProvider(Func<object> createIterator) => this.createIterator = createIterator;
    public DeckLinkProvider() : this(() => new CDeckLinkIteratorClass()) { }
    public string Id => "decklink";
    /// <summary>
    /// A device is listed only when it offers output and has at least one progressive mode that
    /// supports the fill format. keys holds the subset of those modes that also support keyed BGRA,
    /// filled only when the device reports either keying type.
    /// </summary>
    public IReadOnlyList<OutputDevice> EnumerateDevices()
    {
        RequireMta(); var result = new List<OutputDevice>();
        IDeckLinkIterator iterator;
        try { iterator = (IDeckLinkIterator)createIterator(); }
        catch (COMException ex) when (ex.HResult == unchecked((int)0x80040154)) { return result; }
        try
        {
            while (true)
            {
                iterator.Next(out IDeckLink device);
                if (device is null) break;
                try
                {
                    // continue still runs the finally below, so skipped devices are released too.
                    if (DeckLinkCompatibility.GetOutputOrNull(device) is not { } output) continue;
                    var props = DeckLinkCompatibility.Require<IDeckLinkProfileAttributes_v15_3_1>(
                        device, "device attributes");
                    device.GetDisplayName(out string name); string id = GetId(device);
                    props.GetFlag(_BMDDeckLinkAttributeID.BMDDeckLinkSupportsExternalKeying, out int externalKey);
                    props.GetFlag(_BMDDeckLinkAttributeID.BMDDeckLinkSupportsInternalKeying, out int internalKey);
                    var keys = new List<string>(); var modes = new List<VideoMode>();
                    DeckLinkInteropOutputParameters.GetDisplayModeIterator(output, out var modeIterator);
                    try
                    {
                        while (true)
                        {
                            modeIterator.Next(out var mode);
                            if (mode is null) break;
                            try
                            {
                                // Interlaced modes and modes without fill-format support are
                                // skipped, so a mode can be keyable only if it also passes this
                                // check.
                                if (mode.GetFieldDominance() != _BMDFieldDominance.bmdProgressiveFrame ||
                                    DeckLinkPixelFormats.Select(output, mode.GetDisplayMode(), false) is null)
                                    continue;
                                if ((internalKey!=0 || externalKey!=0) &&
                                    DeckLinkPixelFormats.Select(output, mode.GetDisplayMode(), true) is not null)
                                    keys.Add(((uint)mode.GetDisplayMode()).ToString());
                                mode.GetName(out string modeName); mode.GetFrameRate(out long duration, out long scale);
                                modes.Add(new(((uint)mode.GetDisplayMode()).ToString(), modeName, mode.GetWidth(), mode.GetHeight(), duration, scale));
                            }
                            finally { Release(mode); }
                        }
                    }
                    finally { Release(modeIterator); }
                    if (modes.Count>0) result.Add(new(id, name, Id, modes, externalKey!=0, internalKey!=0, keys));
                }
                finally { Release(device); }
            }
        }
        finally { Release(iterator); }
        return result;
    }
    public IVideoOutput Create(OutputDevice device) => new DeckLinkOutput(device.Id);
    /// <summary>
    /// Throws when the device reports a nonzero busy status, releasing the device either way. The
    /// direct cast throws if the device lacks the status interface.
    /// </summary>
    public static void RequireIdle(string deviceId)
    {
        IDeckLink device = Find(deviceId);
        try
        {
            ((IDeckLinkStatus_v15_3_1)device).GetInt(
                _BMDDeckLinkStatusID.bmdDeckLinkStatusBusy, out long busy);
            if (busy != 0) throw new InvalidOperationException("Device is busy; audio test will not interrupt it.");
        }
        finally { Release(device); }
    }

    /// <summary>
    /// Rechecks against the current driver state what enumeration recorded. For Internal or
    /// External keying it requires keying support in the current profile and a keyer interface. It
    /// then requires a mode id that parses as a number and whose format the driver supports. A
    /// non-numeric id fails with the same message as an unsupported mode.
    /// </summary>
    public static void ValidateConfiguration(string deviceId, string modeId, KeyingMode keying)
    {
        IDeckLink device = Find(deviceId);
        try
        {
            var output = DeckLinkCompatibility.Require<IDeckLinkOutput_v15_3_1>(device, "video output");
            bool isKey = keying is KeyingMode.Internal or KeyingMode.External;
            if (isKey)
            {
                DeckLinkCompatibility.Require<IDeckLinkProfileAttributes_v15_3_1>(
                    device, "device attributes").GetFlag(keying==KeyingMode.Internal
                    ? _BMDDeckLinkAttributeID.BMDDeckLinkSupportsInternalKeying
                    : _BMDDeckLinkAttributeID.BMDDeckLinkSupportsExternalKeying, out int supported);
                if (supported == 0) throw new InvalidOperationException($"{keying} keying is unavailable in the current hardware profile.");
                DeckLinkCompatibility.Require<IDeckLinkKeyer>(device, "keyer");
            }
            if (!uint.TryParse(modeId, out uint mode) ||
                DeckLinkPixelFormats.Select(output, (_BMDDisplayMode)mode, isKey) is null)
                throw new InvalidOperationException(
                    "This Blackmagic device/profile does not support the selected video format and alpha type. Choose another format or alpha type.");
        }
        finally { Release(device); }
    }

    /// <summary>
    /// Joins the persistent id as 16 hex digits with the sub-device index. For example, 0x1A2B with
    /// index 1 gives decklink:0000000000001A2B:1.
    /// </summary>
    internal static string GetId(IDeckLink device)
    {
        var props = (IDeckLinkProfileAttributes_v15_3_1)device;
        props.GetInt(_BMDDeckLinkAttributeID.BMDDeckLinkPersistentID, out long first);
        props.GetInt(_BMDDeckLinkAttributeID.BMDDeckLinkSubDeviceIndex, out long second);
        return $"decklink:{first:X16}:{second}";
    }
    /// <summary>
    /// Walks a fresh iterator each time, releasing every non-matching device. The match is returned
    /// unreleased and the caller owns it. Reaching the end of the list throws.
    /// </summary>
    internal static IDeckLink Find(string id)
    {
        RequireMta(); var iterator = new CDeckLinkIteratorClass();
        try
        {
            while (true)
            {
                iterator.Next(out IDeckLink device);
                if (device is null) throw new InvalidOperationException("The configured Blackmagic output is no longer connected.");
                if (GetId(device) == id) return device; Release(device);
            }
        }
        finally { Release(iterator); }
    }
    /// <summary>
    /// Find, enumeration, Start and Stop call this before touching the driver, rejecting threads in
    /// any other apartment.
    /// </summary>
    internal static void RequireMta()
    {
        if (Thread.CurrentThread.GetApartmentState() != ApartmentState.MTA)
            throw new InvalidOperationException("DeckLink operations require an MTA worker thread.");
    }
    /// <summary>
    /// Null and non-COM values are ignored, so fields that may never have been set can be passed as
    /// they are.
    /// </summary>
    public static void Release(object? value)
    {
        if (value is not null && Marshal.IsComObject(value)) Marshal.ReleaseComObject(value);
    }
}
