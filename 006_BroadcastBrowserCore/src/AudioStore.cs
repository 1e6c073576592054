/*
 * Keeps the most recent half second of interleaved stereo PCM in a ring and lets outputs pull it
 * with their own cursors. Publish appends under gate and moves start forward once data is
 * overwritten. Reset, a mute change, disposal, or a gap of more than 250 ms before the next packet
 * bump generation, which makes every cursor resynchronise on its next read. Read follows the
 * newest data at a fixed latency and jumps forward when it lags. ReadPlayback holds a 100 ms
 * backlog by resampling with a ratio that stays within 0.2% of 1.
 */
using System;
using System.Diagnostics;
using System.Threading;

namespace BroadcastBrowser.Core;

/// <summary>Bounded stereo PCM store consumed once by bound outputs.</summary>
public sealed class AudioStore : IDisposable
{
    public const int SampleRate = 48_000, Channels = 2;

    private readonly Lock gate = new();
    private readonly float[] samples = new float[SampleRate];  // Half a second of stereo frames
    /// <summary>
    /// end and start are running counts of float samples, with start the oldest still in the ring;
    /// lastPacket is a Stopwatch timestamp, 0 until the first packet after a reset.
    /// </summary>
    private long end, start, generation, lastPacket;
    private bool muted, disposed;
    private double gainDb;
    private float gain = 1;
    private string? error;

    /// <summary>
    /// Position is in float samples; Generation ties the cursor to one reset epoch.
    /// </summary>
    public struct Cursor { internal long Position, Generation; internal bool Initialized; }
    public struct PlaybackCursor
    {
        /// <summary>
        /// Position is a fractional frame index for interpolation, Ratio is the number of source
        /// frames consumed per output frame, and AverageBacklog is a smoothed distance from the
        /// newest frame.
        /// </summary>
        internal double Position, Ratio, AverageBacklog;
        /// <summary>
        /// ResumeAt is a published-frame count that must be reached before playback restarts after
        /// a stall.
        /// </summary>
        internal long Generation, ResumeAt;
        internal bool Initialized;
    }

    public double GainDb
    {
        get { using var hold = gate.EnterScope(); return gainDb; }
        set
        {
            if (!double.IsFinite(value) || value is < -60 or > 6) throw new ArgumentOutOfRangeException(nameof(value));
            using var hold = gate.EnterScope();
            gainDb = value;
            // Decibels become linear amplitude, e.g. -6 dB gives about 0.501 and 6 dB about 1.995.
            gain = (float)Math.Pow(10, value / 20d);
        }
    }

    public bool Muted
    {
        get { using var hold = gate.EnterScope(); return muted; }
        // A change starts a new generation so readers resume from fresh data.
        set { using var hold = gate.EnterScope(); if (muted == value) return; muted = value; ResetCore(); }
    }

    public string? Error { get { using var hold = gate.EnterScope(); return error; } }
    public long SamplesPublished { get { using var hold = gate.EnterScope(); return end; } }

    public void Reset(string? failure = null)
    {
        using var hold = gate.EnterScope();
        ResetCore();
        error = failure;
    }

    private void ResetCore()
    {
        start = end;
        ++generation;
        lastPacket = 0;
    }

    public void Publish(ReadOnlySpan<float> pcm)
    {
        if (pcm.Length % Channels != 0) throw new ArgumentException("Stereo samples must be paired.", nameof(pcm));
        using var hold = gate.EnterScope();
        if (disposed || muted) return;
        // After a gap of more than 250 ms a new generation starts, so old and new audio are not
        // spliced together.
        if (lastPacket != 0 && Stopwatch.GetElapsedTime(lastPacket).TotalMilliseconds > 250) ResetCore();
        PcmOperations.Publish(pcm, samples, end);
        end += pcm.Length;
        // Once more than the ring's 48,000 samples have been written, start follows end and older
        // data counts as overwritten.
        start = Math.Max(start, end - samples.Length);
        lastPacket = Stopwatch.GetTimestamp();
    }

