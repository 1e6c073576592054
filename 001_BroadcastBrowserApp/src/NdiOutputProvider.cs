using BroadcastBrowser.Core;

namespace BroadcastBrowser.App;

/// <summary>
/// NDI network outputs. Each sends under its destination's name, prefixed by the application name; the NDI runtime
/// is needed only when an output starts, so discovery works without it.
/// </summary>
public sealed class NdiOutputProvider(string name) : IVideoOutputProvider
{
    /// <summary>The progressive HD formats NDI and ZENVAREX Transport outputs send.</summary>
    public static readonly IReadOnlyList<VideoMode> Modes =
    [
        .. from height in new[] { 1080, 720 }
           from rate in new (long Duration, long Scale)[] { (1, 25), (1001, 30000), (1, 30), (1, 50), (1001, 60000), (1, 60) }
           let id = FormattableString.Invariant($"{height}p{(double)rate.Scale / rate.Duration:0.##}")
           select new VideoMode(id, id, height * 16 / 9, height, rate.Duration, rate.Scale)
    ];

    public string Id => "ndi";

    /// <summary>Four output slots, so several destinations can each send their own NDI source.</summary>
    public IReadOnlyList<OutputDevice> EnumerateDevices()
        => [.. Enumerable.Range(1, 4).Select(i => new OutputDevice($"ndi:{i}", $"NDI output {i}", Id, Modes, false))];

    public IVideoOutput Create(OutputDevice device) => CreateNamed(device, device.Name);

    public IVideoOutput CreateNamed(OutputDevice device, string outputName)
    {
        if (device.ProviderId != Id) throw new ArgumentException("Choose an NDI output device.");
        if (string.IsNullOrWhiteSpace(outputName)) throw new ArgumentException("Enter a source name.");
        return new NdiOutput(name + " · " + outputName.Trim());
    }
}
