/*
 * Client side of a named-pipe control channel to a publisher. OpenAsync connects the pipe, starts
 * a background reader and performs a Hello handshake; the static entry points then either ask a
 * single question and dispose, or subscribe to tracks and map one TrackBuffer per track. The
 * reader matches responses to waiting RequestAsync calls by request id and handles publisher
 * notifications, staging and swapping buffer generations when a track's format changes. Consumers
 * poll ReadAvailable or ReadPacketsAsync, which convert video payloads into the delivery format.
 * The dictionaries, descriptor and connection flags are guarded by gate, and pipe writes are
 * serialized by the writes semaphore.
 */
using System.Collections.Concurrent;
using System.IO.Pipes;
using System.Runtime.CompilerServices;
using System.Text.Json;

namespace Zenvarex.Transport;

public sealed class TransportSubscription : IAsyncDisposable
{
    private readonly NamedPipeClientStream pipe;
    /// <summary>
    /// Serializes writes between RequestAsync callers and the reader's AcceptFormat replies so
    /// their messages never interleave on the pipe.
    /// </summary>
    private readonly SemaphoreSlim writes = new(1, 1);
    private readonly CancellationTokenSource shutdown = new();
    /// <summary>
    /// Pending requests keyed by request id; the reader completes and removes each entry when a
    /// message carrying that id arrives.
    /// </summary>
    private readonly ConcurrentDictionary<Guid, TaskCompletionSource<Message>> requests = new();
    private readonly Dictionary<Guid, TrackBuffer> buffers = [];
    /// <summary>
    /// Staged buffers for offered but not yet activated formats, keyed by generation id rather than
    /// track id, so several offers can wait at once.
    /// </summary>
    private readonly Dictionary<Guid, TrackBuffer> pendingGenerations = [];
    private readonly Dictionary<Guid, TrackDescriptor> deliveryTracks = [];
    private readonly Dictionary<Guid, TrackDescriptor> pendingDeliveryTracks = [];
    /// <summary>
    /// Guards the four dictionaries, descriptor, connected and disposed; TrackBuffer reads, swaps
    /// and disposals all happen under it.
    /// </summary>
    private readonly object gate = new();
    private readonly ReceiverCapabilities capabilities;
    private readonly Task reader;
    private SourceDescriptor descriptor;
    private bool disposed;
    private bool connected = true;
    /// <summary>
    /// Filled from the RequiredFeatures list of the HelloAccepted reply; empty until the handshake
    /// succeeds.
    /// </summary>
    private string[] peerFeatures = [];
    public Guid SubscriptionId { get; private set; }
    public bool IsConnected { get { lock (gate) return connected; } }
    public Exception? DisconnectReason { get; private set; }
    public SourceDescriptor Descriptor { get { lock (gate) return descriptor.Snapshot(); } }
    public IReadOnlyList<TrackDescriptor> Tracks { get { lock (gate) return [.. deliveryTracks.Values.Select(track => track.Snapshot())]; } }

    /// <summary>
    /// The reader starts here, so the pipe must already be connected; RequestAsync relies on this
    /// loop to deliver its responses.
    /// </summary>
    private TransportSubscription(NamedPipeClientStream pipe, SourceDescriptor descriptor, ReceiverCapabilities capabilities)
    {
        this.pipe = pipe;
        this.descriptor = descriptor.Snapshot();
        this.capabilities = capabilities.Snapshot();
        reader = ReadControlAsync();
    }

    /// <summary>
    /// Uses a short-lived connection with default capabilities: handshake, one DescribeSource
    /// request, then disposal by the await using.
    /// </summary>
    public static async Task<SourceDescriptor> DescribeAsync(SourceDescriptor discovered, CancellationToken cancellationToken = default)
    {
        await using var connection = await OpenAsync(discovered, new(), cancellationToken).ConfigureAwait(false);
        var response = await connection.RequestAsync("DescribeSource", new DescribeBody(), cancellationToken).ConfigureAwait(false);
        return Wire.Body<SourceDescriptor>(response);
    }

