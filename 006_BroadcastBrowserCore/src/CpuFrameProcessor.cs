/*
 * Renders a BGRA frame into a caller-owned raster. A same-size source is copied row by row, and
 * any other source is sampled nearest-neighbour after the raster is cleared. The alpha mode then
 * forces alpha to 255, un-premultiplies colour, or passes the bytes through.
 */
using System.Numerics;
using System.Runtime.InteropServices;

namespace BroadcastBrowser.Core;

public sealed class CpuFrameProcessor : IFrameProcessor
{
 public void Render(VideoFrame? source, byte[] destination, int width, int height, int stride, ScaleMode scale, AlphaMode alpha)
 {
  // The checked product throws on overflow rather than passing a wrapped length.
  if (width <= 0 || height <= 0 || stride < width * 4 || destination.Length < checked(stride * height)) throw new ArgumentException("Invalid output raster.");
  if (source is not null && source.Width == width && source.Height == height)
  {
   for (var y = 0; y < height; y++)
   {
    Buffer.BlockCopy(source.Pixels, y * source.Stride, destination, y * stride, width * 4);
    if (alpha == AlphaMode.Opaque)
    {
     var pixels = MemoryMarshal.Cast<byte, uint>(destination.AsSpan(y * stride, width * 4));
     var index = 0;
     var opaque = new Vector<uint>(0xFF000000);
     // ORs 0xFF000000 into each pixel word, which sets the alpha byte on a little-endian host; the
     // loop below handles the tail.
     for (; index <= pixels.Length - Vector<uint>.Count; index += Vector<uint>.Count)
      (new Vector<uint>(pixels[index..]) | opaque).CopyTo(pixels[index..]);
     for (; index < pixels.Length; index++) pixels[index] |= 0xFF000000u;
    }
    else if (alpha == AlphaMode.Straight)
     for (var x = 0; x < width; x++)
     {
      var offset = y * stride + x * 4; var a = destination[offset + 3];
      // Rounded un-premultiply: a=128 and a channel of 64 give (16320+64)/128 = 128, and zero
      // alpha yields black.
      if (alpha == AlphaMode.Straight && a != 255) for (var c = 0; c < 3; c++) destination[offset + c] = a == 0 ? (byte)0 : (byte)Math.Min(255, (destination[offset + c] * 255 + a / 2) / a);
     }
   }
   return;
  }
  // Zeroing first leaves letterbox areas black, and transparent unless the next line makes them
  // opaque.
  Array.Clear(destination, 0, stride * height);
  if (alpha == AlphaMode.Opaque) for (var y = 0; y < height; y++) for (var x = 0; x < width; x++) destination[y * stride + x * 4 + 3] = 255;
  if (source is null) return;
  var scaleX = (double)width / source.Width; var scaleY = (double)height / source.Height;
  // Fit takes the smaller factor and Fill the larger; 1000x1000 into 1920x1080 under Fit gives
  // 1.08 and originX (1920-1080)/2 = 420.
  if (scale == ScaleMode.Fit) scaleX = scaleY = Math.Min(scaleX, scaleY);
  if (scale == ScaleMode.Fill) scaleX = scaleY = Math.Max(scaleX, scaleY);
  if (scale == ScaleMode.Native) scaleX = scaleY = 1;
  var originX = (width - source.Width * scaleX) / 2; var originY = (height - source.Height * scaleY) / 2;
  for (var y = 0; y < height; y++)
  {
   // Samples at each output pixel centre; rows outside the source keep their cleared value.
   var sourceY = (int)Math.Floor((y + .5 - originY) / scaleY); if (sourceY < 0 || sourceY >= source.Height) continue;
   for (var x = 0; x < width; x++)
   {
    var sourceX = (int)Math.Floor((x + .5 - originX) / scaleX); if (sourceX < 0 || sourceX >= source.Width) continue;
    var s = sourceY * source.Stride + sourceX * 4; var d = y * stride + x * 4; var a = source.Pixels[s + 3];
    for (var c = 0; c < 3; c++) destination[d + c] = alpha == AlphaMode.Straight ? a == 0 ? (byte)0 : (byte)Math.Min(255, (source.Pixels[s + c] * 255 + a / 2) / a) : source.Pixels[s + c];
    destination[d + 3] = alpha == AlphaMode.Opaque ? (byte)255 : a;
   }
  }
 }
}
