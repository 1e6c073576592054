/*
 * Keeps a machine-wide discovery catalog of publisher source descriptors in a named memory-mapped
 * file guarded by a named mutex, and converts rows of float pixels to packed 8- or 10-bit pixels.
 * The mapping holds a 64-byte header with a signature, a version, the record count, the record
 * size and a revision counter at offset 24. After the header come 256 fixed 4096-byte slots, each
 * a 4-byte length prefix followed by UTF-8 JSON. Every slot access runs inside Locked, so
 * processes never see a record half written. Upsert and Remove bump the revision after each change
 * they make.
 */
using System.Diagnostics;
using System.IO.MemoryMappedFiles;
using System.Runtime.InteropServices;
using System.Security.AccessControl;
using System.Security.Principal;
using System.Text;
using System.Text.Json;
namespace Zenvarex.Transport;
internal sealed class Catalog : IDisposable {
    /// <summary>
    /// The mapping spans 64 + 256 × 4096 = 1,048,640 bytes, and the header check compares against
    /// these values.
    /// </summary>
    private const int Records = 256, RecordBytes = 4096, HeaderBytes = 64;
    private readonly Mutex mutex; private readonly MemoryMappedFile mapping; private readonly MemoryMappedViewAccessor view;
    internal Catalog() {
        mutex = WindowsObjects.Mutex(WindowsObjects.Prefix + ".Catalog.Mutex", out _);
        // The mutex is held while the header is checked or written, so two processes opening at
        // once cannot both initialise it.
        if (!WindowsObjects.Enter(mutex, 2000, out _)) { mutex.Dispose(); throw new TransportException("resourceLimit", "Discovery catalog is busy."); }
        try {
            long length = HeaderBytes + (long)Records * RecordBytes;
            mapping = WindowsObjects.Mapping(WindowsObjects.Prefix + ".Catalog", length, false);
            view = mapping.CreateViewAccessor(0, length);
            byte[] signature = new byte[8]; view.ReadArray(0, signature, 0, 8);
            // A signature of zero bytes is treated as a newly created mapping, which gets its
            // header written here. Any other signature must match exactly or opening fails.
            if (signature.All(value => value == 0)) {
                view.WriteArray(0, "DJPTCAT1"u8.ToArray(), 0, 8); view.Write(8, 1U); view.Write(12, 0U);
                view.Write(16, Records); view.Write(20, RecordBytes);
            }
            else if (Encoding.ASCII.GetString(signature) != "DJPTCAT1" || view.ReadUInt32(8) != 1 || view.ReadInt32(16) != Records || view.ReadInt32(20) != RecordBytes) throw new TransportException("versionMismatch", "Invalid discovery catalog header.");
        }
        catch { view?.Dispose(); mapping?.Dispose(); mutex.ReleaseMutex(); mutex.Dispose(); throw; }
        finally { if (!mutex.SafeWaitHandle.IsClosed) mutex.ReleaseMutex(); }
    }
    /// <summary>
    /// A record counts as available only if its process is alive and its Stopwatch heartbeat is at
    /// most five seconds old. Empty or unreadable slots are dropped.
    /// </summary>
    internal SourceDescriptor[] Read() => Locked(() => Enumerable.Range(0, Records).Select(ReadRecord).Where(source => source is not null)
        .Select(source => source! with { IsAvailable = Alive(source!) && Stopwatch.GetElapsedTime(source!.HeartbeatQpc).TotalSeconds <= 5 }).ToArray());
    internal void Upsert(SourceDescriptor source) {
        byte[] json = JsonSerializer.SerializeToUtf8Bytes(source, Wire.Json);
        // The slot keeps 4 bytes for the length prefix, so the JSON may be at most 4092 bytes.
        if (json.Length > RecordBytes - 4) throw new TransportException("resourceLimit", "Source descriptor exceeds catalog record capacity.");
        Locked(() => {
            var existing = Enumerable.Range(0, Records).Select(ReadRecord).Where(item => item is not null && Alive(item!)).Select(item => item!).ToList();
            // Only live records take part in the cycle check, so dead publishers cannot block a
            // new route.
            TransportRouting.EnsureNoCycle(source.SourceId, source.UpstreamSourceIds, existing);
            int slot = -1;
            for (int index = 0; index < Records; index++) {
                SourceDescriptor? current = ReadRecord(index);
                // A slot already holding this SourceId wins over any earlier free slot. It may be
                // reused only by the same instance, or when its owner is dead. Otherwise the first
                // empty or dead slot is kept.
                if (current?.SourceId == source.SourceId) { if (current.InstanceId != source.InstanceId && Alive(current)) throw new TransportException("identityCollision", "Another publisher owns this source ID."); slot = index; break; }
                if (slot < 0 && (current is null || !Alive(current))) slot = index;
            }
            if (slot < 0) throw new TransportException("resourceLimit", "Discovery catalog is full.");
            long offset = HeaderBytes + (long)slot * RecordBytes;
            // The length is zeroed first and set last, so a crash partway leaves an empty slot
            // instead of a length over mixed bytes. Zero padding also clears stale bytes from a
            // longer record.
            view.Write(offset, 0);
            byte[] scratch = new byte[RecordBytes - 4]; json.CopyTo(scratch, 0); view.WriteArray(offset + 4, scratch, 0, scratch.Length);
            // The returned 0 only satisfies Locked's generic result.
            view.Write(offset, json.Length); BumpRevision(); return 0;
        });
    }
    internal void Remove(Guid sourceId, Guid instanceId) => Locked(() => {
        // Only slots matching both IDs are cleared, and the revision is bumped once per cleared
        // slot.
        for (int index = 0; index < Records; index++) { SourceDescriptor? current = ReadRecord(index); if (current?.SourceId == sourceId && current.InstanceId == instanceId) { view.Write(HeaderBytes + (long)index * RecordBytes, 0); BumpRevision(); } }
        return 0;
    });
    private SourceDescriptor? ReadRecord(int index) {
        long offset = HeaderBytes + (long)index * RecordBytes; int length = view.ReadInt32(offset);
        // A length outside 1 to 4092 marks the slot as empty.
        if (length <= 0 || length > RecordBytes - 4) return null;
        byte[] json = new byte[length]; view.ReadArray(offset + 4, json, 0, length);
        // Records without both IDs, with null lists or with a negative heartbeat are treated as
        // empty, the same as malformed JSON.
        try { var source = JsonSerializer.Deserialize<SourceDescriptor>(json, Wire.Json); return source?.SourceId != Guid.Empty && source?.InstanceId != Guid.Empty && source?.Tracks is not null && source.UpstreamSourceIds is not null && source.HeartbeatQpc >= 0 ? source : null; }
        catch (JsonException) { return null; }
    }
    private void BumpRevision() => view.Write(24, view.ReadUInt64(24) + 1);
    /// <summary>
    /// Waits at most 2000 ms for the mutex and fails with resourceLimit on timeout. The mutex is
    /// always released, even when the action throws.
    /// </summary>
    private T Locked<T>(Func<T> action) { if (!WindowsObjects.Enter(mutex, 2000, out _)) throw new TransportException("resourceLimit", "Discovery catalog is busy."); try { return action(); } finally { mutex.ReleaseMutex(); } }
    /// <summary>
    /// Start time is compared so that a reused process ID does not count as alive. Access denial
    /// counts as alive. Outside Windows a start time reads some milliseconds apart from one reading
    /// to the next, so half a second is allowed; a reused ID starts later than that.
    /// </summary>
    private static bool Alive(SourceDescriptor source) { try { using var process = Process.GetProcessById(source.ProcessId); return !process.HasExited && Math.Abs(process.StartTime.ToUniversalTime().ToFileTimeUtc() - source.ProcessCreationTimeUtc) < TimeSpan.TicksPerSecond / 2; } catch (ArgumentException) { return false; } catch (InvalidOperationException) { return false; } catch (System.ComponentModel.Win32Exception) { return true; } }
    /// <summary>
    /// The view is disposed before the mapping it was created from.
    /// </summary>
    public void Dispose() { view.Dispose(); mapping.Dispose(); WindowsObjects.Release(mutex, WindowsObjects.Prefix + ".Catalog"); mutex.Dispose(); }
}
/// <summary>
/// Each call opens, validates and closes the catalog, returning a snapshot taken under the lock.
/// </summary>
public static class TransportDiscovery { public static IReadOnlyList<SourceDescriptor> GetSources() { using var catalog = new Catalog(); return catalog.Read(); } }
internal static class FloatRgbConverter {
    internal static void ConvertRow(ReadOnlySpan<byte> input, Span<byte> output, int width, bool tenBit, bool useSimd) {
        // The input holds four floats per pixel and only the first three are used. The output gets
        // four bytes per pixel.
        ReadOnlySpan<float> rgb = MemoryMarshal.Cast<byte, float>(input); int scale = tenBit ? 1023 : 255; int x = 0;
        if (useSimd && System.Numerics.Vector.IsHardwareAccelerated) {
            Span<int> packed = stackalloc int[System.Numerics.Vector<float>.Count];
            var multiplier = new System.Numerics.Vector<float>(scale); var round = new System.Numerics.Vector<float>(0.5f);
            // Each vector covers Count / 4 pixels. With 8 lanes that is 2 pixels per pass, and the
            // bound keeps the slice within the row.
            for (; x <= width - System.Numerics.Vector<float>.Count / 4; x += System.Numerics.Vector<float>.Count / 4) {
                var value = new System.Numerics.Vector<float>(rgb.Slice(x * 4));
                // NaN is the only value not equal to itself, so NaN lanes become zero before
                // clamping.
                value = System.Numerics.Vector.ConditionalSelect(System.Numerics.Vector.Equals(value, value), value, System.Numerics.Vector<float>.Zero);
                value = System.Numerics.Vector.Min(System.Numerics.Vector<float>.One, System.Numerics.Vector.Max(System.Numerics.Vector<float>.Zero, value));
                // Truncating after adding 0.5 rounds to nearest. For example, 0.5 × 1023 + 0.5 =
                // 512.
                System.Numerics.Vector.ConvertToInt32(value * multiplier + round).CopyTo(packed);
                for (int lane = 0; lane < System.Numerics.Vector<float>.Count / 4; lane++) Write(output, x + lane, packed[lane * 4], packed[lane * 4 + 1], packed[lane * 4 + 2], tenBit);
            }
        }
        // Handles the pixels the vector loop left over, or the whole row when SIMD is off.
        for (; x < width; x++) Write(output, x, Quantize(rgb[x * 4], scale), Quantize(rgb[x * 4 + 1], scale), Quantize(rgb[x * 4 + 2], scale), tenBit);
    }
    private static int Quantize(float value, int scale) => value <= 0 ? 0 : value >= 1 ? scale : (int)(value * scale + 0.5F);
    /// <summary>
    /// In 10-bit mode the first channel fills bits 0–9, the second bits 10–19 and the third bits
    /// 20–29, written big-endian with the top two bits zero. In 8-bit mode the bytes keep input
    /// order and the fourth byte is 255.
    /// </summary>
    private static void Write(Span<byte> output, int x, int b, int g, int r, bool tenBit) { if (tenBit) System.Buffers.Binary.BinaryPrimitives.WriteUInt32BigEndian(output.Slice(x * 4, 4), (uint)(b | g << 10 | r << 20)); else { output[x * 4] = (byte)b; output[x * 4 + 1] = (byte)g; output[x * 4 + 2] = (byte)r; output[x * 4 + 3] = 255; } }
}