    /// <summary>
    /// The formats sent are the Source values of the Native entries in the local catalog for the
    /// candidates. The reply is rejected unless it has model version 1, the expected scope and 1 to
    /// 40 entries. Each entry must name a sent format, have non-negative counts, a finite
    /// non-negative time when one is given, and match a locally known option on destination,
    /// operation and both loss flags. For example, a 41-entry catalog or an entry with
    /// MillisecondsPerFrame of NaN throws malformedRequest.
    /// </summary>
    public static async Task<VideoConversionCostCatalog> DescribeVideoConversionCostsAsync(SourceDescriptor discovered, IEnumerable<VideoFormat> candidateFormats, CancellationToken cancellationToken = default)
    {
        var formats = VideoConversionCosts.Describe(candidateFormats).Costs.Where(c => c.Operation == VideoConversionOperation.Native).Select(c => c.Source).ToArray();
        await using var connection = await OpenAsync(discovered, new(), cancellationToken).ConfigureAwait(false);
        if (!connection.peerFeatures.Contains("video.conversionCosts.v1"))
            throw new TransportException("unsupportedFeature", "Peer does not advertise conversion costs; estimates are unknown.");
        var response = await connection.RequestAsync("DescribeVideoConversionCosts", new ConversionCostsBody(formats), cancellationToken).ConfigureAwait(false);
        if (response.Type != "VideoConversionCosts") throw new TransportException("malformedRequest", "Unexpected cost response.");
        var catalog = Wire.Body<VideoConversionCostCatalog>(response);
        if (catalog.ModelVersion != 1 || catalog.Scope != "zenvarex-conversion-only" || catalog.Costs is null ||
            catalog.Costs.Length is < 1 or > 40)
            throw new TransportException("malformedRequest", "Invalid cost catalog.");
        foreach (VideoConversionCost cost in catalog.Costs)
        {
            if (cost is null || !formats.Contains(cost.Source) || cost.EstimatedWorkUnits < 0 ||
                cost.BytesReadPerFrame < 0 || cost.BytesWrittenPerFrame < 0 ||
                (cost.MillisecondsPerFrame is { } milliseconds && (!double.IsFinite(milliseconds) || milliseconds < 0)) ||
                !VideoConversionCosts.GetOptions(cost.Source).Any(known => known.Destination == cost.Destination &&
                    known.Operation == cost.Operation && known.MayLosePrecision == cost.MayLosePrecision &&
                    known.MayClipExcursions == cost.MayClipExcursions))
                throw new TransportException("malformedRequest", "Invalid conversion cost path.");
        }
        return catalog;
    }

