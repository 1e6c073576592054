namespace BroadcastBrowser.Core;

/// <summary>Keeps one preprocessed output raster for the duration of a surface frame so every downstream target reuses it.</summary>
public sealed class OutputFrameCache(int width, int height, int stride, AlphaMode alpha, int? alphaLumaThreshold = null, IFrameProcessor? frameProcessor = null) : IDisposable
{
 private int width = width, height = height, stride = stride;
 private AlphaMode alpha = alpha;
 private int? alphaLumaThreshold = alphaLumaThreshold;
 private IFrameProcessor processor = frameProcessor ?? new CpuFrameProcessor();
 private byte[]? staging;
 /// <summary>
 /// Starts at -2 so the first call never matches; a null source reports sequence -1, which is then
 /// cached like any other frame.
 /// </summary>
 private long lastSequence = -2;
 private ScaleMode lastScale;
 private bool disposed;

 /// <summary>Refreshes feature-owned processing parameters before the first raster use for a surface frame.</summary>
 public Action<OutputFrameCache>? RefreshProcessing { get; init; }

 /// <summary>Advances when retained or transmitted raster contents change.</summary>
 public long Revision { get; private set; }

 public void Dispose()
 {
  if (disposed) return;
  disposed = true;
  (processor as IDisposable)?.Dispose();
  staging = null;
 }

 /// <summary>Returns either the source raster or the owned staging raster.</summary>
 public byte[] Prepare(VideoFrame? source, ScaleMode scale)
 {
  ObjectDisposedException.ThrowIf(disposed, this);
  RefreshProcessing?.Invoke(this);
  // Checked again on every call because RefreshProcessing may have changed the parameters just
  // above.
  if (width <= 0 || height <= 0 || stride < checked(width * 4)) throw new ArgumentException("Invalid output raster.");
  if (alphaLumaThreshold is < 0 or > 255) throw new ArgumentOutOfRangeException(nameof(alphaLumaThreshold), "AlphaLuma threshold must be between 0 and 255.");
  var full = source is not null && source.Width == width && source.Height == height;
  // When no resampling is needed, every scale mode renders the same 1:1 raster, so they share Native
  // and switching modes does not re-render.
  var effectiveScale = FrameScaling.RequiresResampling(source, width, height, scale) ? scale : ScaleMode.Native;
  var sequence = source?.Sequence ?? -1;
  var repeated = sequence == lastSequence && effectiveScale == lastScale;
  // Zero-copy hands out the source's own buffer, so it requires no per-pixel change: no AlphaLuma,
  // opaque output or source, and matching stride.
  var zeroCopy = alphaLumaThreshold is null && full && (alpha == AlphaMode.Opaque || source!.IsOpaque) && stride == source!.Stride;
  if (!repeated)
  {
   if (!zeroCopy)
   {
    staging ??= new byte[checked(stride * height)];
    // AlphaLuma expects premultiplied input, so any configured alpha mode is ignored while a
    // threshold is set.
    processor.Render(source, staging, width, height, stride, scale, alphaLumaThreshold is null ? alpha : AlphaMode.Premultiplied);
    if (alphaLumaThreshold is int threshold) for (var row = 0; row < height; row++) PixelOperations.AlphaLuma(staging.AsSpan(row * stride, width * 4), threshold);
   }
   lastSequence = sequence;
   lastScale = effectiveScale;
   Revision++;
  }
  // Repeated calls keep returning the earlier result; the caller must not write into a returned
  // source buffer.
  return zeroCopy ? source!.Pixels : staging!;
 }

 /// <summary>Applies shared processing changes atomically; invalidation prevents identical IDs reusing every target's cached row.</summary>
 public void UpdateProcessing(AlphaMode nextAlpha, int? nextThreshold, IFrameProcessor? replacement = null)
 {
  ObjectDisposedException.ThrowIf(disposed, this);
  if (nextThreshold is < 0 or > 255) throw new ArgumentOutOfRangeException(nameof(nextThreshold));
  // Supplying a replacement always forces invalidation, even when alpha and threshold are
  // unchanged.
  if (alpha == nextAlpha && alphaLumaThreshold == nextThreshold && replacement is null) return;
  if (replacement is not null && !ReferenceEquals(processor, replacement))
  {
   (processor as IDisposable)?.Dispose();
   processor = replacement;
  }
  alpha = nextAlpha;
  alphaLumaThreshold = nextThreshold;
  // Reset to the never-matching value so the next Prepare re-renders even for the same frame
  // sequence.
  lastSequence = -2;
 }
}
