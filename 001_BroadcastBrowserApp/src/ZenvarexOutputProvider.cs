/*
 * Lists and creates ZENVAREX Transport outputs, identified by "zenvarex:" followed by a non-empty
 * GUID. Configure rebuilds the device list from saved destination settings. EnumerateDevices puts
 * a placeholder entry for creating a new output ahead of that list. CreateNamed turns a device
 * into a ZenvarexOutput with a checked, trimmed name. These devices reuse the NDI provider's mode
 * list.
 */
using BroadcastBrowser.Core;

namespace BroadcastBrowser.App;

public sealed class ZenvarexOutputProvider : IVideoOutputProvider
{
    public const string NewOutputId = "zenvarex:new";
    private OutputDevice[] configured = Array.Empty<OutputDevice>();

    public string Id => "zenvarex";

    public void Configure(IEnumerable<DestinationSettings> outputs)
        => configured = outputs.Where(output =>
            output.DeviceId.StartsWith("zenvarex:", StringComparison.Ordinal))
            .Select(output => Describe(output.DeviceId, output.Name)).ToArray();

    public static OutputDevice Describe(string id, string name)
    {
        // Throws on a missing prefix or a suffix that is not a GUID or is the empty GUID.
        if (!id.StartsWith("zenvarex:", StringComparison.Ordinal)
            || !Guid.TryParse(id["zenvarex:".Length..], out var guid) || guid == Guid.Empty)
            throw new ArgumentException("Invalid ZENVAREX Transport output identity.");
        return new(id, "ZENVAREX Transport · " + name, "zenvarex",
            NdiOutputProvider.Modes, false, false);
    }

    public IReadOnlyList<OutputDevice> EnumerateDevices()
        => new[]
        {
            new OutputDevice(NewOutputId,
                "ZENVAREX Transport — create named output", Id,
                NdiOutputProvider.Modes, false, false)
        }.Concat(configured).ToArray();

    public IVideoOutput Create(OutputDevice device)
        => CreateNamed(device, device.Name);

    public IVideoOutput CreateNamed(OutputDevice device, string name)
    {
        // The placeholder NewOutputId fails here because "new" is not a GUID, so only a saved
        // output can be created.
        if (device.ProviderId != Id || !Guid.TryParse(device.Id["zenvarex:".Length..], out var guid)
            || guid == Guid.Empty)
            throw new ArgumentException("Create a named ZENVAREX Transport output first.");
        // The length limit applies after trimming, so "  abc  " passes as "abc"; an all-whitespace
        // name or one containing NUL is rejected.
        if (string.IsNullOrWhiteSpace(name) || name.Trim().Length > 128
            || name.Contains('\0'))
            throw new ArgumentException("Enter a source name of 1–128 characters.");
        return new ZenvarexOutput(guid, name.Trim());
    }
}