    /// <summary>
    /// Flow: describe the source again, choose tracks, check compatibility, subscribe, then map
    /// buffers under the lock. When trackIds is null, every track of the fresh descriptor is
    /// requested. Any failure, including cancellation, disposes the half-built subscription, which
    /// also closes buffers already mapped.
    /// </summary>
    public static async Task<TransportSubscription> ConnectAsync(SourceDescriptor discovered, IEnumerable<Guid>? trackIds = null, ReceiverCapabilities? capabilities = null, CancellationToken cancellationToken = default)
    {
        var source = await OpenAsync(discovered, capabilities ?? new(), cancellationToken).ConfigureAwait(false);
        try
        {
            var described = await source.RequestAsync("DescribeSource", new DescribeBody(), cancellationToken).ConfigureAwait(false);
            var latest = Wire.Body<SourceDescriptor>(described);
            var requested = (trackIds ?? latest.Tracks.Select(t => t.TrackId)).ToArray();
            // Rejects an empty selection and duplicates: for [a, a], Distinct gives 1, which
            // differs from the length 2.
            if (requested.Length is 0 || requested.Distinct().Count() != requested.Length)
                throw new ArgumentException("Select at least one distinct track.");
            foreach (var id in requested)
            {
                var track = latest.Tracks.SingleOrDefault(t => t.TrackId == id) ?? throw new ArgumentException("Unknown selected track.");
                // Evaluate runs before the Subscribe request so an unusable track fails before the
                // publisher allocates anything.
                var result = source.capabilities.Evaluate(latest, track);
                if (result.Status is CompatibilityStatus.Incompatible or CompatibilityStatus.Unavailable)
                    throw new TransportException("unsupportedFormat", result.Reason);
            }
            var response = await source.RequestAsync("Subscribe", new SubscribeBody(latest.SourceId, latest.Revision, requested), cancellationToken).ConfigureAwait(false);
            var accepted = Wire.Body<AcceptedBody>(response);
            // The accepted track ids are compared after sorting, so the publisher may return them
            // in any order, but each requested id must appear exactly once.
            if (accepted.Tracks is null || accepted.SubscriptionId == Guid.Empty || accepted.Tracks.Length != requested.Length ||
                !accepted.Tracks.Select(track => track.Descriptor.TrackId).Order().SequenceEqual(requested.Order()))
                throw new TransportException("malformedRequest", "Subscription resources do not match selected tracks.");
            lock (source.gate)
            {
                // The reader may have ended while Subscribe was in flight; mapping buffers after
                // that would leave them open on a dead connection.
                if (!source.connected) throw new TransportException("sourceUnavailable", "Publisher disconnected while subscribing.");
                source.descriptor = latest;
                foreach (var resources in accepted.Tracks)
                {
                    var native = latest.Tracks.Single(track => track.TrackId == resources.Descriptor.TrackId);
                    if (!Equivalent(native, resources.Descriptor)) throw new TransportException("malformedRequest", "Accepted format differs from requested format.");
                    // Resolve yields the delivery descriptor that ReadAvailable later converts
                    // video payloads into.
                    var result = source.capabilities.Resolve(latest, native, out var delivery);
                    if (result.Status is CompatibilityStatus.Incompatible or CompatibilityStatus.Unavailable)
                        throw new TransportException("unsupportedFormat", result.Reason);
                    source.buffers[resources.Descriptor.TrackId] = TrackBuffer.Open(resources, source.capabilities.MaxMappingBytes);
                    source.deliveryTracks[resources.Descriptor.TrackId] = delivery;
                }
                source.SubscriptionId = accepted.SubscriptionId;
            }
            return source;
        }
        catch
        {
            await source.DisposeAsync().ConfigureAwait(false);
            throw;
        }
    }

    /// <summary>
    /// Compares two descriptors by their JSON text under the shared Wire options, so every
    /// serialized property must match.
    /// </summary>
    private static bool Equivalent(TrackDescriptor left, TrackDescriptor right) => JsonSerializer.Serialize(left, Wire.Json) == JsonSerializer.Serialize(right, Wire.Json);

    /// <summary>
    /// Validates the discovery record, connects with a 5000 ms timeout, then sends Hello with
    /// version 1.0, no features and the local clock frequency. The reply must be HelloAccepted with
    /// version 1.0 and the same clock frequency.
    /// </summary>
    private static async Task<TransportSubscription> OpenAsync(SourceDescriptor source, ReceiverCapabilities capabilities, CancellationToken token)
    {
        if (source is null || source.SourceId == Guid.Empty || source.InstanceId == Guid.Empty ||
            source.ControlEndpoint is null || !source.ControlEndpoint.StartsWith(WindowsObjects.PipePrefix + ".", StringComparison.Ordinal) || source.ControlEndpoint.Length > 240)
            throw new ArgumentException("Invalid discovery endpoint.");
        var pipe = new NamedPipeClientStream(".", source.ControlEndpoint, PipeDirection.InOut,
            PipeOptions.CurrentUserOnly | PipeOptions.Asynchronous);
        TransportSubscription? result = null;
        try
        {
            await pipe.ConnectAsync(5000, token).ConfigureAwait(false);
            result = new(pipe, source, capabilities);
            var hello = await result.RequestAsync("Hello", new HelloBody(1, 0, [], TransportClock.Frequency), token).ConfigureAwait(false);
            var body = Wire.Body<HelloBody>(hello);
            if (hello.Type != "HelloAccepted" || body.Major != 1 || body.Minor != 0 || body.QpcFrequency != TransportClock.Frequency)
                throw new TransportException("versionMismatch", "Publisher protocol or clock mismatch.");
            result.peerFeatures = body.RequiredFeatures ?? [];
            return result;
        }
        catch { if (result is not null) await result.DisposeAsync().ConfigureAwait(false); else pipe.Dispose(); throw; }
    }