    public void Read(Span<float> target, ref Cursor cursor)
    {
        if (target.Length % Channels != 0) throw new ArgumentException("Stereo samples must be paired.", nameof(target));
        target.Clear();
        using var hold = gate.EnterScope();
        // With nothing current to play, the result is silence and the cursor is cleared.
        if (disposed || muted || lastPacket == 0 || Stopwatch.GetElapsedTime(lastPacket).TotalMilliseconds > 250)
        {
            cursor = default;
            return;
        }
        // The cursor resynchronises when it is new, from an older generation, overwritten, or more
        // than 19,200 samples (200 ms of stereo) behind, and then restarts 3,840 samples (40 ms)
        // behind end.
        if (!cursor.Initialized || cursor.Generation != generation || cursor.Position < start || end - cursor.Position > 40 * 480L)
        {
            cursor.Position = Math.Max(start, end - 8 * 480L);
            cursor.Generation = generation;
            cursor.Initialized = true;
        }
        // Reading stops at end; the rest of target stays zeroed.
        int count = (int)Math.Min(target.Length, end - cursor.Position);
        PcmOperations.Read(samples, cursor.Position, target[..count], gain);
        cursor.Position += count;
    }

    /// <summary>Controls output-clock pull without accumulating input cadence drift.</summary>
    public bool ReadPlayback(Span<float> target, ref PlaybackCursor cursor)
    {
        if (target.Length % Channels != 0) throw new ArgumentException("Stereo samples must be paired.", nameof(target));
        target.Clear();
        using var hold = gate.EnterScope();
        if (disposed || muted || lastPacket == 0 ||
            Stopwatch.GetElapsedTime(lastPacket).TotalMilliseconds > 250)
        {
            cursor = default;
            return false;
        }

        // From here on positions are in frames: publishedFrames is one past the newest frame and
        // availableFrames the oldest still held.
        long publishedFrames = end / Channels, availableFrames = start / Channels;
        if (cursor.Generation != generation) cursor = default;
        // A cursor that fell behind start was overwritten, so it is reported as an underrun and
        // restarted.
        bool underrun = cursor.Initialized && cursor.Position < availableFrames;
        if (underrun) cursor = default;
        if (!cursor.Initialized)
        {
            // Playback starts only once more than 4,800 frames (100 ms) are held and, after a
            // stall, once ResumeAt is reached; the cursor then begins 4,800 frames behind the
            // newest.
            if (publishedFrames < cursor.ResumeAt ||
                publishedFrames - availableFrames < 4801) return underrun;
            cursor.Position = publishedFrames - 4800;
            cursor.Ratio = 1;
            cursor.AverageBacklog = 4800;
            cursor.Generation = generation;
            cursor.Initialized = true;
        }

        int frames = target.Length / Channels;
        // The smoothing factor scales with block size: a 480-frame block gives about 0.005, a time
        // constant near two seconds.
        double alpha = 1 - Math.Exp(-frames / 96_000d);
        cursor.AverageBacklog += alpha * (publishedFrames - cursor.Position - cursor.AverageBacklog);
        // The target ratio moves by 1 per 480,000 frames of excess backlog, capped at ±0.002; an
        // average backlog of 5,760 frames gives 1.002, so the cursor speeds up and drains back
        // toward 4,800.
        double desired = 1 + Math.Clamp((cursor.AverageBacklog - 4800) / 480_000d, -0.002, 0.002);
        cursor.Ratio += alpha * (desired - cursor.Ratio);
        // The +1 keeps the interpolation's following frame inside published data; after a stall,
        // ResumeAt demands 4,801 further frames so the cushion is rebuilt first.
        if (cursor.Position + frames * cursor.Ratio + 1 > publishedFrames)
        {
            // Stop before advancing the output clock and exhausting the queue.
            cursor = new PlaybackCursor { Generation = generation, ResumeAt = publishedFrames + 4801 };
            return true;
        }
        for (int frame = 0; frame < frames; frame++)
        {
            long left = (long)cursor.Position;
            float fraction = (float)(cursor.Position - left);
            // Indices wrap around the ring; j is the next frame, also wrapped, which fraction
            // blends toward linearly.
            int i = (int)(left * Channels % samples.Length), j = (i + Channels) % samples.Length;
            for (int channel = 0; channel < Channels; channel++)
                target[frame * Channels + channel] = (samples[i + channel] +
                    (samples[j + channel] - samples[i + channel]) * fraction) * gain;
            cursor.Position += cursor.Ratio;
        }
        return underrun;
    }

    public void Dispose()
    {
        using var hold = gate.EnterScope();
        disposed = true;
        // Disposal also bumps generation; later Publish calls are ignored and reads return
        // silence.
        ResetCore();
    }
}
