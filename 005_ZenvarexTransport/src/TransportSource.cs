/*
 * Publishes video and audio frames from one source to subscribers in other processes, using a
 * named-pipe control channel per connection plus per-track buffers whose sizes count against a
 * memory budget. The constructor validates the source, claims a named mutex for its ID, registers
 * the descriptor in the catalog and starts a listener loop and a one-second heartbeat loop. The
 * listener gives each connection a Session, which does the Hello handshake and then answers
 * describe, subscribe and format-acceptance requests. The Publish methods run under `gate` and
 * copy each frame into every subscribed session's buffer. Locks are always taken as owner `gate`
 * first, then a session's `sync`. ReconfigureAsync and DisposeAsync are serialized through the
 * `reconfigure` semaphore.
 */
using System.Collections.Concurrent;
using System.Diagnostics;
using System.IO.MemoryMappedFiles;
using System.IO.Pipes;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using System.Text.Json;

namespace Zenvarex.Transport;

public sealed class TransportSource : IAsyncDisposable
{
    /// <summary>
    /// One value per process, used as InstanceId for every source created in it, and combined with
    /// the source ID to form the control endpoint name.
    /// </summary>
    static readonly Guid ProcessInstanceId = Guid.NewGuid();
    /// <summary>
    /// Gets an upsert on every descriptor change and on every heartbeat, and is cleared of this
    /// source's entry in DisposeAsync.
    /// </summary>
    readonly Catalog catalog;
    /// <summary>
    /// Held for the object's lifetime so that a second publisher for the same source ID fails in
    /// its constructor, and released in DisposeAsync.
    /// </summary>
    readonly Mutex identity;
    /// <summary>
    /// Guards `descriptor`, `tracks` and their TrackState fields, `memoryBytes` and `disposed`;
    /// sessions take it before their own `sync`.
    /// </summary>
    readonly object gate = new();
    readonly PublisherOptions options;
    /// <summary>
    /// Admits one ReconfigureAsync at a time; DisposeAsync also waits on it so that a running
    /// reconfiguration ends before the catalog entry is removed.
    /// </summary>
    readonly SemaphoreSlim reconfigure = new(1, 1);
    /// <summary>
    /// Its keys are fixed by the constructor; ReconfigureAsync only replaces the value of a key
    /// that GetTrack has already found.
    /// </summary>
    readonly Dictionary<Guid, TrackState> tracks;
    /// <summary>
    /// Keyed by a per-connection ID; the listener adds an entry and RunSessionAsync removes it when
    /// that session ends.
    /// </summary>
    readonly ConcurrentDictionary<Guid, Session> sessions = new();
    /// <summary>
    /// Running session tasks; their count caps accepted connections, and each entry is removed by a
    /// continuation once its task completes.
    /// </summary>
    readonly ConcurrentDictionary<Guid, Task> connections = new();
    readonly CancellationTokenSource shutdown = new();
    readonly Task listener;
    readonly Task heartbeat;
    /// <summary>
    /// Swapped for `with` copies; each change increments Revision, but heartbeats only refresh
    /// HeartbeatQpc.
    /// </summary>
    SourceDescriptor descriptor;
    /// <summary>
    /// Total buffer bytes reserved by all sessions, changed only while `gate` is held.
    /// </summary>
    long memoryBytes;
    bool disposed;
    public Exception? BackgroundError { get; private set; }
    public Exception? LastConnectionError { get; private set; }
    public SourceDescriptor Descriptor { get { lock (gate) return descriptor.Snapshot(); } }
    /// <summary>
    /// Not under `gate`; each session's flag is read under that session's own lock, so the count
    /// can already be stale when returned.
    /// </summary>
    public int SubscriberCount { get { return sessions.Values.Count(session => session.IsSubscribed); } }
    public int VideoSubscriberCount { get { return sessions.Values.Count(session => session.HasVideoSubscription); } }
    /// <summary>
    /// Arguments are checked before the mutex is claimed, so bad input never takes the source ID.
    /// Limits: names up to 128 characters, MaxSubscribers 1–128, a positive memory budget, and 1–8
    /// tracks with distinct IDs.
    /// </summary>
    public TransportSource(Guid sourceId, string name, string applicationId, string applicationName, IEnumerable<TrackDescriptor> tracks, PublisherOptions? options = null)
    {
        if (sourceId == Guid.Empty || string.IsNullOrWhiteSpace(name) || name.Length > 128 || string.IsNullOrWhiteSpace(applicationId)
            || applicationId.Length > 128 || string.IsNullOrWhiteSpace(applicationName) || applicationName.Length > 128)
            throw new ArgumentException("Valid source identity, name and application identity are required.");
        this.options = options ?? new();
        if (this.options.MaxSubscribers is < 1 or > 128 || this.options.MaxSharedMemoryBytes <= 0) throw new ArgumentException("Invalid publisher limits.");
        var upstream = TransportRouting.Normalize(this.options.UpstreamSourceIds);
        var tracksArray = tracks.Select(track => track.Snapshot()).ToArray();
        if (tracksArray.Length is < 1 or > 8 || tracksArray.Select(track => track.TrackId).Distinct().Count() != tracksArray.Length)
            throw new ArgumentException("A source requires 1–8 uniquely identified tracks.");
        foreach (var track in tracksArray) track.Validate();
        this.tracks = tracksArray.ToDictionary(track => track.TrackId, track => new TrackState(track));
        // `owner` is false when another handle already holds this name; the handle is then
        // released and construction fails with identityCollision.
        identity = WindowsObjects.Mutex($"{WindowsObjects.Prefix}.Source.{sourceId:N}", out var owner);
        if (!owner) { identity.Dispose(); throw new TransportException("identityCollision", "Another publisher owns this source ID."); }
        var instance = ProcessInstanceId;
        using var process = Process.GetCurrentProcess();
        // Starts at Revision 1 in the Ready state. The endpoint joins the pipe prefix, process
        // instance and source ID, both as 32 hex digits without dashes.
        descriptor = new()
        {
            SourceId = sourceId, InstanceId = instance, Name = name, ApplicationId = applicationId,
            ApplicationName = applicationName, Revision = 1, State = SourceState.Ready, Tracks = tracksArray,
            UpstreamSourceIds = upstream, ControlEndpoint = $"{WindowsObjects.PipePrefix}.{instance:N}.{sourceId:N}",
            ProcessId = process.Id, ProcessCreationTimeUtc = process.StartTime.ToUniversalTime().ToFileTimeUtc(),
            HeartbeatQpc = TransportClock.Timestamp,
        };
        // If creating the catalog or the first upsert throws, everything built so far is released;
        // `catalog?` allows for the catalog constructor itself having failed.
        try { catalog = new(); catalog.Upsert(descriptor); }
        catch { catalog?.Dispose(); identity.Dispose(); shutdown.Dispose(); reconfigure.Dispose(); throw; }
        // Both loops read `descriptor` and `catalog`, so they start only after these are set.
        listener = ListenAsync();
        heartbeat = HeartbeatAsync();
    }
    /// <summary>
    /// Sequence counts every publish call and SampleIndex counts audio frames, both including
    /// dropped packets. A new TrackState from ReconfigureAsync starts at zero, so the next packet
    /// is sequence 1 and is flagged as a discontinuity.
    /// </summary>
    sealed class TrackState(TrackDescriptor descriptor)
    {
        internal TrackDescriptor Descriptor = descriptor; internal ulong Sequence; internal ulong SampleIndex; internal bool Reconfiguring;
    }
    /// <summary>
    /// Does nothing when the normalized list equals the current one element by element. The catalog
    /// is updated before `descriptor` is assigned, so a failed upsert leaves the descriptor
    /// unchanged.
    /// </summary>
    public void UpdateDependencies(IEnumerable<Guid> upstreamSourceIds)
    {
        var upstream = TransportRouting.Normalize(upstreamSourceIds);
        lock (gate)
        {
            ObjectDisposedException.ThrowIf(disposed, this);
            if (descriptor.UpstreamSourceIds.SequenceEqual(upstream)) return;
            var next = descriptor with { UpstreamSourceIds = upstream, Revision = descriptor.Revision + 1, HeartbeatQpc = TransportClock.Timestamp };
            catalog.Upsert(next);
            descriptor = next;
        }
    }
    /// <summary>
    /// Returns how many sessions accepted the frame; 0 means dropped or not subscribed. The raster
    /// must be exactly PayloadBytes long.
    /// </summary>
    public int PublishVideo(Guid trackId, ReadOnlySpan<byte> pixels, long timestampQpc, long durationQpc = 0, bool discontinuity = false)
    {
        lock (gate)
        {
            var track = GetTrack(trackId, TrackKind.Video);
            if (pixels.Length != track.Descriptor.Video.PayloadBytes || timestampQpc < 0 || durationQpc < 0)
                throw new ArgumentException("Invalid raster length or timestamp.");
            var format = track.Descriptor.Video;
            // For opaque BGRA8, each pixel's alpha is the fourth byte: with Stride 16, pixel x=1
            // of row 1 is checked at 16 + 4 + 3 = 23. Row padding beyond Width × 4 is not
            // examined.
            if (format.PixelFormat == VideoPixelFormats.Bgra8 && format.Alpha == AlphaMode.Opaque)
                for (var row = 0; row < format.Height; ++row) for (var x = 0; x < format.Width; ++x)
                    if (pixels[row * format.Stride + x * 4 + 3] != 255) throw new ArgumentException("Opaque video requires alpha 255.");
            // The sequence is advanced before the drop check, so packets skipped while
            // reconfiguring or not Ready/Running still use a number. Subscribers see the gap. A
            // value of 1 marks the first packet of a track and is always flagged as a
            // discontinuity.
            var sequence = checked(++track.Sequence);
            if (track.Reconfiguring || !CanPublish(track)) return 0;
            var delivered = 0;
            foreach (var session in sessions.Values)
                if (session.Publish(trackId, pixels, sequence, timestampQpc, durationQpc, discontinuity || sequence == 1)) ++delivered;
            return delivered;
        }
    }
    /// <summary>
    /// Samples are interleaved frames of Channels floats: 960 samples in stereo are 480 frames,
    /// which must not exceed MaxFramesPerPacket. Non-finite samples are rejected before any counter
    /// moves.
    /// </summary>
    public int PublishAudio(Guid trackId, ReadOnlySpan<float> samples, long timestampQpc, bool discontinuity = false)
    {
        lock (gate)
        {
            var track = GetTrack(trackId, TrackKind.Audio);
            var format = track.Descriptor.Audio;
            if (samples.Length == 0 || samples.Length % format.Channels != 0 || samples.Length / format.Channels > format.MaxFramesPerPacket || timestampQpc < 0)
                throw new ArgumentException("Audio packets must contain complete sample frames within the negotiated limit.");
            foreach (var sample in samples) if (!float.IsFinite(sample)) throw new ArgumentException("PCM samples must be finite.");
            var frames = (uint)(samples.Length / format.Channels);
            var sequence = checked(++track.Sequence);
            // Index of this packet's first frame. The counter advances even for dropped packets,
            // so it keeps counting frames that passed in time.
            var sampleIndex = track.SampleIndex;
            track.SampleIndex = checked(track.SampleIndex + frames);
            if (track.Reconfiguring || !CanPublish(track)) return 0;
            // Duration in clock ticks: 480 frames at 48,000 Hz with a frequency of 10,000,000
            // gives 480 × 10,000,000 / 48,000 = 100,000.
            var duration = checked((long)Math.Round(frames * (double)TransportClock.Frequency / format.SampleRate));
            var delivered = 0;
            foreach (var session in sessions.Values)
                if (session.Publish(trackId, MemoryMarshal.AsBytes(samples), sequence, timestampQpc, duration, discontinuity || sequence == 1, sampleIndex, (int)frames)) ++delivered;
            return delivered;
        }
    }
    /// <summary>
    /// Frames flow only when both the source and the track are Ready or Running.
    /// </summary>
    bool CanPublish(TrackState track) =>
        descriptor.State is SourceState.Ready or SourceState.Running &&
        track.Descriptor.State is SourceState.Ready or SourceState.Running;
    /// <summary>
    /// Callers hold `gate`. It throws ObjectDisposedException after disposal, and ArgumentException
    /// for an unknown ID or a track of the other kind.
    /// </summary>
    TrackState GetTrack(Guid id, TrackKind kind)
    {
        ObjectDisposedException.ThrowIf(disposed, this);
        if (!tracks.TryGetValue(id, out var track) || track.Descriptor.Kind != kind)
            throw new ArgumentException("Unknown or mismatched track.");
        return track;
    }
    /// <summary>
    /// Enum.IsDefined rejects numeric casts to values outside SourceState. Only the catalog copy
    /// gets a fresh heartbeat timestamp; the stored descriptor keeps its own.
    /// </summary>
    public async Task UpdateStatusAsync(string name, SourceState state, CancellationToken cancellationToken = default)
    {
        if (string.IsNullOrWhiteSpace(name) || name.Length > 128 || !Enum.IsDefined(state)) throw new ArgumentException("Invalid name or state.");
        SourceDescriptor snapshot;
        lock (gate)
        {
            ObjectDisposedException.ThrowIf(disposed, this);
            descriptor = descriptor with { Name = name, State = state, Revision = descriptor.Revision + 1 };
            snapshot = descriptor.Snapshot();
            catalog.Upsert(snapshot with { HeartbeatQpc = TransportClock.Timestamp });
        }
        // Runs after `gate` is released and goes to every connected session, subscribed or not; a
        // session whose send fails is closed rather than failing this call.
        await Task.WhenAll(sessions.Values.Select(session => session.NotifyAsync("SourceChanged", snapshot, cancellationToken))).ConfigureAwait(false);
    }
    /// <summary>
    /// Order: mark the track so that publishes drop and new subscriptions are refused, offer a new
    /// buffer to each current session, then replace the track, bump the revision, update the
    /// catalog and notify sessions.
    /// </summary>
    public async Task ReconfigureAsync(TrackDescriptor replacement, CancellationToken cancellationToken = default)
    {
        replacement = replacement.Snapshot();
        replacement.Validate();
        await reconfigure.WaitAsync(cancellationToken).ConfigureAwait(false);
        Session[] snapshotSessions;
        try
        {
            SourceDescriptor snapshot;
            lock (gate)
            {
                // Publishing this track drops frames from here on, and Subscribe refuses with
                // sourceChanged, so no session can join between the snapshot and the swap.
                GetTrack(replacement.TrackId, replacement.Kind).Reconfiguring = true;
                snapshotSessions = sessions.Values.ToArray();
            }
            await Task.WhenAll(snapshotSessions.Select(session => session.ReplaceAsync(replacement))).ConfigureAwait(false);
            lock (gate)
            {
                ObjectDisposedException.ThrowIf(disposed, this);
                // A fresh TrackState resets Sequence and SampleIndex and clears Reconfiguring.
                tracks[replacement.TrackId] = new(replacement);
                descriptor = descriptor with { Revision = descriptor.Revision + 1, Tracks = tracks.Values.Select(track => track.Descriptor).ToArray() };
                snapshot = descriptor.Snapshot();
                catalog.Upsert(snapshot with { HeartbeatQpc = TransportClock.Timestamp });
            }
            // Uses the shutdown token rather than the caller's, so cancelling the call does not
            // cut off the notification.
            await Task.WhenAll(sessions.Values.Select(session => session.NotifyAsync("SourceChanged", snapshot, shutdown.Token))).ConfigureAwait(false);
        }
        finally { reconfigure.Release(); }
    }

