/*
 * Feeds NDI and ZENVAREX outputs from a CoreTab, directly or through an OutputRoute. The NDI test
 * records what a fake sender receives. The ZENVAREX test subscribes to the published source over
 * the transport and compares packets with the rendered pixels. Further tests check the failure on
 * a missing NDI runtime and the arguments each output refuses. Sender and output threads run on
 * their own, so results are awaited with Wait.Until or read through Interlocked and Volatile.
 */
using BroadcastBrowser.App;
using BroadcastBrowser.Core;
using Zenvarex.Transport;
using AlphaMode = BroadcastBrowser.Core.AlphaMode;

namespace BroadcastBrowser.Tests.App;

/// <summary>NDI and ZENVAREX outputs fed from a routed tab.</summary>
public sealed class OutputTests
{
    /// <summary>
    /// The 720p30 mode from NDI's list also serves the ZENVAREX and refusal tests as the accepted
    /// format.
    /// </summary>
    static readonly VideoMode Mode = NdiOutputProvider.Modes.First(mode => mode.Id == "720p30");

    /// <summary>Renders one patterned frame into the tab and returns its pixels.</summary>
    static byte[] Render(CoreTab tab)
    {
        var frame = new VideoFrame(Mode.Width, Mode.Height);
        // Byte i holds i × 7, cut to 8 bits, so a misplaced or reordered row changes the
        // comparison.
        var pixels = Enumerable.Range(0, frame.Stride * frame.Height).Select(index => (byte)(index * 7)).ToArray();
        pixels.CopyTo(frame.Pixels, 0);
        tab.Frames.Publish(frame);
        return pixels;
    }

    /// <summary>Records what NDI would send; each call takes a millisecond, as a clocked sender paces.</summary>
    sealed class RecordingSender : INdiSender
    {
        public byte[]? FirstFrame;
        public float[]? FirstSound;
        public int Frames;
        public bool Disposed;
        public string SourceName => "STUDIO (Broadcast Browser · Program)";
        public int ConnectionCount => 2;
        public void Send(byte[] pixels, VideoMode mode)
        {
            // Only the first frame's Width × Height × 4 bytes are kept, which is exactly what the
            // test compares with the rendered pixels.
            FirstFrame ??= pixels[..(mode.Width * mode.Height * 4)];
            // Send runs on the output's thread while the test polls Frames, hence Interlocked here
            // and Volatile.Read in the test.
            Interlocked.Increment(ref Frames);
            Thread.Sleep(1);
        }
        public void SendAudio(float[] planar, int samples)
        {
            // Leading silent buffers are skipped. samples × 2 keeps both planes of the first
            // buffer with sound.
            if (FirstSound is null && planar.Any(sample => sample != 0)) FirstSound = planar[..(samples * 2)];
            Thread.Sleep(1);
        }
        public void Dispose() => Disposed = true;
    }

    [Fact]
    public async Task NdiOutputSendsTheRoutedPictureAndPlanarSoundUntilStopped()
    {
        using var tab = new CoreTab();
        var pixels = Render(tab);
        var route = new OutputRoute("Program");
        route.Take(tab);
        var sender = new RecordingSender();
        var output = new NdiOutput(() => sender) { AudioReader = new AudioRouteReader(route) };
        // 4,800 interleaved pairs of left 0.125 and right −0.25.
        tab.Audio.Publish(Enumerable.Repeat(new[] { 0.125f, -0.25f }, 4800).SelectMany(pair => pair).ToArray());
        output.Start(new OutputSettings(Mode, false, AlphaMode.Premultiplied), route.AcquireFrame, () => route.Scale);
        await Wait.Until(() => Volatile.Read(ref sender.Frames) >= 3 && Volatile.Read(ref sender.FirstSound) is not null);
        Assert.Equal(pixels, sender.FirstFrame);
        // Left fills the first half, right the second, at NDI's level of ten times the browser's.
        Assert.Equal((1.25f, -2.5f), (sender.FirstSound![0], sender.FirstSound[480]));
        Assert.Equal("NDI sender active as STUDIO (Broadcast Browser · Program) · 2 receivers connected", output.Statistics.InputStatus);
        output.Dispose();
        Assert.True(sender.Disposed);
        // Disposing the output clears its status as well as disposing the sender.
        Assert.Null(output.Statistics.InputStatus);
    }

