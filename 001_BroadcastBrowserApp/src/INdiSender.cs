/*
 * Disposable sender contract taking pixel frames with a video mode and planar float audio.
 */
using BroadcastBrowser.Core;

namespace BroadcastBrowser.App;

internal interface INdiSender : IDisposable
{
    string SourceName { get; }
    int ConnectionCount { get; }
    void Send(byte[] pixels, VideoMode mode);
    void SendAudio(float[] planar, int samples);
}