    /// <summary>
    /// Creates one pipe instance per iteration and waits for a client. Connections from another
    /// session, or beyond twice MaxSubscribers (8 when MaxSubscribers is 4), are closed at once.
    /// The subscriber limit itself is enforced in Subscribe.
    /// </summary>
    async Task ListenAsync()
    {
        try
        {
            while (!shutdown.IsCancellationRequested)
            {
                var pipe = WindowsObjects.PipeServer(descriptor.ControlEndpoint);
                try { await pipe.WaitForConnectionAsync(shutdown.Token).ConfigureAwait(false); }
                catch { pipe.Dispose(); throw; }
                if (!WindowsObjects.IsSameSession(pipe.SafePipeHandle) || connections.Count >= options.MaxSubscribers * 2)
                { pipe.Dispose(); continue; }
                var connectionId = Guid.NewGuid();
                var session = new Session(this, pipe);
                sessions[connectionId] = session;
                var task = RunSessionAsync(connectionId, session);
                connections[connectionId] = task;
                // Attached only after the task is stored, so removal always follows insertion even
                // when the session ends at once.
                _ = task.ContinueWith(_ => connections.TryRemove(connectionId, out var _), TaskScheduler.Default);
            }
        }
        catch (OperationCanceledException) when (shutdown.IsCancellationRequested) { }
        catch (Exception exception) { BackgroundError = exception; shutdown.Cancel(); }
    }
    /// <summary>
    /// Whatever way the session ends, it leaves `sessions` and releases its pipe, buffers and
    /// memory reservation.
    /// </summary>
    async Task RunSessionAsync(Guid id, Session session)
    {
        try { await session.RunAsync().ConfigureAwait(false); }
        finally { sessions.TryRemove(id, out _); session.Dispose(); }
    }
    /// <summary>
    /// Each second the catalog gets the current descriptor with a new timestamp; Revision is not
    /// changed.
    /// </summary>
    async Task HeartbeatAsync()
    {
        using var timer = new PeriodicTimer(TimeSpan.FromSeconds(1));
        try
        {
            while (await timer.WaitForNextTickAsync(shutdown.Token).ConfigureAwait(false))
            {
                lock (gate) catalog.Upsert(descriptor with { HeartbeatQpc = TransportClock.Timestamp });
            }
        }
        catch (OperationCanceledException) when (shutdown.IsCancellationRequested) { }
        catch (Exception exception) { BackgroundError = exception; shutdown.Cancel(); }
    }
    /// <summary>
    /// One per connection. It owns the pipe, one buffer per subscribed track and any pending format
    /// offers; `closed` makes Dispose run only once and makes Publish and Subscribe refuse.
    /// </summary>
    sealed class Session : IDisposable
    {
        internal bool IsSubscribed { get { lock (sync) return buffers.Count > 0 && !closed; } }
        internal bool HasVideoSubscription
        {
            get
            {
                lock (sync) return !closed && buffers.Values.Any(buffer =>
                    buffer.Resources.Descriptor.Kind == TrackKind.Video);
            }
        }
        TransportSource owner;
        NamedPipeServerStream pipe;
        readonly object sync = new();
        /// <summary>
        /// Lets only one message be written to the pipe at a time, since replies, notifications and
        /// format offers can be sent concurrently.
        /// </summary>
        readonly SemaphoreSlim writes = new(1, 1);
        readonly Dictionary<Guid, TrackBuffer> buffers = new();
        /// <summary>
        /// Pending offers keyed by the offered buffer's generation ID, holding the track ID and the
        /// signal completed by AcceptFormat.
        /// </summary>
        readonly Dictionary<Guid, (Guid Offer, TaskCompletionSource<bool> Accepted)> offers = [];
        Guid subscriptionId;
        /// <summary>
        /// This session's share of the owner's `memoryBytes`, subtracted again in Dispose.
        /// </summary>
        long reservedBytes;
        bool closed;
        public Session(TransportSource owner, NamedPipeServerStream pipe)
        {
            this.owner = owner; this.pipe = pipe;
        }
        /// <summary>
        /// False when the session is closed, the track is not subscribed or the buffer's Write
        /// returns false.
        /// </summary>
        internal bool Publish(Guid id, ReadOnlySpan<byte> bytes, ulong sequence, long timestamp, long duration, bool discontinuity, ulong sampleIndex = 0, int frames = 0)
        {
            lock (sync)
            {
                return !closed && buffers.TryGetValue(id, out var buffer) && buffer.Write(bytes, sequence, timestamp, duration, discontinuity, sampleIndex, frames);
            }
        }
        /// <summary>
        /// Hello must arrive within five seconds, a timer linked to shutdown. A TransportException
        /// from one request is answered with Error and the loop continues; any other exception ends
        /// the session.
        /// </summary>
        internal async Task RunAsync()
        {
            try
            {
                using var helloTimeout = CancellationTokenSource.CreateLinkedTokenSource(owner.shutdown.Token);
                helloTimeout.CancelAfter(TimeSpan.FromSeconds(5));
                var hello = await Wire.ReadAsync(pipe, helloTimeout.Token).ConfigureAwait(false);
                var body = Wire.Body<HelloBody>(hello);
                // Accepted only for a Hello of major version 1 whose clock frequency equals the
                // publisher's and whose required features are all in the supported list.
                var ok = hello.Type == "Hello" && body.Major == 1 && body.Minor >= 0 && body.QpcFrequency == TransportClock.Frequency
                    && (body.RequiredFeatures is null || body.RequiredFeatures.All(feature => feature is "video.bgra8.latest" or "video.uyvy8.latest" or "video.v210.latest" or "video.r210.latest" or "audio.f32.ordered" or "video.bgra32f.latest" or "video.rgbFamilies.v1" or "video.conversionCosts.v1"));
                if (!ok)
                {
                    // With version and clock acceptable the failure must be the features, so the
                    // code is unsupportedFeature; any other failure is reported as
                    // versionMismatch.
                    await SendAsync("Error", hello.RequestId, new ErrorBody(hello.Type == "Hello" && body.Major == 1 && body.Minor >= 0 && body.QpcFrequency == TransportClock.Frequency ? "unsupportedFeature" : "versionMismatch", "Protocol version, clock or required features are unsupported."), helloTimeout.Token).ConfigureAwait(false);
                    return;
                }
                await SendAsync("HelloAccepted", hello.RequestId, new HelloBody(1, 0, ["video.bgra8.latest", "video.uyvy8.latest", "video.v210.latest", "video.r210.latest", "video.bgra32f.latest", "video.rgbFamilies.v1", "audio.f32.ordered", "video.conversionCosts.v1"], TransportClock.Frequency), helloTimeout.Token).ConfigureAwait(false);
                while (!owner.shutdown.IsCancellationRequested)
                {
                    var request = await Wire.ReadAsync(pipe, owner.shutdown.Token).ConfigureAwait(false);
                    try
                    {
                        switch (request.Type)
                        {
                            case "DescribeSource": await SendAsync("SourceDescription", request.RequestId, owner.Descriptor, owner.shutdown.Token).ConfigureAwait(false); break;
                            case "DescribeVideoConversionCosts":
                                VideoConversionCostCatalog costs;
                                // Argument and overflow errors while describing costs become
                                // malformedRequest, so a bad request does not end the connection.
                                try { costs = VideoConversionCosts.Describe(Wire.Body<ConversionCostsBody>(request).CandidateFormats); }
                                catch (Exception ex) when (ex is ArgumentException or OverflowException) { throw new TransportException("malformedRequest", ex.Message); }
                                await SendAsync("VideoConversionCosts", request.RequestId, costs, owner.shutdown.Token).ConfigureAwait(false); break;
                            case "Subscribe":
                                var accepted = Subscribe(Wire.Body<SubscribeBody>(request));
                                await SendAsync("SubscriptionAccepted", request.RequestId, accepted, owner.shutdown.Token).ConfigureAwait(false);
                                break;
                            case "AcceptFormat":
                                var generation = Wire.Body<GenerationBody>(request);
                                lock (sync)
                                {
                                    // The acceptance must name both a pending generation and the
                                    // track it was offered for; a repeat after the offer ended is
                                    // rejected as unknown.
                                    if (!offers.TryGetValue(generation.GenerationId, out var pending) || pending.Offer != generation.TrackId)
                                        throw new TransportException("malformedRequest", "Unknown format acceptance.");
                                    pending.Accepted.TrySetResult(true);
                                }
                                break;
                            case "Unsubscribe":
                                // Returning ends RunAsync, so RunSessionAsync disposes the session
                                // and frees its buffers.
                                await SendAsync("Unsubscribed", request.RequestId, new Empty(), owner.shutdown.Token).ConfigureAwait(false); return;
                            default: throw new TransportException("malformedRequest", "Unknown control message.");
                        }
                    }
                    catch (TransportException exception) { await SendAsync("Error", request.RequestId, new ErrorBody(exception.Code, exception.Message), owner.shutdown.Token).ConfigureAwait(false); }
                }
            }
            catch (Exception exception)
            {
                // End of stream, cancellation and disposal are normal closes; other errors are
                // kept, the latest one overwriting earlier ones.
                if (exception is not (EndOfStreamException or OperationCanceledException or ObjectDisposedException)) owner.LastConnectionError = exception;
            }
        }
        /// <summary>
        /// Allows one subscription per connection. Checks run in order and each failure has its own
        /// error code; a stale ExpectedRevision means the client's view of track formats may not
        /// match the buffers.
        /// </summary>
        AcceptedBody Subscribe(SubscribeBody request)
        {
            lock (owner.gate)
            {
                lock (sync)
                {
                    if (closed || buffers.Count > 0) throw new TransportException("malformedRequest", "Connection is closed or already subscribed.");
                    if (request.SourceId != owner.descriptor.SourceId || owner.disposed || owner.descriptor.State is SourceState.Stopped or SourceState.Faulted)
                        throw new TransportException("sourceUnavailable", "Source is unavailable.");
                    if (request.ExpectedRevision != owner.descriptor.Revision || owner.tracks.Values.Any(track => track.Reconfiguring))
                        throw new TransportException("sourceChanged", "Source changed; refresh its description.");
                    if (request.TrackIds is null || request.TrackIds.Length == 0 || request.TrackIds.Distinct().Count() != request.TrackIds.Length || request.TrackIds.Any(id => !owner.tracks.ContainsKey(id)))
                        throw new TransportException("unsupportedFormat", "Select distinct available tracks.");
                    if (request.TrackIds.Any(id => owner.tracks[id].Descriptor.State is SourceState.Stopped or SourceState.Faulted))
                        throw new TransportException("sourceUnavailable", "Selected track is unavailable.");
                    // Budget check: with a 64 MiB limit and 40 MiB already reserved, a request
                    // needing 30 MiB fails with resourceLimit.
                    var required = request.TrackIds.Sum(id => TrackBuffer.SizeOf(owner.tracks[id].Descriptor));
                    if (owner.SubscriberCount >= owner.options.MaxSubscribers || required > owner.options.MaxSharedMemoryBytes - owner.memoryBytes)
                        throw new TransportException("resourceLimit", "Publisher subscriber or memory limit reached.");
                    subscriptionId = Guid.NewGuid();
                    try
                    {
                        // If any buffer cannot be created, those already made are released; memory
                        // is counted only after every buffer exists.
                        foreach (var id in request.TrackIds) buffers[id] = TrackBuffer.Create(owner.descriptor.InstanceId, subscriptionId, owner.tracks[id].Descriptor);
                        owner.memoryBytes += required; reservedBytes = required;
                        return new AcceptedBody(subscriptionId, buffers.Values.Select(buffer => buffer.Resources).ToArray());
                    }
                    catch
                    {
                        foreach (var buffer in buffers.Values) buffer.Dispose();
                        buffers.Clear();
                        throw;
                    }
                }
            }
        }
        /// <summary>
        /// Skips closed sessions and sessions without this track. The offer is recorded before it
        /// is sent, so an AcceptFormat that arrives quickly still finds it.
        /// </summary>
        internal async Task ReplaceAsync(TrackDescriptor replacement)
        {
            TrackBuffer buffer;
            // Keeps the continuation from running inline on the request loop while it holds
            // `sync`; that would take the owner's `gate` after `sync`, against the usual order.
            TaskCompletionSource<bool> accepted = new(TaskCreationOptions.RunContinuationsAsynchronously);
            lock (sync)
            {
                if (closed || !buffers.ContainsKey(replacement.TrackId)) return;
                buffer = TrackBuffer.Create(owner.descriptor.InstanceId, subscriptionId, replacement);
                offers[buffer.Resources.GenerationId] = (replacement.TrackId, accepted);
            }
            try
            {
                // The new buffer is offered and swapped in only after the subscriber accepts it;
                // FormatActivated then moves the subscriber's reads to it.
                await SendAsync("FormatOffered", null, new FormatBody(replacement.TrackId, buffer.Resources), owner.shutdown.Token).ConfigureAwait(false);
                await accepted.Task.WaitAsync(TimeSpan.FromSeconds(5), owner.shutdown.Token).ConfigureAwait(false);
                lock (owner.gate)
                {
                    lock (sync)
                    {
                        ObjectDisposedException.ThrowIf(closed, this);
                        // The reservation changes by the size difference, which can be negative:
                        // replacing an 8 MiB buffer with a 12 MiB one adds 4 MiB. The budget is
                        // not checked again here.
                        var bytes = buffer.Resources.MappingBytes - buffers[replacement.TrackId].Resources.MappingBytes;
                        buffers[replacement.TrackId].Dispose();
                        buffers[replacement.TrackId] = buffer;
                        owner.memoryBytes += bytes; reservedBytes += bytes;
                    }
                }
                await SendAsync("FormatActivated", null, new GenerationBody(replacement.TrackId, buffer.Resources.GenerationId), owner.shutdown.Token).ConfigureAwait(false);
            }
            catch
            {
                // A subscriber that refuses, times out or is gone keeps a buffer of the old format,
                // which later frames no longer fit, so its session is closed.
                buffer.Dispose();
                Dispose();
            }
            finally { lock (sync) offers.Remove(buffer.Resources.GenerationId); }
        }
        /// <summary>
        /// Pipe, cancellation and disposal failures close only this session; any other exception
        /// reaches the caller.
        /// </summary>
        internal async Task NotifyAsync(string type, object body, CancellationToken token)
        {
            try
            {
                await SendAsync(type, null, body, token).ConfigureAwait(false);
            }
            catch (Exception exception) when (exception is IOException or OperationCanceledException or ObjectDisposedException)
            {
                Dispose();
            }
        }
        Task SendAsync(string type, Guid? id, object body, CancellationToken token)
            => Wire.WriteAsync(pipe, writes, Wire.Create(type, id, body), token);
        /// <summary>
        /// Takes `gate` so the change to `memoryBytes` is guarded. Closing the pipe ends pending
        /// reads in RunAsync, and cancelling offers ends any wait in ReplaceAsync.
        /// </summary>
        public void Dispose()
        {
            lock (owner.gate)
            {
                lock (sync)
                {
                    if (closed) return;
                    closed = true;
                    pipe.Dispose();
                    foreach (var offer in offers.Values) offer.Accepted.TrySetCanceled();
                    offers.Clear();
                    foreach (var buffer in buffers.Values) buffer.Dispose();
                    buffers.Clear();
                    owner.memoryBytes -= reservedBytes;
                    reservedBytes = 0;
                }
            }
        }
    }
    /// <summary>
    /// Runs once. It cancels shutdown and closes sessions so that the background tasks finish,
    /// waits for any reconfiguration, then removes the catalog entry and releases the mutex so
    /// another publisher can claim the source ID.
    /// </summary>
    public async ValueTask DisposeAsync()
    {
        lock (gate) { if (disposed) return; disposed = true; }
        shutdown.Cancel();
        foreach (var session in sessions.Values) session.Dispose();
        await Task.WhenAll(listener, heartbeat).ConfigureAwait(false);
        await Task.WhenAll(connections.Values).ConfigureAwait(false);
        // A reconfiguration still running fails at its second lock with ObjectDisposedException
        // and releases the semaphore, after which this wait completes.
        await reconfigure.WaitAsync().ConfigureAwait(false);
        try { catalog.Remove(descriptor.SourceId, descriptor.InstanceId); }
        finally { catalog.Dispose(); identity.Dispose(); reconfigure.Release(); }
    }
}
