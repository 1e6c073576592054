// Stand-in for Vortice.Direct2D1's Scale effect (not served by the package registry here): holds the
// interpolation mode and scale vector BroadcastBrowser.Graphics sets. It draws nothing itself.
using System.Numerics;

namespace Vortice.Direct2D1.Effects;

public sealed class Scale : ID2D1Effect
{
    public Scale(ID2D1DeviceContext context) { }
    public ScaleInterpolationMode InterpolationMode { get; set; }
    public Vector2 Value { get; set; }
    public override void SetInput(int index, ID2D1Image? input, bool invalidate) { }
    public override void Dispose() { }
}
