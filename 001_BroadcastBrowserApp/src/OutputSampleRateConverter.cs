/*
 * Returns the source unchanged when its rate already matches; otherwise it converts the source to
 * samples, resamples with the WDL resampler and exposes the float samples as bytes again.
 */
using NAudio.Wave;
using NAudio.Wave.SampleProviders;

namespace BroadcastBrowser.App;

/// <summary>Resamples an audio source to a requested sample rate when the rates differ.</summary>
internal static class OutputSampleRateConverter
{
    public static IWaveProvider Create(IWaveProvider source, int sampleRate)
    {
        // Zero or negative rates throw before the source is inspected.
        ArgumentOutOfRangeException.ThrowIfNegativeOrZero(sampleRate);
        return source.WaveFormat.SampleRate == sampleRate ? source :
            new ConvertedWaveProvider(new WdlResamplingSampleProvider(source.ToSampleProvider(), sampleRate));
    }

    private sealed class ConvertedWaveProvider(ISampleProvider source) : IWaveProvider
    {
        /// <summary>
        /// Holds 1024 sample frames across all channels.
        /// </summary>
        private readonly float[] scratch = new float[1024 * source.WaveFormat.Channels];
        public WaveFormat WaveFormat => source.WaveFormat;
        public int Read(byte[] buffer, int offset, int count) => Read(buffer.AsSpan(offset, count));
        public int Read(Span<byte> buffer)
        {
            int total = buffer.Length;
            if (total % WaveFormat.BlockAlign != 0)
                throw new ArgumentException("Audio buffers must contain complete frames.", "count");
            int written = 0;
            while (written < total)
            {
                // Each request is capped at the remaining space in floats; 8192 bytes of stereo
                // need 2048 floats, which fills scratch exactly.
                int read = source.Read(scratch.AsSpan(0, Math.Min(scratch.Length, (total - written) / sizeof(float))));
                // A zero read stops early, so the returned count can be less than requested when
                // the source ends.
                if (read == 0) break;
                var bytes = System.Runtime.InteropServices.MemoryMarshal.AsBytes(scratch.AsSpan(0, read));
                bytes.CopyTo(buffer[written..]);
                written += bytes.Length;
            }
            return written;
        }
    }
}
