/*
 * Replaces each pixel's colour with a threshold-weighted blend of that colour and its alpha, then
 * makes the pixel opaque; fully transparent pixels become opaque black.
 */
using System.Numerics;
using System.Runtime.InteropServices;

namespace BroadcastBrowser.Core;

internal static class PixelOperations
{
 internal static void AlphaLuma(Span<byte> row, int threshold)
 {
  var index = 0;
  // The vector path reads BGRA bytes as words, so it runs only on little-endian hosts; one holds
  // 255 and serves as the channel mask.
  if (Vector.IsHardwareAccelerated && BitConverter.IsLittleEndian)
  {
   var words = MemoryMarshal.Cast<byte, uint>(row);
   var one = new Vector<uint>(255);
   var thresholdVector = new Vector<uint>((uint)threshold);
   var inverseThreshold = new Vector<uint>((uint)(255 - threshold));
   var bias = new Vector<uint>(127);
   var opaqueAlpha = new Vector<uint>(0xFF000000);
   for (; index <= words.Length - Vector<uint>.Count; index += Vector<uint>.Count)
   {
    var pixels = new Vector<uint>(words[index..]);
    var alpha = pixels >> 24;
    var oldOpacity = alpha * thresholdVector + bias;
    var blue = Divide255((pixels & one) * inverseThreshold + oldOpacity);
    var green = Divide255(((pixels >> 8) & one) * inverseThreshold + oldOpacity);
    var red = Divide255(((pixels >> 16) & one) * inverseThreshold + oldOpacity);
    var result = Vector.ConditionalSelect(Vector.Equals(alpha, Vector<uint>.Zero), Vector<uint>.Zero, blue | (green << 8) | (red << 16)) | opaqueAlpha;
    result.CopyTo(words[index..]);
   }
  }
  for (var pixel = index * 4; pixel < row.Length; pixel += 4)
  {
   var alpha = row[pixel + 3];
   // Threshold 0 leaves a channel unchanged, since (c*255+127)/255 = c; threshold 255 sets the
   // channel to alpha.
   for (var channel = 0; channel < 3; channel++) row[pixel + channel] = alpha == 0 ? (byte)0 : (byte)((row[pixel + channel] * (255 - threshold) + alpha * threshold + 127) / 255);
   row[pixel + 3] = 255;
  }
 }

 /// <summary>
 /// Approximates division by 255: for 65025 it gives (65025+1+254)&gt;&gt;8 = 255.
 /// </summary>
 private static Vector<uint> Divide255(Vector<uint> value) => (value + Vector<uint>.One + (value >> 8)) >> 8;
}
