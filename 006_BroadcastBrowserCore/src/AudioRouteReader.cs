/*
 * Feeds one output route with audio, taken either from a bound surface's live AudioStore or, when
 * the bound surface has enabled file audio, from its own FileAudioBuffer reader, and records peak
 * level and underruns in both modes. In file mode each Read leaves a pending result. CommitAudio
 * then records which output samples received which media samples, ReportPlayback turns an output
 * sample back into a media position for the buffer, and AcquireFrameAtOutputSample uses the same
 * mapping to choose video. The file-mode members first run Synchronize under playbackGate, which
 * rebuilds the timeline when the binding, surface or file revision changes.
 */
using System;
using System.Collections.Generic;
using System.Numerics;
using System.Runtime.CompilerServices;
using System.Threading;

namespace BroadcastBrowser.Core;

/// <summary>Consumes and meters the newest bound browser audio for one output.</summary>
public sealed class AudioRouteReader : IDisposable
{
    private OutputRoute route;
    private readonly bool bufferedPlayback;
    /// <summary>
    /// Binding last seen by ReadLive; when a different reference appears, both live cursors reset
    /// so the new store is not read from a stale position.
    /// </summary>
    private object? binding;
    private AudioStore.Cursor cursor;
    private AudioStore.PlaybackCursor playbackCursor;
    /// <summary>
    /// Guards all file-timeline state; every public member except Underruns and Peak takes it.
    /// </summary>
    private readonly Lock playbackGate;
    private IFilePlaybackSurface? file;
    private FileAudioBuffer.Reader? fileReader;
    private object? fileBinding;
    /// <summary>
    /// File-audio revision the timeline belongs to, or -1 when no file surface is active.
    /// </summary>
    private long revision;
    /// <summary>
    /// Incremented on every timeline reset, so callers can tell that earlier output-to-media
    /// mappings no longer hold.
    /// </summary>
    private long timelineVersion;
    /// <summary>
    /// Result of the latest file Read, consumed by CommitAudio and cleared whenever the timeline is
    /// rebuilt.
    /// </summary>
    private FileAudioRead pendingRead;
    private readonly List<Segment> segments;
    /// <summary>
    /// Media position in sample frames that output samples before the first retained segment map
    /// to.
    /// </summary>
    private double playedMedia;
    private long underruns;
    private float peak;

    public AudioRouteReader(OutputRoute route, bool bufferedPlayback = false)
    {
        this.route = route;
        this.bufferedPlayback = bufferedPlayback;
        playbackGate = new();
        revision = -1;
        segments = [];
    }

    public long Underruns => Interlocked.Read(ref underruns);
    public float Peak => Volatile.Read(ref peak);

    private void ReadLive(Span<float> target)
    {
        var current = route.AudioBinding;
        if (!ReferenceEquals(binding, current))
        {
            binding = current;
            cursor = default;
            playbackCursor = default;
        }
        if (current?.Surface is IAudioBrowserSurface { Audio: var audio })
        {
            if (bufferedPlayback)
            {
                // ReadPlayback returns true when the queue was overwritten or ran dry.
                if (audio.ReadPlayback(target, ref playbackCursor)) Interlocked.Increment(ref underruns);
            }
            else audio.Read(target, ref cursor);
        }
        else target.Clear();
        float candidate = 0;
        // Peak is the largest absolute sample in the block just produced, e.g. samples -0.7 and
        // 0.4 give 0.7.
        foreach (float sample in target) candidate = Math.Max(candidate, Math.Abs(sample));
        Volatile.Write(ref peak, candidate);
    }

    /// <summary>Contiguous source audio played for each output, retained until video reaches it.</summary>
    private readonly record struct Segment(long Output, long Media, long Frames);

    public bool IsFilePlayback
    {
        get
        {
            using var hold = playbackGate.EnterScope();
            Synchronize();
            return file is not null;
        }
    }

    public long TimelineVersion
    {
        get { using var hold = playbackGate.EnterScope(); Synchronize(); return timelineVersion; }
    }

