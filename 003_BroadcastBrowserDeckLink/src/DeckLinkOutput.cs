/*
 * Drives a DeckLink card as a scheduled video output with optional embedded 48 kHz stereo audio.
 * Start validates the configuration, sets up the raster cache, optional format converter, keyer
 * and audio queue, then creates five reusable frames and prerolls them. Afterwards the driver's
 * completion callback refills and reschedules each returned frame, while the audio callback keeps
 * the sample queue ahead of the playback clock. Video scheduling runs under gate and audio under
 * audioGate, with running as the shared stop signal. Stop undoes setup in reverse and is also the
 * cleanup path for a failed Start.
 */
using System.Runtime.InteropServices;
using BroadcastBrowser.Core;
using BroadcastBrowser.Graphics;
using DeckLinkAPI;

namespace BroadcastBrowser.DeckLink;

[ComVisible(true), ClassInterface(ClassInterfaceType.None)]
public sealed class DeckLinkOutput : IVideoOutput, IEmbeddedAudioOutput, IDeckLinkVideoOutputCallback, IDeckLinkAudioOutputCallback
{
    readonly string deviceId; public AudioRouteReader? AudioReader { get; set; }
    bool audioEnabled; DeckLinkAudioQueue? audioQueue; ManualResetEventSlim? audioReady;
    /// <summary>
    /// audioPrerollEnd is the sample count covered by preroll silence. audioWriting makes a nested
    /// RenderAudioSamples call return at once while a fill is in progress.
    /// </summary>
    bool audioCallbackRegistered, audioWriting; long audioPrerollEnd;
    int audioBufferFrames; int audioBuffered;
    /// <summary>
    /// audioRecoveries counts how often the queue fell behind the clock. audioTimelineVersion is
    /// the reader's timeline version last seen; a change triggers a flush of the device's audio
    /// buffer.
    /// </summary>
    long audioRecoveries; long audioTimelineVersion;
    readonly Lock gate = new(); readonly Lock audioGate = new(); OutputFrameCache? cache;
    DeckLinkFrameConverter? frameConverter;
    /// <summary>
    /// Records which cache revision each reusable frame holds, so an unchanged picture isn't copied
    /// into that frame again.
    /// </summary>
    readonly Dictionary<IDeckLinkVideoFrame, long> frameRevisions = new();
    readonly List<IDeckLinkMutableVideoFrame> frames = new();
    IDeckLink? device; IDeckLinkOutput_v15_3_1? output; IDeckLinkKeyer? keyer;
    OutputSettings? settings; Func<VideoFrame>? acquire; Func<ScaleMode>? scale;
    int stride; volatile bool running; bool videoEnabled, callbackRegistered, keyEnabled;
    /// <summary>
    /// nextTime is the stream time of the next frame, in units of the mode's time scale. The
    /// counters are written under gate and read with Interlocked.
    /// </summary>
    long nextTime,
        completed,
        late,
        dropped;
    /// <summary>
    /// Holds the latest failure message from a callback. Statistics reports it, and Start rethrows
    /// it when audio preroll fails.
    /// </summary>
    volatile string? error;
    Timer? inputStatusTimer; string? inputStatus;
    public DeckLinkOutput(string deviceId) => this.deviceId = deviceId;
    public OutputStatistics Statistics
    {
        get
        {
            // Audio text appears only when a reader is attached. Buffered frames divided by 48 kHz
            // give milliseconds, e.g. 2400 frames → 50 ms. The peak is shown as 20·log10(peak)
            // dBFS, e.g. 0.5 → -6 dBFS, and anything at or below 0.00001 reads as silent.
            float peak = AudioReader?.Peak ?? 0f;
            return new(Interlocked.Read(ref completed), Interlocked.Read(ref late),
                Interlocked.Read(ref dropped), error, Volatile.Read(ref inputStatus),
                AudioReader is null ? null :
                    $"Audio buffer {Volatile.Read(ref audioBuffered)*1000/48_000} ms · " +
                    $"level {(peak>0.00001f ? (20*Math.Log10(peak)).ToString("F0")+" dBFS" : "silent")} · " +
                    $"source gaps {AudioReader.Underruns} · device gaps {Interlocked.Read(ref audioRecoveries)}");
        }
    }

