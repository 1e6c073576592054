using System.Threading;

namespace BroadcastBrowser.Core;

/// <summary>Stores a short history of browser frames so HTML5 requestVideoFrameCallback can present a real media timestamp.</summary>
public sealed class TimedFrameStore : IDisposable
{
 private readonly Lock gate = new();
 private readonly List<(double Time, VideoFrame Frame)> frames = [];
 private long bytes;
 public void Publish(VideoFrame frame, double time)
 {
  using var scope = gate.EnterScope();
  frames.Add((time, frame));
  bytes += (long)frame.Stride * frame.Height;
  // Always keeps at least the newest frame, even one over the byte budget.
  while (frames.Count > 1 && (frames.Count > 16 || bytes > 256L * 1024 * 1024))
  {
   var oldest = frames[0].Frame; frames.RemoveAt(0); bytes -= (long)oldest.Stride * oldest.Height; oldest.Dispose();
  }
 }

 public VideoFrame? Acquire(double time)
 {
  using var scope = gate.EnterScope();
  if (frames.Count == 0) return null;
  // Present the newest frame whose media timestamp has arrived; stale frames must not advance the page's presentation clock.
  var index = frames.FindLastIndex(frame => frame.Time <= time + 0.000001);
  // Retained for the caller, who must dispose it; eviction only drops the store's own reference.
  return frames[Math.Max(0, index)].Frame.Retain();
 }
 public void Clear() { using var scope = gate.EnterScope(); foreach (var frame in frames) frame.Frame.Dispose(); frames.Clear(); bytes = 0; }
 public void Dispose() => Clear();
}

/// <summary>Identifies the authoring raster without coupling core code to a DeckLink SDK enum.</summary>
public sealed record VideoMode(string Id, string Name, int Width, int Height, long FrameDuration, long TimeScale)
{
 public double FramesPerSecond => (double)TimeScale / FrameDuration;
 public override string ToString() => Name;
}
