/*
 * Holds a swappable surface binding through volatile reads and writes instead of a lock, so each
 * frame request goes to whichever surface is bound at that moment.
 */
using System.Threading;

namespace BroadcastBrowser.Core;

/// <summary>Dynamically points an output at a surface and resolves it only when a frame is requested.</summary>
public sealed class OutputRoute
{
 private Binding? source;
 /// <summary>
 /// Kept as int because Volatile has no overload for enum values.
 /// </summary>
 private int scale = (int)ScaleMode.Fit;
 public OutputRoute(string name) => Name = name;
 public string Name { get; set; }
 public Guid? ProgramTabId => Volatile.Read(ref source)?.Surface.Id;
 public ScaleMode Scale { get => (ScaleMode)Volatile.Read(ref scale); set => Volatile.Write(ref scale, (int)value); }
 public void Take(IBrowserSurface tab)
 {
  // Only checks that a frame exists; that frame is released when the method returns.
  using var first = tab.AcquireFrame() ?? throw new InvalidOperationException("Wait for the page to render before taking it to output.");
  Volatile.Write(ref source, new(tab));
 }
 public void Clear() => Volatile.Write(ref source, null);
 public void RestoreSource(IBrowserSurface? tab) => Volatile.Write(ref source, tab is null ? null : new(tab));
 public VideoFrame? AcquireFrame() => Volatile.Read(ref source)?.Surface.AcquireFrame();
 internal Binding? AudioBinding => Volatile.Read(ref source);
 internal sealed record Binding(IBrowserSurface Surface);
}