    /// <summary>
    /// Runs on the 1000 ms timer used for internal keying and publishes a status string. The string
    /// reports whether the input signal is locked, the detected mode's name, and a mismatch note
    /// when the detected mode differs from the configured one. Any failure publishes an unavailable
    /// message instead of escaping the timer thread.
    /// </summary>
    void ReadInputStatus()
    {
        try
        {
            var status = device as IDeckLinkStatus_v15_3_1;
            if (status is null) { Volatile.Write(ref inputStatus, "Internal key · input status unavailable"); return; }
            status.GetFlag(_BMDDeckLinkStatusID.bmdDeckLinkStatusVideoInputSignalLocked, out int locked);
            if (locked == 0)
            {
                Volatile.Write(ref inputStatus, "Internal key · input not locked");
                return;
            }

            string value = "Internal key · input locked";
            try
            {
                status.GetInt(_BMDDeckLinkStatusID.bmdDeckLinkStatusDetectedVideoInputMode, out long mode);
                DeckLinkInteropOutputParameters.GetDisplayMode(output!, (_BMDDisplayMode)(int)mode,
                    out var display);
                try
                {
                    if (display is not null)
                    {
                        display.GetName(out string name);
                        value += " · " + name +
                            (mode.ToString()==settings!.Mode.Id ? "" : " · FORMAT MISMATCH");
                    }
                }
                finally { DeckLinkProvider.Release(display); }
            }
            catch (COMException) { value += " · format unavailable"; }
            Volatile.Write(ref inputStatus, value);
        }
        catch (Exception) { Volatile.Write(ref inputStatus, "Internal key · input status unavailable"); }
    }

    /// <summary>
    /// Fills one reusable frame, schedules it at nextTime, then advances nextTime by one frame
    /// duration. With audio, the picture is chosen by the output sample matching nextTime;
    /// otherwise acquire supplies it. The frame buffer is rewritten only when its recorded revision
    /// differs from the cache's, either through the converter for fill-only output or by a direct
    /// BGRA copy for keyed output.
    /// </summary>
    void Schedule(IDeckLinkVideoFrame frame, bool playback = false)
    {
        // In playback, nextTime is recovered against the scheduled clock before the picture is
        // chosen and again before scheduling, so a clock that advanced while the frame was
        // prepared is caught.
        if (playback)
        {
            DeckLinkInteropOutputParameters.GetScheduledStreamTime(output!, settings!.Mode.TimeScale,
                out long clock, out _);
            nextTime = PlaybackTimeline.Recover(nextTime, clock, settings.Mode.FrameDuration);
        }
        VideoFrame acquired = AudioReader?.AcquireFrameAtOutputSample(
            AudioTimeline.SampleAt(nextTime, settings!.Mode.TimeScale)) ?? acquire!();
        try
        {
            byte[] bgra = cache!.Prepare(acquired, scale!());
            if (!frameRevisions.TryGetValue(frame, out long cached) || cached!=cache.Revision)
            {
                frameConverter?.Prepare(bgra, cache.Revision);
                IDeckLinkVideoBuffer_v15_3_1 buffer = DeckLinkCompatibility.Require<IDeckLinkVideoBuffer_v15_3_1>(frame, "video buffer");
                buffer.StartAccess(_BMDBufferAccessFlags.bmdBufferAccessWrite);
                try
                {
                    DeckLinkInteropOutputParameters.GetBytes(buffer, out nint target);
                    int frameBytes = checked(stride * settings.Mode.Height);
                    if (frameConverter is not null) frameConverter.CopyTo(target, frameBytes);
                    else Marshal.Copy(bgra,0,target,frameBytes);
                }
                finally { buffer.EndAccess(_BMDBufferAccessFlags.bmdBufferAccessWrite); }
                frameRevisions[frame] = cache.Revision;
            }
            if (playback)
            {
                DeckLinkInteropOutputParameters.GetScheduledStreamTime(output!,
                    settings.Mode.TimeScale, out long clock, out _);
                nextTime = PlaybackTimeline.Recover(nextTime, clock, settings.Mode.FrameDuration);
            }
            // The frame is scheduled even when its contents were not rewritten, so an unchanged
            // picture still occupies its slot.
            output!.ScheduleVideoFrame(frame, nextTime, settings.Mode.FrameDuration, settings.Mode.TimeScale);
            nextTime += settings.Mode.FrameDuration;
        }
        finally { acquired?.Dispose(); }
    }

