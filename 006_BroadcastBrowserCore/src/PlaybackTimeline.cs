namespace BroadcastBrowser.Core;

public static class PlaybackTimeline
{
 /// <summary>Recovers the next frame boundary after queue exhaustion by anchoring three frame durations past the stream time's frame boundary, never moving backward.</summary>
 public static long Recover(long nextTime, long streamTime, long frameDuration)
 {
  ArgumentOutOfRangeException.ThrowIfNegativeOrZero(frameDuration);
  // Example: stream 1000, frame 400 gives boundary 800, so anchor 2000; a later nextTime is kept.
  if (checked((Math.Max(0L, streamTime) / frameDuration + 3) * frameDuration) is var anchor && anchor <= nextTime) return nextTime;
  return anchor;
 }
}
