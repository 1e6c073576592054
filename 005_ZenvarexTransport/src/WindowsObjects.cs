using System.Diagnostics;
using System.IO.MemoryMappedFiles;
using System.IO.Pipes;
using System.Runtime.InteropServices;
using System.Runtime.Versioning;
using Microsoft.Win32.SafeHandles;

namespace Zenvarex.Transport;

/// <summary>
/// Named objects shared between publisher and subscriber processes. On Windows they are kernel
/// objects in the session's namespace, limited to the current user. Elsewhere .NET names only
/// mutexes and pipes, so mappings are files in a per-user folder and the event is local.
/// </summary>
internal static class WindowsObjects
{
    internal const string Prefix = "Zenvarex";
    /// <summary>
    /// Kept short because a Unix pipe name becomes a socket path of about 100 characters at most.
    /// </summary>
    internal const string PipePrefix = "Zvx";
    static readonly NamedWaitHandleOptions Options = new() { CurrentUserOnly = true, CurrentSessionOnly = OperatingSystem.IsWindows() };
    [UnsupportedOSPlatform("windows")]
    static string Folder => Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), $".{Prefix}-{Environment.UserName}"),
        UnixFileMode.UserRead | UnixFileMode.UserWrite | UnixFileMode.UserExecute).FullName;

    /// <summary>Not initially owned; the caller enters it with <see cref="Enter"/>.</summary>
    internal static Mutex Mutex(string name, out bool createdNew) => new(false, Checked(name), Options, out createdNew);
    internal static Mutex OpenMutex(string name) => System.Threading.Mutex.OpenExisting(Checked(name), Options);

    /// <summary>An abandoned mutex counts as entered, with <paramref name="abandoned"/> set.</summary>
    internal static bool Enter(Mutex mutex, int timeoutMs, out bool abandoned)
    {
        abandoned = false;
        try { return mutex.WaitOne(timeoutMs); }
        catch (AbandonedMutexException) { abandoned = true; return true; }
    }

    /// <summary>
    /// With <paramref name="createNew"/> the mapping must not exist yet; otherwise it is created or
    /// opened. A new mapping reads as zeros. The file of a new mapping goes when its writer closes it.
    /// </summary>
    internal static MemoryMappedFile Mapping(string name, long bytes, bool createNew)
    {
        if (OperatingSystem.IsWindows())
            return createNew ? MemoryMappedFile.CreateNew(Checked(name), bytes) : MemoryMappedFile.CreateOrOpen(Checked(name), bytes);
        var file = new FileStream(FilePath(name), createNew ? FileMode.CreateNew : FileMode.OpenOrCreate, FileAccess.ReadWrite,
            FileShare.ReadWrite | FileShare.Delete, 4096, createNew ? FileOptions.DeleteOnClose : FileOptions.None);
        try { if (file.Length < bytes) file.SetLength(bytes); }
        catch { file.Dispose(); throw; }
        return MemoryMappedFile.CreateFromFile(file, null, 0, MemoryMappedFileAccess.ReadWrite, HandleInheritability.None, false);
    }

    internal static MemoryMappedFile OpenMapping(string name)
    {
        if (OperatingSystem.IsWindows()) return MemoryMappedFile.OpenExisting(Checked(name));
        var file = new FileStream(FilePath(name), FileMode.Open, FileAccess.ReadWrite, FileShare.ReadWrite | FileShare.Delete);
        return MemoryMappedFile.CreateFromFile(file, null, 0, MemoryMappedFileAccess.ReadWrite, HandleInheritability.None, false);
    }

    /// <summary>
    /// Windows frees a mapping with its last handle. Elsewhere the shared file, and the folder once
    /// empty, are deleted by its last user, known by an exclusive lock no other opener holds
    /// against it, taken under the mutex that guards opening.
    /// </summary>
    internal static void Release(Mutex mutex, string name)
    {
        if (OperatingSystem.IsWindows() || !Enter(mutex, 2000, out _)) return;
        try
        {
            using (new FileStream(FilePath(name), FileMode.Open, FileAccess.ReadWrite, FileShare.None)) File.Delete(FilePath(name));
            Directory.Delete(Folder);
        }
        catch (IOException) { }
        finally { mutex.ReleaseMutex(); }
    }

    /// <summary>Outside Windows nothing waits on the event, so a local one stands in.</summary>
    internal static EventWaitHandle Event(string name) => OperatingSystem.IsWindows()
        ? new EventWaitHandle(false, EventResetMode.AutoReset, Checked(name), Options) : new EventWaitHandle(false, EventResetMode.AutoReset);
    internal static EventWaitHandle OpenEvent(string name) => OperatingSystem.IsWindows()
        ? EventWaitHandle.OpenExisting(Checked(name), Options) : new EventWaitHandle(false, EventResetMode.AutoReset);

    /// <summary>In/out, byte mode, asynchronous, any number of instances, current user only.</summary>
    internal static NamedPipeServerStream PipeServer(string name) => new(name, PipeDirection.InOut, NamedPipeServerStream.MaxAllowedServerInstances,
        PipeTransmissionMode.Byte, PipeOptions.Asynchronous | PipeOptions.CurrentUserOnly);

    /// <summary>A Unix socket has no Windows session; it is already limited to the current user.</summary>
    internal static bool IsSameSession(SafePipeHandle pipe)
    {
        if (!OperatingSystem.IsWindows()) return true;
        using var process = Process.GetCurrentProcess();
        return GetNamedPipeClientSessionId(pipe, out var session) && session == process.SessionId;
    }

    [DllImport("kernel32.dll", SetLastError = true)]
    static extern bool GetNamedPipeClientSessionId(SafePipeHandle pipe, out uint sessionId);

    /// <summary>
    /// Names come from peers too, and outside Windows they become file names, so path characters
    /// are refused.
    /// </summary>
    static string Checked(string name) => name.AsSpan().IndexOfAny("/\\\0") < 0 ? name
        : throw new TransportException("malformedRequest", "Invalid shared object name.");
    [UnsupportedOSPlatform("windows")]
    static string FilePath(string name) => Path.Combine(Folder, Checked(name));
}