    /// <summary>
    /// Driver audio callback, also used during preroll. A nonzero preroll queues silence up to
    /// audioPrerollEnd and sets audioReady once that point is reached. In playback it reads the
    /// clock and fills up to audioBufferFrames past it. A change in the reader's timeline version
    /// flushes the device and restarts 480 samples (10 ms) ahead of the clock. A queue that fell
    /// behind the clock jumps to that same point and counts a recovery.
    /// </summary>
    public void RenderAudioSamples(int preroll)
    {
        lock (audioGate)
        {
            if (!running || !audioEnabled || audioQueue is null || audioWriting ||
                (preroll != 0 && audioQueue.NextSample >= audioPrerollEnd)) return;
            audioWriting = true;
            // operation names the current step, so the error message says where a failure
            // occurred.
            string operation = "read buffer count";
            try
            {
                DeckLinkInteropOutputParameters.GetBufferedAudioSampleFrameCount(output!, out uint buffered);
                Volatile.Write(ref audioBuffered, checked((int)buffered));
                long minimum = 0; long horizon = audioPrerollEnd;
                if (preroll == 0)
                {
                    operation = "read playback clock";
                    DeckLinkInteropOutputParameters.GetScheduledStreamTime(output!, 48_000,
                        out long clock, out _);
                    AudioReader!.ReportPlayback(clock);
                    long version = AudioReader.TimelineVersion;
                    if (version != audioTimelineVersion)
                    {
                        output!.FlushBufferedAudioSamples();
                        audioQueue.Reset(clock + 480);
                        // After a flush the device holds nothing, so the count read earlier is
                        // replaced with zero.
                        buffered = 0;
                        audioTimelineVersion = version;
                    }
                    if (audioQueue.NextSample < clock)
                    {
                        minimum = clock + 480;
                        Interlocked.Increment(ref audioRecoveries);
                    }
                    horizon = clock + audioBufferFrames;
                }
                operation = "schedule samples";
                // When the reader reports file playback, the partly written chunk is kept across a
                // jump to minimum; otherwise it is dropped.
                audioQueue.Fill(buffered, horizon, minimum, preroll != 0,
                    AudioReader!.IsFilePlayback);
                if (preroll != 0 && audioQueue.NextSample >= audioPrerollEnd) audioReady!.Set();
            }
            catch (Exception exception)
            {
                // A failure stops output and sets audioReady, so a preroll waiting on it fails
                // with this message instead of hanging.
                error = $"DeckLink audio {(preroll!=0 ? "preroll" : "playback")} failed during " +
                    $"{operation} (0x{exception.HResult:X8}): {exception.Message}";
                running = false; audioReady!.Set();
            }
            finally { audioWriting = false; }
        }
    }

    /// <summary>
    /// Write callback for the queue. It pins the PCM array and passes the address of frame offset,
    /// at two shorts per stereo frame, so offset 100 starts at element 200. The frame count the
    /// driver accepted is committed to the reader before it is returned.
    /// </summary>
    unsafe uint WriteAudio(short[] pcm, int offset, int count, long timestamp)
    {
        fixed (short* source = pcm)
        {
            DeckLinkInteropOutputParameters.ScheduleAudioSamples(output!,
                (nint)(source + offset * 2), (uint)count, timestamp, 48_000, out uint written);
            AudioReader!.CommitAudio(timestamp, offset, checked((int)written));
            return written;
        }
    }

