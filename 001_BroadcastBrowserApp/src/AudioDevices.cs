/*
 * Lists active playback devices and translates a destination's stored audio setting into a route
 * for a given video provider. The four constants are reserved setting values that sit beside real
 * device IDs, and a missing setting is treated as native throughout.
 */
using NAudio.CoreAudioApi;

namespace BroadcastBrowser.App;

internal sealed record AudioDeviceChoice(string Id, string Name, bool Available = true)
{
    public override string ToString() => Name;
}

internal static class AudioDevices
{
    public const string Native = "native";
    public const string Off = "off";
    public const string Embedded = "embedded";
    public const string Default = "default";

    public static IReadOnlyList<AudioDeviceChoice> Enumerate()
    {
        using var enumerator = new MMDeviceEnumerator();
        var devices = new List<AudioDeviceChoice>();
        foreach (var device in enumerator.EnumerateAudioEndPoints(DataFlow.Render, DeviceState.Active))
        {
            // Each device is disposed once its ID and friendly name are copied.
            using (device) devices.Add(new AudioDeviceChoice(device.ID, device.FriendlyName));
        }
        return devices;
    }

    /// <summary>
    /// A null or "native" setting maps to the provider's own route: embedded for decklink, ndi and
    /// zenvarex, the system default for preview and gpu. Any other provider throws.
    /// </summary>
    public static string Resolve(DestinationSettings settings, string providerId)
    {
        var selected = settings.AudioDeviceId ?? Native;
        return selected != Native ? selected :
            providerId is "decklink" or "ndi" or "zenvarex" ? Embedded :
            providerId is "preview" or "gpu" ? Default :
            throw new InvalidOperationException("This video provider has no native audio output. Select an audio device in Output setup.");
    }

    public static bool SameRoute(DestinationSettings left, DestinationSettings right, string providerId)
    {
        // Identical raw settings match without resolving, so two native settings match even for a
        // provider that Resolve would reject.
        if ((left.AudioDeviceId ?? Native) == (right.AudioDeviceId ?? Native)) return true;
        // Otherwise the resolved routes are compared; for example, native and embedded match for
        // ndi. A provider without a native route counts as a different route rather than raising
        // an error.
        try { return Resolve(left, providerId) == Resolve(right, providerId); }
        catch (InvalidOperationException) { return false; }
    }

    public static string Label(DestinationSettings configuration, string? providerId = null) =>
        (configuration.AudioDeviceId ?? Native) switch {
            Native => providerId is "ndi" ? "Embedded NDI (automatic)" :
                providerId is "zenvarex" ? "ZENVAREX Transport audio (automatic)" :
                providerId is "decklink" ? "Embedded SDI / HDMI (automatic)" :
                providerId is "gpu" or "preview" ? "System Default (automatic)" : "Automatic (video device default)",
            Off => "Off",
            Embedded => providerId is "ndi" ? "Embedded NDI" :
                providerId is "zenvarex" ? "ZENVAREX Transport audio" : "Embedded SDI / HDMI",
            Default => "System Default",
            _ => configuration.AudioDeviceName ?? configuration.AudioDeviceId!
        };
}
