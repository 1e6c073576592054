namespace BroadcastBrowser.App;

/// <summary>Converts interleaved stereo browser audio into NDI's planar layout.</summary>
internal static class NdiAudio
{
    /// <summary>
    /// Channel 0 fills planar[0..samples) and channel 1 the next samples, so planar needs at least
    /// 2 * samples floats.
    /// </summary>
    internal static void ToPlanar(float[] interleaved, float[] planar, int samples)
    {
        for (int i = 0; i < samples; i++)
        {
            planar[i] = interleaved[i * 2] * 10f;
            planar[samples + i] = interleaved[i * 2 + 1] * 10f;
        }
    }
}