    /// <summary>
    /// Driver callback for each returned frame. Flushed frames are neither counted nor rescheduled.
    /// Other results are counted, and the same frame is scheduled again in playback mode, so the
    /// five frames keep cycling. A scheduling failure records the message and stops output.
    /// </summary>
    public void ScheduledFrameCompleted(IDeckLinkVideoFrame frame, _BMDOutputFrameCompletionResult result)
    {
        lock (gate)
        {
            if (!running || result == _BMDOutputFrameCompletionResult.bmdOutputFrameFlushed) return;
            completed++;
            if (result == _BMDOutputFrameCompletionResult.bmdOutputFrameDisplayedLate) late++;
            if (result == _BMDOutputFrameCompletionResult.bmdOutputFrameDropped) dropped++;
            try { Schedule(frame, true); } catch (Exception exception) { error = exception.Message; running = false; }
        }
    }

    public void ScheduledPlaybackHasStopped() { }
    /// <summary>
    /// Frames queued ahead of playback. PlaybackTimeline.Recover keeps the next frame three frames
    /// past the clock's frame, which four queued frames just meet; the fifth leaves room for a
    /// late completion.
    /// </summary>
    const int PrerollFrames = 5;
    public void Start(OutputSettings settings, Func<VideoFrame?> acquireFrame, Func<ScaleMode> scaleMode)
    {
        // Setup runs in the order Stop tears down in reverse; any failure tears down what was set
        // up so far.
        DeckLinkProvider.RequireMta();
        this.settings = settings; acquire = acquireFrame!; scale = scaleMode;
        try
        {
            // The same device, keying and format checks as the output setup window.
            DeckLinkProvider.ValidateConfiguration(deviceId, settings.Mode.Id, settings.EffectiveKeying);
            device = DeckLinkProvider.Find(deviceId);
            output = DeckLinkCompatibility.Require<IDeckLinkOutput_v15_3_1>(device, "video output");
            // Mode ids are the display mode's numeric value written in decimal, as produced by
            // enumeration.
            var mode = (_BMDDisplayMode)uint.Parse(settings.Mode.Id);
            int width = settings.Mode.Width, height = settings.Mode.Height;
            bool keyed = settings.UsesHardwareKeying;
            _BMDPixelFormat format = DeckLinkPixelFormats.ForKeying(keyed);
            // stride is the driver's row size for the output format; Schedule also uses it to
            // compute the frame byte count.
            DeckLinkInteropOutputParameters.RowBytesForPixelFormat(output, format, width, out stride);
            // Keyed frames take the BGRA raster directly; fill-only frames are converted from it.
            int bgraStride = keyed ? stride : checked(width * 4);
            // For example, a 1920-wide fill-only output gives a 7680-byte BGRA row, while the
            // output stride comes from the driver.
            cache = Resampling.CreateCache(settings, width, height, bgraStride, AlphaMode.Opaque);
            if (!keyed) frameConverter = new(output, width, height, bgraStride, stride, format);
            output.EnableVideoOutput(mode, _BMDVideoOutputFlags.bmdVideoOutputFlagDefault); videoEnabled = true;
            if (keyed)
            {
                keyer = DeckLinkCompatibility.Require<IDeckLinkKeyer>(device, "keyer");
                // A nonzero argument to Enable selects external keying. Internal keying also
                // starts the status poll, first run immediately and then every 1000 ms.
                keyer.Enable(settings.EffectiveKeying == KeyingMode.External ? 1 : 0); keyEnabled = true;
                keyer.SetLevel(255);
                if (settings.EffectiveKeying == KeyingMode.Internal)
                    inputStatusTimer = new(_ => ReadInputStatus(), null, 0, 1000);
            }
            output.SetScheduledFrameCompletionCallback(this); callbackRegistered = true;
            if (AudioReader is not null)
            {
                // Silent audio preroll covers the prerolled video; playback then keeps as much
                // queued ahead of the clock.
                audioPrerollEnd = AudioTimeline.SampleAt(PrerollFrames * settings.Mode.FrameDuration,
                    settings.Mode.TimeScale);
                audioBufferFrames = checked((int)audioPrerollEnd);
                output.EnableAudioOutput(_BMDAudioSampleRate.bmdAudioSampleRate48kHz,
                    _BMDAudioSampleType.bmdAudioSampleType16bitInteger, 2,
                    _BMDAudioOutputStreamType.bmdAudioOutputStreamTimestamped); audioEnabled = true;
                audioQueue = new(AudioReader.Read, WriteAudio, audioBufferFrames); audioReady = new();
                // Seeding the version here keeps the first playback callback from flushing the
                // buffer.
                audioTimelineVersion = AudioReader.TimelineVersion;
                output.SetAudioCallback(this); audioCallbackRegistered = true;
            }
            // The frames are created once and reused for the life of the output; the completion
            // callback reschedules them.
            for (int i = 0; i < PrerollFrames; i++)
            {
                DeckLinkInteropOutputParameters.CreateVideoFrame(output, width, height, stride, format, 0,
                    out var frame);
                frames.Add(frame!);
            }
            // RenderAudioSamples returns at once while running is false, so running must be set
            // before audio preroll begins.
            running = true;
            DeckLinkPreroll.Start(audioEnabled, output.BeginAudioPreroll,
                () => { foreach (IDeckLinkMutableVideoFrame frame in frames) Schedule((IDeckLinkVideoFrame)frame); },
                () =>
                {
                    // RenderAudioSamples sets audioReady when the silence is queued or audio fails.
                    audioReady!.Wait(); output.EndAudioPreroll();
                    // An audio failure during preroll surfaces here with the recorded message.
                    if (!running) throw new InvalidOperationException(error);
                },
                () => output.StartScheduledPlayback(0, settings.Mode.TimeScale, 1.0));
        }
        catch { Stop(); throw; }
    }
    /// <summary>
    /// Each teardown step checks the flag or null set by its setup step, so Stop also works after a
    /// partial Start. The status timer is disposed and awaited first. running is cleared under
    /// gate, so a completion callback already in progress finishes before teardown. AudioReader is
    /// disposed under audioGate, so it is never disposed in the middle of a fill.
    /// </summary>
    public void Stop()
    {
        DeckLinkProvider.RequireMta();
        Timer? status = inputStatusTimer;
        if (status is not null) status.DisposeAsync().AsTask().GetAwaiter().GetResult();
        inputStatusTimer = null; inputStatus = null;
        lock (gate) running = false;
        lock (audioGate) AudioReader?.Dispose();
        // Each driver call is guarded separately so one failing call doesn't skip the rest; only
        // COM and access errors are swallowed.
        if (output is not null && videoEnabled)
        {
            try { if (audioCallbackRegistered) output.SetAudioCallback(null); }
            catch (Exception exception) when (IsDriverException(exception)) { }
            try { DeckLinkInteropOutputParameters.StopScheduledPlayback(output, 0, out _,
                settings?.Mode.TimeScale ?? 1_000); }
            catch (Exception exception) when (IsDriverException(exception)) { }
            try { if (callbackRegistered) output.SetScheduledFrameCompletionCallback(null); }
            catch (Exception exception) when (IsDriverException(exception)) { }
            try { if (keyEnabled) keyer?.Disable(); }
            catch (Exception exception) when (IsDriverException(exception)) { }
            try { if (audioEnabled) output.DisableAudioOutput(); }
            catch (Exception exception) when (IsDriverException(exception)) { }
            try { output.DisableVideoOutput(); }
            catch (Exception exception) when (IsDriverException(exception)) { }
        }
        lock (gate)
        {
            // Frames, cache and converter are released under gate, the same lock the completion
            // callback writes them under.
            foreach (IDeckLinkMutableVideoFrame frame in frames) DeckLinkProvider.Release(frame); frames.Clear();
            frameRevisions.Clear();
            keyer = null; output = null;
            videoEnabled = callbackRegistered = keyEnabled = false;
            audioEnabled = false; audioQueue = null; audioCallbackRegistered = audioWriting = false;
            audioReady?.Dispose(); audioReady = null; DeckLinkProvider.Release(device); device = null;
            cache?.Dispose(); cache = null; frameConverter?.Dispose(); frameConverter = null;
        }
    }
    public void Dispose() => Stop();

    /// <summary>
    /// These are the errors a driver call may raise during teardown; any other exception still
    /// propagates from Stop.
    /// </summary>
    static bool IsDriverException(Exception exception) =>
        exception is COMException or UnauthorizedAccessException;
}
