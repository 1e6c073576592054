/*
 * Converts float audio into interleaved 16-bit PCM and hands it to a write callback in chunks of
 * at most 2048 frames, keeping the device buffer topped up without scheduling past a time horizon.
 * A chunk is read once into pcm and may be written over several Fill calls. pending and offset
 * track the unwritten remainder of the chunk, and NextSample holds the timestamp of the next
 * frame.
 */
namespace BroadcastBrowser.DeckLink;

internal sealed class DeckLinkAudioQueue
{
    readonly float[] floats;
    readonly short[] pcm;
    readonly ReadAudioSamples read;
    readonly WriteAudioSamples write;
    readonly int bufferFrames;
    int pending, offset;

    public DeckLinkAudioQueue(ReadAudioSamples read, WriteAudioSamples write, int bufferFrames)
    {
        this.read = read; this.write = write; this.bufferFrames = bufferFrames;
        floats = new float[2048*2]; pcm = new short[2048*2];
    }
    public long NextSample { get; private set; }
    public void Reset(long nextSample) { NextSample = nextSample; pending = offset = 0; }
    /// <summary>
    /// Capacity is bufferFrames minus what the device already holds. For example, 9600 - 7000 =
    /// 2600, so a fresh chunk is 2048 frames unless the horizon is nearer. When NextSample is
    /// raised to minimumTime, the unwritten chunk is dropped unless preservePending keeps it.
    /// </summary>
    public void Fill(uint buffered, long horizon, long minimumTime, bool silence = false, bool preservePending = false)
    {
        if (NextSample < minimumTime) { NextSample = minimumTime; if (!preservePending) pending = offset = 0; }
        int capacity = (int)Math.Max(0, bufferFrames - buffered);
        if (capacity == 0 || NextSample >= horizon) return;
        if (pending == 0)
        {
            pending = (int)Math.Min(2048, Math.Min(capacity, horizon-NextSample)); offset = 0;
            if (silence) floats.AsSpan(0, pending*2).Clear(); else read(floats.AsSpan(0, pending*2));
            // Samples are scaled by 32768 and clamped, so 1.0 becomes 32767 instead of wrapping to
            // a negative value.
            for (int i=0;i<pending*2;i++) pcm[i]=(short)Math.Clamp((int)Math.Round(floats[i]*32768f),short.MinValue,short.MaxValue);
        }
        int count=(int)Math.Min(pending, Math.Min(capacity, horizon-NextSample));
        uint accepted=write(pcm, offset, count, NextSample);
        if (accepted>(uint)count) throw new InvalidOperationException("DeckLink returned an invalid audio sample count.");
        offset+=(int)accepted; pending-=(int)accepted; NextSample+=accepted;
    }
}
