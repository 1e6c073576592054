/*
 * Buffers decoded PCM of one file audio track in a four-second ring and hands it to one or more
 * readers, each with its own frame position. A producer calls Begin, then SetReady before readers
 * get data, and TryPublish, which refuses data more than half a second ahead of the furthest
 * reader. Begin, SetPaused and Stop each bump revision, which sends every reader back to the
 * presented position on its next read. Only the master reader's reported playback moves presented.
 * With no readers the caller's fallback position stands in, and resumeFallback receives the last
 * presented time when the final reader leaves.
 */
using System;
using System.Linq;
using System.Collections.Generic;
using System.Threading;

namespace BroadcastBrowser.Core;

/// <summary>Result of a fixed-size file-audio read.</summary>
public readonly record struct FileAudioRead(long Revision, long StartSample, int Frames, bool Underrun);

/// <summary>Independent fixed-size PCM queue for one multiplexed audio track.</summary>
public sealed class FileAudioBuffer
{
    /// <summary>
    /// Supplies a position in seconds that is used whenever no reader is attached.
    /// </summary>
    private Func<double> fallbackPosition;
    /// <summary>
    /// Only its Muted and GainDb settings are read, to scale what readers return.
    /// </summary>
    private readonly AudioStore volume;
    private readonly Action<double>? resumeFallback;
    private readonly Lock gate = new();
    private readonly float[] pcm = new float[AudioStore.SampleRate * 8]; // Four seconds of stereo frames.
    private readonly HashSet<Reader> readers = [];
    /// <summary>
    /// All in frames: start is the oldest held, end is one past the newest, and origin is the frame
    /// Begin started at.
    /// </summary>
    private long start, end, origin, revision;
    /// <summary>
    /// Frame last confirmed as presented by the master reader.
    /// </summary>
    private double presented;
    private Reader? master;
    /// <summary>
    /// complete marks the end of the stream, so short reads after it do not count as underruns.
    /// </summary>
    private bool enabled, paused, ready, complete;

    public FileAudioBuffer(Func<double> fallbackPosition, AudioStore volume,
        Action<double>? resumeFallback = null)
    {
        this.fallbackPosition = fallbackPosition;
        this.volume = volume;
        this.resumeFallback = resumeFallback;
    }

    public bool Enabled { get { lock (gate) return enabled; } }
    public long Revision { get { lock (gate) return revision; } }
    public bool HasReaders { get { lock (gate) return readers.Count > 0; } }
    public double Position
    {
        get
        {
            // The fallback callback runs before gate is taken, so it never executes with the
            // buffer's lock held.
            double fallback = fallbackPosition();
            lock (gate) return readers.Count > 0 ? presented / AudioStore.SampleRate : fallback;
        }
    }

    public double DecodeHorizon
    {
        get
        {
            double fallback = fallbackPosition();
            // How far readers have consumed, in seconds, never less than presented.
            lock (gate)
                return readers.Count == 0 ? fallback :
                    Math.Max(presented, readers.Max(r => r.Position)) / AudioStore.SampleRate;
        }
    }

    public void Begin(bool hasAudio, double position, bool startPaused)
    {
        lock (gate)
        {
            enabled = hasAudio;
            paused = startPaused;
            ready = complete = false;
            // Seconds become a frame index, e.g. 2.5 s gives 120,000; the ring starts empty there.
            start = end = origin = (long)Math.Round(position * AudioStore.SampleRate);
            presented = origin;
            ++revision;
            foreach (var reader in readers) reader.Initialize(origin, revision);
        }
    }

    public void SetReady() { lock (gate) ready = true; }
    public void Complete() { lock (gate) complete = true; }
    public void Stop() { lock (gate) { enabled = ready = false; ++revision; } }

    public void SetPaused(bool value)
    {
        double position = Position;
        lock (gate)
        {
            paused = value;
            // Pausing or resuming pins presented to the position read just before, and the
            // revision bump makes every reader restart there.
            presented = Math.Round(position * AudioStore.SampleRate);
            ++revision;
            foreach (var reader in readers) reader.Initialize((long)presented, revision);
        }
    }