    [Fact]
    public void MissingNdiRuntimeFaultsTheStartAndIsReported()
    {
        // This constructor loads the real NDI runtime, so the test expects that runtime to be
        // absent. Start must throw and leave the same message in Statistics.Error.
        using var output = new NdiOutput("Program");
        var failure = Assert.Throws<InvalidOperationException>(() =>
            output.Start(new OutputSettings(Mode, false, AlphaMode.Opaque), () => null, () => ScaleMode.Fit));
        Assert.StartsWith("NDI runtime not found", failure.Message);
        Assert.Equal(failure.Message, output.Statistics.Error);
    }

    [Fact]
    public async Task NamedZenvarexOutputPublishesTheRoutedPictureToASubscriber()
    {
        var sourceId = Guid.NewGuid();
        var id = "zenvarex:" + sourceId.ToString("N");
        var provider = new ZenvarexOutputProvider();
        // Of the two configured outputs, only the one with a zenvarex id is listed after the
        // new-output entry. The entry with id preview:1 does not appear.
        provider.Configure([new("Program", "preview:1", "720p30"), new("Studio feed", id, "720p30")]);
        var devices = provider.EnumerateDevices();
        Assert.Equal([ZenvarexOutputProvider.NewOutputId, id], devices.Select(device => device.Id));
        using var tab = new CoreTab();
        var pixels = Render(tab);
        // The name is given with surrounding spaces and is published trimmed, as the check on
        // found.Name shows.
        using var output = (ZenvarexOutput)provider.CreateNamed(devices[1], " Studio feed ");
        output.Start(new OutputSettings(Mode, false, AlphaMode.Premultiplied), tab.AcquireFrame!, () => ScaleMode.Fit);
        // The source id is the GUID written in the id as 32 hex digits without dashes.
        var found = TransportDiscovery.GetSources().Single(source => source.SourceId == sourceId);
        Assert.Equal("Studio feed", found.Name);
        await using (var subscription = await TransportSubscription.ConnectAsync(found, [ZenvarexOutput.VideoTrackId]))
        {
            using var timeout = new CancellationTokenSource(TimeSpan.FromSeconds(10));
            await using var packets = subscription.ReadPacketsAsync(ZenvarexOutput.VideoTrackId, timeout.Token).GetAsyncEnumerator(timeout.Token);
            Assert.True(await packets.MoveNextAsync());
            Assert.Equal(pixels, packets.Current.Payload);
            // The subscription counts as active while it is open.
            Assert.Equal(1, output.ActiveVideoSubscriptions);
        }
        output.Stop();
        Assert.Null(output.Statistics.Error);
        // Stop withdraws the source from discovery and records no error.
        Assert.DoesNotContain(TransportDiscovery.GetSources(), source => source.SourceId == sourceId);
    }

    /// <summary>
    /// Each case must throw: the new-output id, an all-zero id, a name of only a space, and a name
    /// containing a NUL character.
    /// </summary>
    [Theory]
    [InlineData("zenvarex:new", "Studio feed")]
    [InlineData("zenvarex:00000000000000000000000000000000", "Studio feed")]
    [InlineData("zenvarex:6f9619ff8b86d011b42d00cf4fc964ff", " ")]
    [InlineData("zenvarex:6f9619ff8b86d011b42d00cf4fc964ff", "Studio\0feed")]
    public void ZenvarexOutputNeedsItsOwnIdentityAndAName(string id, string name) =>
        Assert.Throws<ArgumentException>(() => new ZenvarexOutputProvider().CreateNamed(new(id, name, "zenvarex", NdiOutputProvider.Modes), name));

    /// <summary>
    /// An unlisted mode is refused by both outputs. NDI refuses external keying and ZENVAREX
    /// refuses internal keying. The NDI sender factory throws InvalidOperationException, and
    /// Assert.Throws needs exactly ArgumentException. The refusal must therefore come before any
    /// sender is created.
    /// </summary>
    [Theory]
    [InlineData(false, KeyingMode.Off, "unlisted")]
    [InlineData(false, KeyingMode.External, "720p30")]
    [InlineData(true, KeyingMode.Off, "unlisted")]
    [InlineData(true, KeyingMode.Internal, "720p30")]
    public void NetworkOutputsRefuseFormatsAndKeyingTheyCannotCarry(bool zenvarex, KeyingMode keying, string modeId)
    {
        var mode = modeId == Mode.Id ? Mode : new VideoMode(modeId, modeId, 640, 360, 1, 7);
        using IVideoOutput output = zenvarex ? new ZenvarexOutput(Guid.NewGuid(), "Program") : new NdiOutput(() => throw new InvalidOperationException("Not started."));
        Assert.Throws<ArgumentException>(() => output.Start(new OutputSettings(mode, false, AlphaMode.Premultiplied, keying), () => null, () => ScaleMode.Fit));
    }
}