    /// <summary>
    /// Registers the completion before writing, so a response that arrives quickly still finds its
    /// entry. The wait gets a 5-second budget linked to the caller's token and shutdown, and an
    /// Error reply is turned into a TransportException carrying its code and message.
    /// </summary>
    private async Task<Message> RequestAsync(string type, object? body, CancellationToken token)
    {
        Guid id = Guid.NewGuid();
        // Asynchronous continuations stop the caller's code from running inline on the reader loop
        // when TrySetResult is called.
        TaskCompletionSource<Message> completion = new(TaskCreationOptions.RunContinuationsAsynchronously);
        requests[id] = completion;
        using CancellationTokenSource timeout = CancellationTokenSource.CreateLinkedTokenSource(token, shutdown.Token);
        timeout.CancelAfter(TimeSpan.FromSeconds(5));
        try
        {
            await Wire.WriteAsync(pipe, writes, Wire.Create(type, id, body), timeout.Token).ConfigureAwait(false);
            var response = await completion.Task.WaitAsync(timeout.Token).ConfigureAwait(false);
            if (response.Type == "Error") { var error = Wire.Body<ErrorBody>(response); throw new TransportException(error.Code, error.Message); }
            return response;
        }
        finally { requests.TryRemove(id, out _); }
    }

    /// <summary>
    /// Any exception, including a malformed notification or a failed read, ends the loop; only the
    /// first reason is recorded in DisconnectReason.
    /// </summary>
    private async Task ReadControlAsync()
    {
        try
        {
            while (!shutdown.IsCancellationRequested)
            {
                var message = await Wire.ReadAsync(pipe, shutdown.Token).ConfigureAwait(false);
                // A reply whose id is no longer registered, for example after a timeout, is
                // dropped.
                if (message.RequestId is Guid id) { if (requests.TryRemove(id, out var completion)) completion.TrySetResult(message); continue; }
                switch (message.Type)
                {
                    case "SourceChanged":
                        var next = Wire.Body<SourceDescriptor>(message);
                        lock (gate)
                        {
                            // A change must keep the same source and instance identity; anything
                            // else ends the connection.
                            if (next.SourceId != descriptor.SourceId || next.InstanceId != descriptor.InstanceId || next.Tracks is null)
                                throw new TransportException("malformedRequest", "Source identity changed unexpectedly.");
                            descriptor = next;
                        }
                        break;
                    case "FormatOffered":
                        var offer = Wire.Body<FormatBody>(message);
                        lock (gate)
                        {
                            // The offer must target a subscribed track and keep that track's kind.
                            if (!buffers.TryGetValue(offer.TrackId, out var current) || offer.Resources.Descriptor.TrackId != offer.TrackId ||
                                current.Resources.Descriptor.Kind != offer.Resources.Descriptor.Kind)
                                throw new TransportException("malformedRequest", "Format offer does not match subscribed track.");
                            var result = capabilities.Resolve(descriptor, offer.Resources.Descriptor, out var delivery);
                            if (result.Status is CompatibilityStatus.Incompatible or CompatibilityStatus.Unavailable)
                                throw new TransportException("unsupportedFormat", result.Reason);
                            // The new mapping is staged; the active buffer stays in use until
                            // FormatActivated names this generation.
                            pendingGenerations[offer.Resources.GenerationId] = TrackBuffer.Open(offer.Resources, capabilities.MaxMappingBytes);
                            pendingDeliveryTracks[offer.Resources.GenerationId] = delivery;
                        }
                        // The acknowledgement is sent after leaving the lock, because awaiting is
                        // not allowed inside a lock block.
                        await Wire.WriteAsync(pipe, writes, Wire.Create("AcceptFormat", null, new GenerationBody(offer.TrackId, offer.Resources.GenerationId)), shutdown.Token).ConfigureAwait(false);
                        break;
                    case "FormatActivated":
                        var activated = Wire.Body<GenerationBody>(message);
                        lock (gate)
                        {
                            if (!pendingGenerations.TryGetValue(activated.GenerationId, out var pending) || pending.Resources.Descriptor.TrackId != activated.TrackId)
                                throw new TransportException("malformedRequest", "Unknown activated generation.");
                            pendingGenerations.Remove(activated.GenerationId);
                            // The old buffer is disposed under the lock, so a concurrent
                            // ReadAvailable never reads a closed mapping.
                            buffers[activated.TrackId].Dispose();
                            buffers[activated.TrackId] = pending;
                            deliveryTracks[activated.TrackId] = pendingDeliveryTracks[activated.GenerationId];
                            pendingDeliveryTracks.Remove(activated.GenerationId);
                        }
                        break;
                    default: throw new TransportException("malformedRequest", "Unexpected publisher notification.");
                }
            }
        }
        catch (Exception ex) { DisconnectReason ??= ex; }
        finally
        {
            // Teardown order: mark disconnected and close mappings, cancel shutdown to wake linked
            // waits, dispose the pipe, then fail any request still waiting.
            lock (gate) { connected = false; CloseBuffers(); }
            shutdown.Cancel();
            pipe.Dispose();
            foreach (var completion in requests.Values) completion.TrySetException(DisconnectReason ?? new TransportException("sourceUnavailable", "Publisher disconnected."));
        }
    }

