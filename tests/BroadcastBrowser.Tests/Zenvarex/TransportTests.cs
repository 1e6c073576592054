/*
 * Runs the Zenvarex transport end to end inside the test process: a TransportSource publishes
 * tracks into the shared catalog, TransportDiscovery reads them back, and TransportSubscription
 * connects and reads packets. Each test uses a fresh source ID so its catalog entry cannot collide
 * with another test's, and disposes its sources with await using. The first test shows that
 * disposal removes a source from discovery. Later tests work directly with Catalog, TrackBuffer
 * and named mutexes to check owner liveness, abandoned slot mutexes and the rejection of malformed
 * resource descriptions.
 */
using System.Diagnostics;
using System.Runtime.InteropServices;
using Zenvarex.Transport;

namespace BroadcastBrowser.Tests.Zenvarex;

/// <summary>Publish, discover, subscribe and reconfigure through the shared catalog and pipes.</summary>
public sealed class TransportTests
{
    /// <summary>
    /// Shared by every track built here, so a source's video and audio share one clock and epoch,
    /// and a reconfigured track keeps the same track ID.
    /// </summary>
    static readonly Guid VideoId = Guid.NewGuid(), AudioId = Guid.NewGuid(), Clock = Guid.NewGuid(), Epoch = Guid.NewGuid();

    static TrackDescriptor VideoTrack(int width, int height) => new()
    {
        TrackId = VideoId, Kind = TrackKind.Video, Name = "Picture", ClockId = Clock, ClockEpoch = Epoch,
        Video = VideoFormat.Bgra(width, height) with { Primaries = "rec709", Transfer = "srgb", Alpha = AlphaMode.Ignore }
    };

    static TrackDescriptor AudioTrack() => new()
    {
        TrackId = AudioId, Kind = TrackKind.Audio, Name = "Audio", ClockId = Clock, ClockEpoch = Epoch, Audio = new AudioFormat()
    };

    static TransportSource Publish(Guid id, params TrackDescriptor[] tracks) =>
        new(id, "Test " + id, "zenvarex.tests", "Broadcast Browser tests", tracks);

    /// <summary>
    /// Single fails the test if the source is missing or listed more than once.
    /// </summary>
    static SourceDescriptor Discover(Guid id) => TransportDiscovery.GetSources().Single(source => source.SourceId == id);

    /// <summary>
    /// Four bytes per pixel in a pattern shifted by the seed, so frames of the same size differ and
    /// a mixed-up payload shows.
    /// </summary>
    static byte[] Frame(int width, int height, byte seed) =>
        Enumerable.Range(0, width * height * 4).Select(index => (byte)(index * 7 + seed)).ToArray();

    [Fact]
    public async Task PublishedSourceIsDiscoveredSubscribedAndReceived()
    {
        var id = Guid.NewGuid();
        // The block disposes the source before the last check, which requires it to be gone from
        // discovery.
        await using (var source = Publish(id, VideoTrack(16, 8), AudioTrack()))
        {
            var found = Discover(id);
            Assert.True(found.IsAvailable);
            Assert.Equal(source.Descriptor.ControlEndpoint, found.ControlEndpoint);
            // DescribeAsync fetches the descriptor without subscribing, and its revision must
            // equal the one discovery reported.
            Assert.Equal(found.Revision, (await TransportSubscription.DescribeAsync(found)).Revision);

            await using var subscription = await TransportSubscription.ConnectAsync(found);
            Assert.Equal(1, source.SubscriberCount);
            Assert.Equal(1, source.VideoSubscriberCount);
            var pixels = Frame(16, 8, 1);
            long now = TransportClock.Timestamp;
            // PublishVideo returns how many subscribers the frame reached, which is 1 here.
            Assert.Equal(1, source.PublishVideo(VideoId, pixels, now, 100));
            // Both audio calls publish the same 960 floats, and the packets read below start at
            // sample indices 0 and 480.
            var samples = Enumerable.Range(0, 960).Select(index => index / 960f).ToArray();
            Assert.Equal(1, source.PublishAudio(AudioId, samples, now));
            Assert.Equal(1, source.PublishAudio(AudioId, samples, now + 1));

            var video = Assert.Single(subscription.ReadAvailable(VideoId));
            Assert.Equal(pixels, video.Payload);
            // The first video packet carries sequence 1, the publish timestamp, and the
            // discontinuity flag, and so does the first audio packet.
            Assert.Equal((1UL, now, true), (video.Sequence, video.TimestampQpc, video.Discontinuity));
            var audio = subscription.ReadAvailable(AudioId);
            Assert.Equal([0UL, 480UL], audio.Select(packet => packet.FirstSampleIndex));
            Assert.Equal([true, false], audio.Select(packet => packet.Discontinuity));
            // Reinterpreting the second packet's bytes as floats must give back exactly the
            // published samples.
            Assert.Equal(samples, MemoryMarshal.Cast<byte, float>(audio[1].Payload).ToArray());
            Assert.Null(source.BackgroundError);
        }
        Assert.DoesNotContain(TransportDiscovery.GetSources(), source => source.SourceId == id);
    }

