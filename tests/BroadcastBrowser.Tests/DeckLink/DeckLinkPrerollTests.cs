/*
 * Tests of DeckLinkPreroll.Start. When audio is on, it brackets frame queueing between beginning
 * and ending audio preroll, then starts playback; without audio it only queues and starts. If
 * queueing fails, it still ends audio preroll, drops any exception from ending it, and rethrows
 * the original without starting playback.
 */
using BroadcastBrowser.DeckLink;

namespace BroadcastBrowser.Tests.DeckLink;

public class DeckLinkPrerollTests
{
    readonly List<string> calls = new();

    /// <summary>
    /// Each step appends its name, so the list records call order; a test can replace the queue and
    /// end steps with ones that throw.
    /// </summary>
    void Run(bool audio, Action? queue = null, Action? end = null) => DeckLinkPreroll.Start(audio,
        () => calls.Add("begin audio"), queue ?? (() => calls.Add("queue frames")),
        end ?? (() => calls.Add("end audio")), () => calls.Add("start playback"));

    [Theory]
    [InlineData(true, new[] { "begin audio", "queue frames", "end audio", "start playback" })]
    [InlineData(false, new[] { "queue frames", "start playback" })]
    public void AudioPrerollBracketsFrameQueueing(bool audio, string[] expected)
    {
        Run(audio);
        Assert.Equal(expected, calls);
    }

    [Fact]
    public void QueueFailureEndsAudioPrerollAndRethrowsWithoutPlayback()
    {
        var failure = new InvalidOperationException("queue");
        var thrown = Assert.Throws<InvalidOperationException>(() => Run(true, () => throw failure,
            () => { calls.Add("end audio"); throw new InvalidOperationException("end"); }));

        Assert.Same(failure, thrown);
        Assert.Equal(new[] { "begin audio", "end audio" }, calls);
    }
}