    /// <summary>
    /// Copies the native and delivery descriptors and reads packets under the lock; video
    /// conversion then runs outside it. Returns an empty list after disconnect or disposal, and
    /// throws for a track that was never subscribed.
    /// </summary>
    public IReadOnlyList<ReceivedPacket> ReadAvailable(Guid trackId)
    {
        TrackDescriptor delivery;
        TrackDescriptor native;
        IReadOnlyList<ReceivedPacket> packets;
        lock (gate)
        {
            if (!connected || disposed) return [];
            if (!buffers.TryGetValue(trackId, out var buffer)) throw new ArgumentException("Track is not subscribed.");
            native = buffer.Resources.Descriptor;
            delivery = deliveryTracks[trackId];
            try { packets = buffer.Read(); }
            catch (TransportException ex) { DisconnectReason = ex; connected = false; shutdown.Cancel(); pipe.Dispose(); throw; }
        }
        if (native.Kind is not TrackKind.Video) return packets;
        // Each video packet is relabelled with the delivery format; when the native and delivery
        // formats compare equal, the payload passes through unconverted.
        return [.. packets.Select(packet => packet with { Video = delivery.Video, Payload = native.Video == delivery.Video ? packet.Payload : VideoFormatConverter.Convert(packet.Payload, native.Video!, delivery.Video) })];
    }

    /// <summary>
    /// Polls ReadAvailable, sleeping 10 ms after an empty read, and ends quietly once the
    /// connection drops.
    /// </summary>
    public async IAsyncEnumerable<ReceivedPacket> ReadPacketsAsync(Guid trackId,
        [EnumeratorCancellation] CancellationToken cancellationToken = default)
    {
        while (IsConnected)
        {
            cancellationToken.ThrowIfCancellationRequested();
            var packets = ReadAvailable(trackId);
            foreach (var packet in packets) yield return packet;
            if (packets.Count is 0) await Task.Delay(TimeSpan.FromMilliseconds(10), cancellationToken).ConfigureAwait(false);
        }
    }

    /// <summary>
    /// Callers must hold gate; the dictionaries are plain Dictionary instances shared with the
    /// reader.
    /// </summary>
    private void CloseBuffers()
    {
        foreach (var buffer in buffers.Values) buffer.Dispose();
        buffers.Clear();
        foreach (var buffer in pendingGenerations.Values) buffer.Dispose();
        pendingGenerations.Clear();
        deliveryTracks.Clear();
        pendingDeliveryTracks.Clear();
    }

    public async ValueTask DisposeAsync()
    {
        // Stop the control reader and wait for it to leave its final
        // TrackBuffer operations before closing any mapping.
        shutdown.Cancel();
        // The reader's outcome is ignored here; it is already recorded in DisconnectReason.
        try { await reader.ConfigureAwait(false); }
        catch { }
        finally
        {
            // Setting disposed makes later ReadAvailable calls return an empty list instead of
            // touching closed buffers.
            lock (gate) { disposed = true; connected = false; CloseBuffers(); }
            pipe.Dispose();
            shutdown.Dispose();
            writes.Dispose();
        }
    }
}