    private void Synchronize()
    {
        var current = route.AudioBinding;
        IFilePlaybackSurface? candidate = current?.Surface as IFilePlaybackSurface;
        // A file surface with disabled audio is treated like no file surface, so output falls back
        // to live audio.
        if (candidate is { FileAudio.Enabled: false }) candidate = null;
        long next = candidate?.FileAudio.Revision ?? -1;
        if (fileBinding == current && file == candidate && revision == next) return;
        // The reader is rebuilt only when the binding or surface changes; a new revision on the
        // same surface keeps the reader, which repositions itself on its next read.
        if (fileBinding != current || file != candidate)
        {
            fileReader?.Dispose();
            fileReader = candidate?.FileAudio.CreateReader();
        }
        fileBinding = current;
        file = candidate;
        revision = next;
        // The timeline restarts at the surface's current position, converted from seconds to
        // frames.
        playedMedia = candidate is null ? 0 : candidate.FileAudio.Position * AudioStore.SampleRate;
        pendingRead = default;
        segments.Clear();
        ++timelineVersion;
    }

    public void Read(Span<float> target)
    {
        using var hold = playbackGate.EnterScope();
        Synchronize();
        if (fileReader is null)
        {
            ReadLive(target);
            return;
        }
        pendingRead = fileReader.Read(target);
        if (pendingRead.Underrun) Interlocked.Increment(ref underruns);
        float candidate = 0;
        foreach (float sample in target) candidate = Math.Max(candidate, Math.Abs(sample));
        Volatile.Write(ref peak, candidate);
    }

    public void CommitAudio(long outputSample, int frameOffset, int acceptedFrames)
    {
        using var hold = playbackGate.EnterScope();
        Synchronize();
        // A pending read from an earlier revision describes media that no longer belongs to this
        // timeline.
        if (file is null || pendingRead.Revision != revision) return;
        // Only frames that came from the pending read at or after frameOffset and were accepted
        // count, e.g. a 480-frame read with offset 400 and 200 accepted yields 80.
        int frames = Math.Min(acceptedFrames, pendingRead.Frames - frameOffset);
        if (frames <= 0) return;
        long media = pendingRead.StartSample + frameOffset;
        if (segments.Count > 0)
        {
            int index = segments.Count - 1;
            var previous = segments[index];
            // Coalesce contiguous media into long-lived segments.
            if (previous.Output + previous.Frames == outputSample &&
                previous.Media + previous.Frames == media)
            {
                segments[index] = previous with { Frames = previous.Frames + frames };
                return;
            }
        }
        // Segments are trimmed only by ReportPlayback, so reaching this many means playback
        // progress has stopped arriving.
        const int MaximumPresentationSegments = 4096;
        if (segments.Count >= MaximumPresentationSegments)
            throw new InvalidOperationException("Audio output is not reporting playback progress.");
        segments.Add(new Segment(outputSample, media, frames));
    }

    private double Map(long outputSample)
    {
        // Each segment starting at or before outputSample overrides the value, clamped to its end:
        // with a segment at Output 1000, Media 48000, Frames 480, sample 1200 maps to 48200 and
        // 1600 to 48480.
        double value = playedMedia;
        foreach (var segment in segments)
        {
            if (outputSample < segment.Output) break;
            value = segment.Media + Math.Min(outputSample - segment.Output, segment.Frames);
        }
        return value;
    }

    public void ReportPlayback(long outputSample)
    {
        using var hold = playbackGate.EnterScope();
        Synchronize();
        if (fileReader is null) return;
        playedMedia = Map(outputSample);
        // After the mapped position is reported, segments that lie wholly before outputSample are
        // dropped, and the one containing it is kept.
        fileReader.ReportPlayed(revision, playedMedia);
        while (segments.Count > 1 && segments[1].Output <= outputSample) segments.RemoveAt(0);
    }

    public VideoFrame? AcquireFrameAtOutputSample(long outputSample)
    {
        using var hold = playbackGate.EnterScope();
        Synchronize();
        // Map yields frames; dividing by SampleRate gives the seconds the surface expects.
        return file?.AcquireFrameAt(Map(outputSample) / AudioStore.SampleRate);
    }

    public void Dispose()
    {
        // Only file state is released; the live binding and its cursors are left as they are.
        using var hold = playbackGate.EnterScope();
        fileReader?.Dispose();
        fileReader = null;
        file = null;
        fileBinding = null;
        revision = -1;
        segments.Clear();
        pendingRead = default;
    }
}
