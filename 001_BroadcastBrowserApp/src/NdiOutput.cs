/*
 * Runs NDI output on a dedicated background video thread that owns the sender and frame cache,
 * plus an optional audio thread when an audio reader is attached. Start validates the mode and
 * keying, resets shared counters, starts the video thread and blocks until it signals readiness or
 * fails, so creation errors are rethrown to the caller. The two threads share a stopping flag, the
 * audio sample position and the error text; either thread can end the run by setting stopping.
 * Statistics reads the same fields through Volatile and Interlocked so it can be polled from any
 * thread while output runs.
 */
using System.Threading;
using BroadcastBrowser.Core;
using BroadcastBrowser.Graphics;

namespace BroadcastBrowser.App;

public sealed class NdiOutput : IVideoOutput, IEmbeddedAudioOutput
{
    private readonly Func<INdiSender> createSender;
    public AudioRouteReader? AudioReader { get; set; }
    private readonly Lock gate = new();
    private Thread? worker;
    private int stopping, senderActive, connections;
    private long frames;
    private string? error;
    private string? sourceName;
    private bool disposed;
    public NdiOutput(string name) : this(() => new NdiNativeSender(name)) { }
    internal NdiOutput(Func<INdiSender> createSender) => this.createSender = createSender;

    /// <summary>
    /// The two middle counters are always reported as zero; sender status appears only while the
    /// sender is active.
    /// </summary>
    public OutputStatistics Statistics => new(Interlocked.Read(ref frames), 0, 0, Volatile.Read(ref error),
        Volatile.Read(ref senderActive) == 0 ? null : SenderStatus(),
        AudioReader is null ? "NDI audio off" : "Embedded NDI · stereo 48 kHz");
    private string SenderStatus()
    {
        int receivers = Volatile.Read(ref connections);
        // For example, three receivers produce "3 receivers connected".
        string noun = receivers switch { 0 => "no receivers connected", 1 => "1 receiver connected", _ => $"{receivers} receivers connected" };
        return $"NDI sender active as {Volatile.Read(ref sourceName) ?? "the configured source"} · {noun}";
    }

    public void Start(OutputSettings settings, Func<VideoFrame?> acquireFrame, Func<ScaleMode> scaleMode)
    {
        ArgumentNullException.ThrowIfNull(acquireFrame);
        ArgumentNullException.ThrowIfNull(scaleMode);
        // Only modes listed by the NDI provider are accepted.
        if (!NdiOutputProvider.Modes.Contains(settings.Mode))
            throw new ArgumentException("Unsupported NDI video format.", nameof(settings));
        KeyingMode keying = settings.EffectiveKeying;
        if (keying is not (KeyingMode.Off or KeyingMode.AlphaLuma))
            throw new ArgumentException("NDI output supports Off or AlphaLuma keying.", nameof(settings));
        using Lock.Scope _ = gate.EnterScope();
        ObjectDisposedException.ThrowIf(disposed, this);
        if (worker is not null) throw new InvalidOperationException("NDI output is already started.");
        var ready = new TaskCompletionSource(TaskCreationOptions.RunContinuationsAsynchronously);
        // Clears everything a previous run left behind, so a restarted output counts frames from
        // zero and shows no stale error.
        Volatile.Write(ref stopping, 0); Volatile.Write(ref senderActive, 0); Volatile.Write(ref connections, 0);
        Volatile.Write(ref sourceName, null); Volatile.Write(ref error, null); Interlocked.Exchange(ref frames, 0);
        var start = new Thread(() =>
        {
            try
            {
                using INdiSender sender = createSender();
                using OutputFrameCache cache = Resampling.CreateCache(settings, settings.Mode.Width, settings.Mode.Height,
                    settings.Mode.Width * 4, AlphaMode.Premultiplied);
                // senderActive is raised only after both the sender and the cache exist, so
                // Statistics shows sender status only for a working pipeline.
                Volatile.Write(ref sourceName, sender.SourceName);
                Volatile.Write(ref connections, sender.ConnectionCount);
                Volatile.Write(ref senderActive, 1);
                // The reader is captured once, so assigning AudioReader after Start does not
                // affect the running output.
                var audio = AudioReader;
                // audioPosition counts stereo samples already sent and is shared with the video
                // loop, which reads it with Interlocked.
                Thread? embeddedAudio = null; long audioPosition = 0;
                long nextConnectionPoll = 0;
                try
                {
                    if (audio is not null)
                    {
                        embeddedAudio = new Thread(() =>
                        {
                            // 480 stereo samples is 10 ms at 48 kHz, stored as 960 interleaved
                            // floats and converted into two 480-float planes.
                            var interleaved = new float[480 * 2];
                            var planar = new float[480 * 2];
                            try
                            {
                                while (Volatile.Read(ref stopping) == 0)
                                {
                                    audio.Read(interleaved);
                                    NdiAudio.ToPlanar(interleaved, planar, 480);
                                    sender.SendAudio(planar, 480);
                                    // The position is committed and reported before it advances,
                                    // so both calls see the start of the block just sent.
                                    audio.CommitAudio(audioPosition, 0, 480);
                                    audio.ReportPlayback(audioPosition);
                                    Interlocked.Add(ref audioPosition, 480);
                                }
                            }
                            catch (Exception ex) { Volatile.Write(ref error, ex.Message); Volatile.Write(ref stopping, 1); }
                        })
                        { IsBackground = true, Name = "NDI audio output" };
                        embeddedAudio.Start();
                    }
                    // Readiness is signalled once the audio thread is running but before the first
                    // video frame, which unblocks Start.
                    ready.TrySetResult();
                    while (Volatile.Read(ref stopping) == 0)
                    {
                        using VideoFrame? current = audio?.AcquireFrameAtOutputSample(Math.Max(0,
                            Interlocked.Read(ref audioPosition) - 480)) ?? acquireFrame();
                        sender.Send(cache.Prepare(current, scaleMode()), settings.Mode);
                        Interlocked.Increment(ref frames);
                        // Connection count is polled at most once every 1000 ms of TickCount64.
                        long now = Environment.TickCount64;
                        if (now >= nextConnectionPoll)
                        {
                            Volatile.Write(ref connections, sender.ConnectionCount);
                            nextConnectionPoll = now + 1000;
                        }
                    }
                }
                finally { Volatile.Write(ref stopping, 1); Volatile.Write(ref senderActive, 0); embeddedAudio?.Join(); audio?.Dispose(); }
            }
            catch (Exception ex) { Volatile.Write(ref error, ex.Message); ready.TrySetException(ex); }
        }) { IsBackground = true, Name = "NDI video output" };
        try
        {
            worker = start;
            start.Start();
            ready.Task.GetAwaiter().GetResult();
        }
        catch
        {
            // On failure the thread is joined and worker cleared, so Start can be called again.
            if (start.IsAlive) start.Join();
            worker = null;
            throw;
        }
    }

    public void Stop()
    {
        using Lock.Scope _ = gate.EnterScope();
        // Joining under the gate makes Stop wait for the video thread, and through its finally the
        // audio thread; repeated calls are harmless.
        Volatile.Write(ref stopping, 1); worker?.Join(); worker = null;
    }
    /// <summary>
    /// System.Threading.Lock allows re-entry by the same thread, so calling Stop while holding gate
    /// does not deadlock.
    /// </summary>
    public void Dispose() { using Lock.Scope _ = gate.EnterScope(); Stop(); disposed = true; }
}
