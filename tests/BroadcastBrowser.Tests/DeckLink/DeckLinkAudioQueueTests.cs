/*
 * Tests of DeckLinkAudioQueue, which pulls float samples from a read callback, converts them to
 * 16-bit PCM and passes them to a write callback with an offset, a count and a stream time. The
 * Queue helper records every write and counts reads. The accept field lets a test make the write
 * callback take fewer frames than it was offered, so a test can drive partial writes and their
 * resumption across successive Fill calls.
 */
using BroadcastBrowser.DeckLink;

namespace BroadcastBrowser.Tests.DeckLink;

public class DeckLinkAudioQueueTests
{
    /// <summary>
    /// Each entry holds a clone of the buffer, so a recorded write keeps the values seen at that
    /// call even if the array is written again later.
    /// </summary>
    readonly List<(short[] Pcm, int Offset, int Count, long Time)> writes = new();
    int reads;
    uint accept = uint.MaxValue;

    /// <summary>
    /// Every read gives 1 and -1 first and 0.5 after that, so the PCM check sees full scale in both
    /// directions: 1 becomes 32767, -1 becomes -32768 and 0.5 becomes 16384.
    /// </summary>
    DeckLinkAudioQueue Queue(int bufferFrames = 4096) => new(
        samples => { reads++; samples.Fill(0.5f); samples[0] = 1f; samples[1] = -1f; },
        (pcm, offset, count, time) =>
        {
            writes.Add(((short[])pcm.Clone(), offset, count, time));
            // The write callback takes min(accept, count) frames, and uint.MaxValue takes
            // everything offered.
            return Math.Min(accept, (uint)count);
        }, bufferFrames);

    [Theory]
    // Chunk size, free buffer room and the horizon each limit one write.
    [InlineData(0, 100_000, 2048)]
    [InlineData(3000, 100_000, 1096)]
    [InlineData(0, 300, 300)]
    public void FillWritesUpToTheSmallestLimitAsPcm(uint buffered, long horizon, int expected)
    {
        var queue = Queue();
        // With 4096 frames of room, an empty buffer allows a full 2048-frame chunk. With 3000
        // buffered, 4096 - 3000 = 1096 frames fit. A horizon of 300 caps the write at 300.
        queue.Fill(buffered, horizon, 0);

        var write = Assert.Single(writes);
        Assert.Equal((0, expected, 0L), (write.Offset, write.Count, write.Time));
        Assert.Equal(new short[] { 32767, -32768, 16384, 16384 }, write.Pcm[..4]);
        Assert.Equal(expected, queue.NextSample);
    }

    [Fact]
    public void FullBufferOrReachedHorizonWritesNothing()
    {
        var queue = Queue();
        // 5000 buffered is more than the 4096-frame buffer holds, and a horizon of 0 equals the
        // start time, so neither call reads or writes.
        queue.Fill(5000, 100_000, 0);
        queue.Fill(0, 0, 0);
        Assert.Empty(writes);
        Assert.Equal(0, reads);
    }

    [Fact]
    public void PartialWriteResumesFromOffsetWithoutReadingAgain()
    {
        var queue = Queue();
        accept = 500;
        queue.Fill(0, 100_000, 0);
        accept = uint.MaxValue;
        // The first Fill offers 2048 frames and 500 are taken. This call resumes the same chunk at
        // offset 500 with 2048 - 500 = 1548 frames at time 500.
        queue.Fill(500, 100_000, 0);

        Assert.Equal(1, reads);
        Assert.Equal((500, 1548, 500L), (writes[1].Offset, writes[1].Count, writes[1].Time));
        Assert.Equal(2048, queue.NextSample);
    }

    [Theory]
    // Falling behind the clock skips to the minimum time; the unwritten chunk is dropped unless
    // file playback keeps it.
    [InlineData(false, 2, 0)]
    [InlineData(true, 1, 500)]
    public void RecoveryJumpsToMinimumTime(bool preservePending, int expectedReads, int expectedOffset)
    {
        var queue = Queue();
        accept = 500;
        queue.Fill(0, 100_000, 0);
        accept = uint.MaxValue;
        // A minimum time of 10,000 is past the 500 frames written, so the queue jumps there.
        // Without preservePending it reads a fresh chunk from offset 0; with it, the leftover
        // frames start at offset 500.
        queue.Fill(0, 100_000, 10_000, preservePending: preservePending);

        Assert.Equal(expectedReads, reads);
        Assert.Equal((expectedOffset, 10_000L), (writes[1].Offset, writes[1].Time));
    }

    [Fact]
    public void PrerollWritesSilenceWithoutReading()
    {
        var queue = Queue();
        // With silence set, the queue writes zeros without calling the read callback; the check
        // covers the first 2000 values of the 1000-frame write.
        queue.Fill(0, 1000, 0, silence: true);
        Assert.Equal(0, reads);
        Assert.All(writes[0].Pcm[..2000], sample => Assert.Equal(0, sample));
    }

    [Fact]
    public void AcceptingMoreThanOfferedFails()
    {
        // A write callback that reports one frame more than it was offered makes Fill throw.
        var queue = new DeckLinkAudioQueue(_ => { }, (_, _, count, _) => (uint)count + 1, 4096);
        Assert.Throws<InvalidOperationException>(() => queue.Fill(0, 100, 0));
    }
}