    public bool TryPublish(ReadOnlySpan<float> samples)
    {
        if (samples.Length % AudioStore.Channels != 0) throw new ArgumentException("Expected stereo PCM.");
        double fallback = fallbackPosition();
        lock (gate)
        {
            int frames = samples.Length / AudioStore.Channels;
            // The limit is measured from the furthest reader, or from the fallback position when
            // no reader exists, but never from before origin.
            double floor = readers.Count == 0 ? fallback * AudioStore.SampleRate :
                readers.Max(r => r.Position);
            // Data more than half a second (24,000 frames) past that point is refused: with origin
            // 0, a reader at 48,000 and end at 71,800, a 1,024-frame block would reach 72,824 and
            // is rejected.
            if (end + frames > Math.Max(origin, floor) + AudioStore.SampleRate * 0.5) return false;
            PcmOperations.Publish(samples, pcm, end * AudioStore.Channels);
            end += frames;
            // start trails end by at most the ring's 192,000 frames and never precedes origin.
            start = Math.Max(origin, end - pcm.Length / AudioStore.Channels);
            return true;
        }
    }

    public Reader CreateReader()
    {
        double fallback = fallbackPosition();
        lock (gate)
        {
            if (readers.Count == 0)
                presented = Math.Clamp(fallback * AudioStore.SampleRate, start, end);
            var reader = new Reader(this);
            reader.Initialize((long)presented, revision);
            readers.Add(reader);
            // The first reader attached becomes master.
            master ??= reader;
            return reader;
        }
    }

    public sealed class Reader : IDisposable
    {
        private readonly FileAudioBuffer owner;
        internal long Position, Revision;
        private bool disposed;

        internal Reader(FileAudioBuffer owner) => this.owner = owner;
        internal void Initialize(long position, long revision) { Position = position; Revision = revision; }

        public FileAudioRead Read(Span<float> target)
        {
            if (target.Length % AudioStore.Channels != 0) throw new ArgumentException("Expected stereo PCM.");
            target.Clear();
            lock (owner.gate)
            {
                if (disposed || !owner.enabled || !owner.ready || owner.paused)
                    return default;
                // After a Begin, SetPaused or Stop, the reader rejoins at presented.
                if (Revision != owner.revision) Initialize((long)owner.presented, owner.revision);
                long media = Position;
                // Data already overwritten produces an underrun with no frames, and the reader
                // rejoins at the oldest data still held.
                if (Position < owner.start) { Position = owner.start; return new(Revision, media, 0, true); }
                // Frames are limited to what has been decoded; the rest of target stays zeroed.
                int frames = (int)Math.Min(target.Length / AudioStore.Channels, owner.end - Position);
                // Gain is recomputed on every call, so a volume change takes effect on the next
                // block.
                float gain = owner.volume.Muted ? 0 : (float)Math.Pow(10, owner.volume.GainDb / 20);
                PcmOperations.Read(owner.pcm, Position * AudioStore.Channels,
                    // Capacity is an exact whole number of stereo frames, so wrapped
                    // frame reads never split a channel pair.
                    target[..(frames * AudioStore.Channels)],
                    gain);
                Position += frames;
                // A short read counts as an underrun only while the stream is incomplete.
                return new(Revision, media, frames,
                    !owner.complete && frames < target.Length / AudioStore.Channels);
            }
        }

        /// <summary>Publishes only observed output presentation progress.</summary>
        public void ReportPlayed(long revision, double position)
        {
            lock (owner.gate)
            {
                // Stale revisions, paused playback and non-master readers are ignored; the
                // position is clamped to the range from origin to end.
                if (!disposed && owner.revision == revision && !owner.paused &&
                    ReferenceEquals(owner.master, this))
                    owner.presented = Math.Clamp(position, owner.origin, owner.end);
            }
        }

        public void Dispose()
        {
            lock (owner.gate)
            {
                if (disposed) return;
                disposed = true;
                owner.readers.Remove(this);
                if (ReferenceEquals(owner.master, this))
                    owner.master = owner.readers.FirstOrDefault();
                // When the last reader leaves an enabled buffer, resumeFallback receives the last
                // presented time in seconds.
                if (owner.readers.Count == 0 && owner.enabled)
                    owner.resumeFallback?.Invoke(owner.presented / AudioStore.SampleRate);
            }
        }
    }
}
