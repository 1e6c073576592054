/*
 * Holds only the newest frame under a lock. Publishing takes ownership and disposes the displaced
 * frame, and Acquire hands out an extra reference that the caller must dispose.
 */
using System.Threading;

namespace BroadcastBrowser.Core;

public sealed class FrameStore : IDisposable
{
 private readonly Lock gate = new(); private VideoFrame? latest; private bool disposed;
 public void Publish(VideoFrame frame)
 {
  using var scope = gate.EnterScope(); if (disposed) { frame.Dispose(); return; } var old = latest; latest = frame; old?.Dispose();
 }
 public VideoFrame? Acquire()
 {
  using var scope = gate.EnterScope(); return latest?.Retain();
 }
 public void Dispose() { using var scope = gate.EnterScope(); disposed = true; latest?.Dispose(); latest = null; }
}