    [Fact]
    public async Task ReceiverAskingForAnotherFormatGetsConvertedPackets()
    {
        var id = Guid.NewGuid();
        await using var source = Publish(id, VideoTrack(8, 2));
        // Bgra16 is the only format accepted, so the connected track reports that format instead
        // of the published BGRA.
        var capabilities = new ReceiverCapabilities { PixelFormats = [VideoPixelFormats.Bgra16] };
        await using var subscription = await TransportSubscription.ConnectAsync(Discover(id), null, capabilities);
        Assert.Equal(VideoPixelFormats.Bgra16, subscription.Tracks.Single().Video!.PixelFormat);

        var pixels = Frame(8, 2, 3);
        source.PublishVideo(VideoId, pixels, TransportClock.Timestamp);
        using var timeout = new CancellationTokenSource(TimeSpan.FromSeconds(10));
        // ReadPacketsAsync waits for a packet to arrive, unlike ReadAvailable, and the 10-second
        // token ends the wait if none comes.
        await using var packets = subscription.ReadPacketsAsync(VideoId, timeout.Token).GetAsyncEnumerator(timeout.Token);
        Assert.True(await packets.MoveNextAsync());
        var wide = MemoryMarshal.Cast<byte, ushort>(packets.Current.Payload);
        Assert.Equal(VideoPixelFormats.Bgra16, packets.Current.Video.PixelFormat);
        // Colour bytes widen by 257; ignored alpha is delivered opaque.
        Assert.Equal([pixels[0] * 257, pixels[1] * 257, pixels[2] * 257, 65535], wide[..4].ToArray().Select(value => (int)value));
    }

    [Fact]
    public async Task SecondPublisherWithTheSameSourceIdIsRefused()
    {
        var id = Guid.NewGuid();
        await using var first = Publish(id, VideoTrack(8, 2));
        // The second Publish throws from its constructor, and the first registration stays
        // available.
        var refused = Assert.Throws<TransportException>(() => Publish(id, VideoTrack(8, 2)));
        Assert.Equal("identityCollision", refused.Code);
        Assert.True(Discover(id).IsAvailable);
    }

    [Fact]
    public async Task ReceiverWhoseCapabilitiesExcludeTheSourceIsRefusedWithTheReason()
    {
        var id = Guid.NewGuid();
        await using var source = Publish(id, VideoTrack(64, 32));
        // The refusal happens during connect, and the source never counts the receiver as a
        // subscriber.
        var refused = await Assert.ThrowsAsync<TransportException>(() =>
            TransportSubscription.ConnectAsync(Discover(id), null, new ReceiverCapabilities { MaxWidth = 32 }));
        Assert.Equal("unsupportedFormat", refused.Code);
        Assert.Contains("size", refused.Message);
        Assert.Equal(0, source.SubscriberCount);
    }

    [Fact]
    public async Task ReconfiguredTrackIsReceivedAtItsNewSizeAfterAcceptance()
    {
        var id = Guid.NewGuid();
        await using var source = Publish(id, VideoTrack(16, 8));
        await using var subscription = await TransportSubscription.ConnectAsync(Discover(id));

        // The new size reaches the subscriber asynchronously, so the test polls until the
        // subscription reports width 8 before it publishes.
        await source.ReconfigureAsync(VideoTrack(8, 4));
        await Wait.Until(() => subscription.Tracks.Single().Video!.Width == 8);
        Assert.Equal(1, source.SubscriberCount);
        Assert.Equal(8, source.Descriptor.Tracks.Single().Video!.Width);

        var pixels = Frame(8, 4, 5);
        Assert.Equal(1, source.PublishVideo(VideoId, pixels, TransportClock.Timestamp));
        var packet = Assert.Single(subscription.ReadAvailable(VideoId));
        Assert.Equal(8, packet.Video.Width);
        Assert.Equal(pixels, packet.Payload);
        // The first packet after the size change is marked as a discontinuity.
        Assert.True(packet.Discontinuity);
    }

    [Fact]
    public async Task StoppedSourceDeliversNothingAndSubscribersSeeTheChange()
    {
        var id = Guid.NewGuid();
        await using var source = Publish(id, VideoTrack(8, 2));
        await using var subscription = await TransportSubscription.ConnectAsync(Discover(id));
        // Once the source is stopped, PublishVideo reaches no subscribers and returns 0, while the
        // subscriber sees the new state only after a delay.
        await source.UpdateStatusAsync("Stopped source", SourceState.Stopped);
        Assert.Equal(0, source.PublishVideo(VideoId, Frame(8, 2, 0), TransportClock.Timestamp));
        await Wait.Until(() => subscription.Descriptor.State == SourceState.Stopped);
        // Even default capabilities give Unavailable for a track of a stopped source.
        Assert.Equal(CompatibilityStatus.Unavailable,
            new ReceiverCapabilities().Evaluate(subscription.Descriptor, subscription.Descriptor.Tracks[0]).Status);
    }

