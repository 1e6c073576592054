namespace BroadcastBrowser.DeckLink;

/// <summary>
/// Receives 32-bit float audio samples from the producer, in interleaved stereo layout
/// (frame = L, R). `samples.Length` is `frameCount * 2`.
/// </summary>
internal delegate void ReadAudioSamples(Span<float> samples);

/// <summary>
/// Writes 16-bit integer audio samples in interleaved stereo layout (frame = L, R).
/// Returns the number of frames written.
/// </summary>
internal delegate uint WriteAudioSamples(short[] samples, int frameOffset, int frameCount, long streamTime);
