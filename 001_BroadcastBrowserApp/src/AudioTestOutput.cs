using BroadcastBrowser.Core;

namespace BroadcastBrowser.App;

/// <summary>
/// The embedded-audio device of the audio check: it answers as a DeckLink provider, so Automatic audio resolves to
/// embedded, and its output shows no picture and only holds the audio reader a destination attaches.
/// </summary>
internal sealed class AudioTestProvider : IVideoOutputProvider
{
    public string Id => "decklink";
    public IReadOnlyList<OutputDevice> EnumerateDevices() => [];
    public IVideoOutput Create(OutputDevice device) => new AudioTestOutput();
}

internal sealed class AudioTestOutput : IVideoOutput, IEmbeddedAudioOutput
{
    public AudioRouteReader? AudioReader { get; set; }
    public OutputStatistics Statistics => new(0, 0, 0, null);
    public void Start(OutputSettings settings, Func<VideoFrame?> acquireFrame, Func<ScaleMode> scaleMode) { }
    public void Stop() { }
    public void Dispose() => AudioReader?.Dispose();
}