    [Fact]
    public async Task RoutingCycleIsRefused()
    {
        Guid a = Guid.NewGuid(), b = Guid.NewGuid();
        await using var first = Publish(a, VideoTrack(8, 2));
        await using var second = Publish(b, VideoTrack(8, 2));
        // Once a lists b upstream, making b depend on a would close a loop, so both
        // UpdateDependencies and EnsureNoCycle refuse it, and b's list stays empty.
        first.UpdateDependencies([b]);
        Assert.Equal([b], Discover(a).UpstreamSourceIds);
        Assert.Equal("feedbackLoop", Assert.Throws<TransportException>(() => second.UpdateDependencies([a])).Code);
        Assert.Equal("feedbackLoop", Assert.Throws<TransportException>(() => TransportRouting.EnsureNoCycle(b, [a])).Code);
        Assert.Empty(Discover(b).UpstreamSourceIds);
    }

    /// <summary>
    /// Another process's start time reads a few milliseconds apart, so it is still alive; a reused or
    /// missing process ID is not.
    /// </summary>
    [Theory]
    [InlineData(0, 30, true)]
    [InlineData(0, 5000, false)]
    [InlineData(int.MaxValue, 0, false)]
    public void CatalogTellsLiveOwnersFromGoneOnes(int processId, int startOffsetMs, bool alive)
    {
        // In the data, process ID 0 stands for this process, and its recorded creation time is
        // moved by the offset, 30 ms or 5000 ms; int.MaxValue is used as an ID with no live
        // process.
        using var process = Process.GetCurrentProcess();
        var record = new SourceDescriptor
        {
            SourceId = Guid.NewGuid(), InstanceId = Guid.NewGuid(), Name = "Liveness", Tracks = [VideoTrack(8, 2)],
            ControlEndpoint = "Zvx.none", ProcessId = processId == 0 ? process.Id : processId, HeartbeatQpc = TransportClock.Timestamp,
            ProcessCreationTimeUtc = process.StartTime.ToUniversalTime().ToFileTimeUtc() + startOffsetMs * TimeSpan.TicksPerMillisecond
        };
        // The record is written straight into the catalog and removed again in finally, so a
        // failed assertion leaves no stale entry behind.
        using var catalog = new Catalog();
        catalog.Upsert(record);
        try { Assert.Equal(alive, catalog.Read().Single(source => source.SourceId == record.SourceId).IsAvailable); }
        finally { catalog.Remove(record.SourceId, record.InstanceId); }
    }

    [Fact]
    public void SlotOfAWriterThatDiedHoldingItsMutexIsEmptiedNotRead()
    {
        using var writer = TrackBuffer.Create(Guid.NewGuid(), Guid.NewGuid(), VideoTrack(8, 2));
        using var reader = TrackBuffer.Open(writer.Resources, long.MaxValue);
        Assert.True(writer.Write(Frame(8, 2, 0), 1, 1, 0, false));
        // Opens the first slot's mutex by name; the thread takes it and ends without releasing it,
        // so the mutex is left abandoned.
        using var slot = WindowsObjects.OpenMutex(writer.Resources.MutexNames[0]);
        var holder = new Thread(() => slot.WaitOne());
        holder.Start();
        holder.Join();

        // The reader returns nothing instead of the frame written before the abandonment, and the
        // next write, sequence 2, is read normally.
        Assert.Empty(reader.Read());
        Assert.True(writer.Write(Frame(8, 2, 9), 2, 2, 0, false));
        Assert.Equal(2UL, Assert.Single(reader.Read()).Sequence);
    }

    public static TheoryData<string> MalformedResources => ["path", "prefix", "bytes", "slots"];

    [Theory]
    [MemberData(nameof(MalformedResources))]
    public void MalformedTrackResourcesAreRefused(string fault)
    {
        using var writer = TrackBuffer.Create(Guid.NewGuid(), Guid.NewGuid(), VideoTrack(8, 2));
        var valid = writer.Resources;
        // Each case breaks one field of otherwise valid resources: a path segment in the mapping
        // name, an event name with a different prefix, twice the real mapping size, or one mutex
        // name too few.
        var resources = fault switch
        {
            "path" => valid with { MappingName = WindowsObjects.Prefix + "./../" + valid.MappingName },
            "prefix" => valid with { EventName = "Other." + valid.EventName },
            "bytes" => valid with { MappingBytes = valid.MappingBytes * 2 },
            _ => valid with { MutexNames = valid.MutexNames[1..] }
        };
        // Open must reject every broken case with the malformedRequest code.
        Assert.Equal("malformedRequest", Assert.Throws<TransportException>(() => TrackBuffer.Open(resources, long.MaxValue)).Code);
    }
}
