using System.Buffers;
using System.Threading;

namespace BroadcastBrowser.Core;

/// <summary>A rented BGRA top-down video frame.</summary>
public sealed class VideoFrame : IDisposable
{
 /// <summary>
 /// Process-wide counter, so a sequence identifies a frame across every cache and store.
 /// </summary>
 private static long nextSequence;

 /// <summary>Identifies new retained renderer contents; shared retains of the same buffer and metadata keep this stable.</summary>
 public long Sequence { get; } = Interlocked.Increment(ref nextSequence);

 public bool IsOpaque { get; }
 public byte[] Pixels { get; }
 public int Width { get; }
 public int Height { get; }
 private int references = 1;
 /// <summary>
 /// Pooled arrays may be longer than Width*Height*4; always index by Stride and Height, never by
 /// Pixels.Length.
 /// </summary>
 public int Stride => Width * 4;
 public VideoFrame(int width, int height, bool isOpaque = false)
 {
  if (width <= 0 || height <= 0 || width > 8192 || height > 8192) throw new ArgumentOutOfRangeException(nameof(width));
  Width = width; IsOpaque = isOpaque; Height = height; Pixels = ArrayPool<byte>.Shared.Rent(checked(width * height * 4));
 }
 internal VideoFrame Retain() { Interlocked.Increment(ref references); return this; }
 /// <summary>
 /// The final Dispose returns the buffer to the pool; use after that sees reused memory.
 /// </summary>
 public void Dispose() { if (Interlocked.Decrement(ref references) == 0) ArrayPool<byte>.Shared.Return(Pixels); }
}
