/*
 * Moves float PCM through a fixed-size ring addressed by an absolute sample position. Publish
 * cleans samples on the way in, and Read multiplies them by a gain on the way out. Both split a
 * request into contiguous chunks at the ring's end, and each chunk goes through a vectorised loop
 * with a scalar tail.
 */
using System.Numerics;

namespace BroadcastBrowser.Core;

internal static class PcmOperations
{
 /// <summary>Publishes JavaScript-supplied PCM into a fixed ring, clearing non-finite samples and limiting hostile ±float.MaxValue levels before global scaling can overload downstream mixing.</summary>
 internal static void Publish(ReadOnlySpan<float> source, Span<float> ring, long position)
 {
  while (!source.IsEmpty)
  {
   var index = (int)(position % ring.Length);
   // Chunking wraps at the ring end: with ring length 8, position 6 and 5 samples, the first chunk
   // writes indices 6–7 and the second writes 0–2.
   var count = Math.Min(source.Length, ring.Length - index);
   Sanitize(source[..count], ring.Slice(index, count));
   source = source[count..];
   position += count;
  }
 }

 internal static void Read(ReadOnlySpan<float> ring, long position, Span<float> target, float gain)
 {
  while (!target.IsEmpty)
  {
   var index = (int)(position % ring.Length);
   var count = Math.Min(target.Length, ring.Length - index);
   Scale(ring.Slice(index, count), target[..count], gain);
   target = target[count..];
   position += count;
  }
 }

 private static void Sanitize(ReadOnlySpan<float> source, Span<float> target)
 {
  var index = 0;
  if (Vector.IsHardwareAccelerated)
  {
   var finiteLimit = new Vector<float>(float.MaxValue);
   var one = new Vector<float>(1);
   var minusOne = new Vector<float>(-1);
   for (; index <= source.Length - Vector<float>.Count; index += Vector<float>.Count)
   {
    var raw = new Vector<float>(source[index..]);
    // NaN and infinities fail the magnitude test and become 0; finite values are clamped to [-1,
    // 1], matching the scalar tail.
    Vector.ConditionalSelect(Vector.LessThanOrEqual(Vector.Abs(raw), finiteLimit), Vector.Min(one, Vector.Max(minusOne, raw)), Vector<float>.Zero).CopyTo(target[index..]);
   }
  }
  for (; index < source.Length; index++) target[index] = float.IsFinite(source[index]) ? Math.Clamp(source[index], -1, 1) : 0;
 }

 private static void Scale(ReadOnlySpan<float> source, Span<float> target, float gain)
 {
  var index = 0;
  if (Vector.IsHardwareAccelerated)
  {
   var gainVector = new Vector<float>(gain);
   for (; index <= source.Length - Vector<float>.Count; index += Vector<float>.Count)
    (new Vector<float>(source[index..]) * gainVector).CopyTo(target[index..]);
  }
  // Gain is applied without a further clamp.
  for (; index < source.Length; index++) target[index] = source[index] * gain;
 }
}
