// Stand-in for Vortice.Direct2D1 (Direct2D bindings), which the package registry here does not serve.
// A renderer, so a plain stand-in: only the types and members BroadcastBrowser.Graphics calls, written
// against the real Vortice.DXGI, Vortice.DirectX and Vortice.Mathematics types. It finds no Direct2D:
// creating the factory fails, so callers report hardware scaling unavailable and keep the CPU filter.
using System.Numerics;
using SharpGen.Runtime;
using Vortice.DCommon;
using Vortice.DXGI;
using Vortice.Mathematics;

namespace Vortice.Direct2D1;

public static class D2D1
{
    public static T D2D1CreateFactory<T>() where T : ID2D1Factory1 =>
        throw new PlatformNotSupportedException("Direct2D is not available in this build.");
}

public abstract class ID2D1Factory1 : IDisposable
{
    public abstract ID2D1Device CreateDevice(IDXGIDevice dxgiDevice);
    public abstract void Dispose();
}

public abstract class ID2D1Device : IDisposable
{
    public abstract ID2D1DeviceContext CreateDeviceContext(DeviceContextOptions options);
    public abstract void Dispose();
}

public abstract class ID2D1DeviceContext : IDisposable
{
    public abstract uint MaximumBitmapSize { get; }
    public abstract ID2D1Image? Target { get; set; }
    public abstract ID2D1Bitmap1 CreateBitmap(SizeI size, BitmapProperties1 properties);
    public abstract void BeginDraw();
    public abstract void Clear(Color4 color);
    public abstract void DrawImage(ID2D1Effect effect, ref Vector2 targetOffset, InterpolationMode interpolationMode, CompositeMode compositeMode);
    public abstract Result EndDraw();
    public abstract void Dispose();
}

public abstract class ID2D1Image : IDisposable
{
    public abstract void Dispose();
}

public abstract class ID2D1Bitmap : ID2D1Image
{
    public abstract SizeI PixelSize { get; }
    public abstract Result CopyFromMemory(byte[] data, uint pitch);
    public abstract Result CopyFromBitmap(ID2D1Bitmap? bitmap);
}

public abstract class ID2D1Bitmap1 : ID2D1Bitmap
{
    public abstract MappedRectangle Map(MapOptions options);
    public abstract void Unmap();
}

public abstract class ID2D1Effect : IDisposable
{
    public abstract void SetInput(int index, ID2D1Image? input, bool invalidate);
    public abstract void Dispose();
}

public readonly record struct BitmapProperties1(PixelFormat PixelFormat, float DpiX, float DpiY, BitmapOptions BitmapOptions);

public struct MappedRectangle
{
    public uint Pitch;
    public IntPtr Bits;
}

public enum DeviceContextOptions { None }

[Flags]
public enum BitmapOptions { None = 0, Target = 1, CannotDraw = 2, CpuRead = 4 }

public enum MapOptions { Read = 1 }

public enum InterpolationMode { NearestNeighbor }

public enum CompositeMode { SourceOver }

public enum ScaleInterpolationMode { NearestNeighbor, Linear, Cubic, MultiSampleLinear, HighQualityCubic = 5 }
