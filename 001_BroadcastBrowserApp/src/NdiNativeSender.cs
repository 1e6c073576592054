/*
 * Loads the native NDI library once per process and turns its exports into delegates that every
 * sender instance shares. A constructor obtains that shared API under a lock, creates a native
 * sender from a UTF-8 name and reads back the name the runtime published. Video and audio sends
 * pin the managed buffer, describe it in a sequential struct and hand that struct to the native
 * call, releasing the pin afterwards. Dispose destroys the native sender handle but leaves the
 * shared library loaded.
 */
using System.Runtime.InteropServices;
using System.Threading;
using BroadcastBrowser.Core;

namespace BroadcastBrowser.App;

/// <summary>Boundary for the native NDI sender used by browser output. The unmanaged library is loaded
/// and initialized once, so one process-wide API instance is shared by all senders.</summary>
internal sealed class NdiNativeSender : INdiSender
{
    private sealed class Api
    {
        private readonly nint library;
        public readonly Create Create;
        public readonly Destroy Destroy;
        public readonly GetConnectionCount GetConnectionCount;
        public readonly GetSourceName GetSourceName;
        public readonly SendVideo Send;
        public readonly SendAudioFrame SendAudio;

        public Api()
        {
            string programFiles = Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles);
            // Candidates are tried in this order and the first successful load wins; null, blank
            // or relative entries, such as an unset environment variable, are dropped before any
            // load is attempted.
            foreach (string directory in new[]
            {
                AppContext.BaseDirectory,
                Environment.GetEnvironmentVariable("NDI_RUNTIME_DIR_V6"),
                Environment.GetEnvironmentVariable("NDI_RUNTIME_DIR_V5"),
                Path.Combine(programFiles, "NDI", "NDI 6 Runtime", "v6"),
                Path.Combine(programFiles, "NDI", "NDI 6 Tools", "Runtime"),
            }.Where(d => !string.IsNullOrWhiteSpace(d) && Path.IsPathFullyQualified(d!)))
                if (NativeLibrary.TryLoad(Path.Combine(directory!, "Processing.NDI.Lib.x64.dll"), out library)) break;
            // A failed TryLoad leaves the handle zero, so zero here means no candidate directory
            // held the runtime.
            if (library == 0)
                throw new InvalidOperationException("NDI runtime not found. Install the x64 NDI 6 Runtime from "
                    + "https://ndi.link/NDIRedistV6 and restart the application.");
            // Any missing export or a false result from initialization frees the library and
            // rethrows; because the constructor then throws, the shared instance stays null and
            // the next sender tries loading again.
            try
            {
                Create = Get<Create>("NDIlib_send_create");
                Destroy = Get<Destroy>("NDIlib_send_destroy");
                GetConnectionCount = Get<GetConnectionCount>("NDIlib_send_get_no_connections");
                GetSourceName = Get<GetSourceName>("NDIlib_send_get_source_name");
                Send = Get<SendVideo>("NDIlib_send_send_video_v2");
                SendAudio = Get<SendAudioFrame>("NDIlib_send_send_audio_v3");
                if (!Get<Initialize>("NDIlib_initialize")())
                    throw new InvalidOperationException("NDI initialization failed. Check that this CPU supports "
                        + "the installed NDI runtime.");
            }
            catch { NativeLibrary.Free(library); throw; }
        }

        /// <summary>
        /// GetExport throws when the symbol is absent, which the surrounding catch turns into a
        /// library release.
        /// </summary>
        private T Get<T>(string name) where T : Delegate =>
            Marshal.GetDelegateForFunctionPointer<T>(NativeLibrary.GetExport(library, name));
    }

    private static readonly Lock apiGate = new();
    /// <summary>
    /// Created lazily by the first sender and never released, so later senders reuse the same
    /// loaded library.
    /// </summary>
    private static Api? sharedApi;
    private readonly Api api;
    private nint sender;
    public string SourceName { get; }
    /// <summary>
    /// Reports zero once the sender has been disposed; otherwise it queries the runtime with a zero
    /// timeout.
    /// </summary>
    public int ConnectionCount => sender == 0 ? 0 : api.GetConnectionCount(sender, 0);

    public NdiNativeSender(string name)
    {
        // The null-coalescing assignment runs under the lock, so concurrent constructors build at
        // most one Api.
        using (apiGate.EnterScope())
            api = sharedApi ??= new Api();
        // The unmanaged UTF-8 copy of the name is released in the finally block once creation
        // finishes, whether or not it succeeded.
        nint namePointer = Marshal.StringToCoTaskMemUTF8(name);
        try
        {
            // Groups is left zero; both clock flags are set to 1.
            var settings = new CreateSettings { Name = namePointer, ClockVideo = 1, ClockAudio = 1 };
            sender = api.Create(ref settings);
            if (sender == 0) throw new InvalidOperationException("Unable to create the NDI sender.");
            nint source = api.GetSourceName(sender);
            // Falls back to the requested name when the runtime returns no source pointer or the
            // source's name pointer yields null.
            SourceName = source == 0 ? name : Marshal.PtrToStringUTF8(
                Marshal.PtrToStructure<Source>(source).Name) ?? name;
        }
        finally { Marshal.FreeCoTaskMem(namePointer); }
    }

    public void Send(byte[] pixels, VideoMode mode)
    {
        // Pinning keeps the array's address fixed while native code reads it through Data.
        var handle = GCHandle.Alloc(pixels, GCHandleType.Pinned);
        try
        {
            var frame = new VideoData
            {
                Width = mode.Width, Height = mode.Height, FourCC = 0x58524742, // BGRX
                RateN = checked((int)mode.TimeScale), RateD = checked((int)mode.FrameDuration),
                Aspect = (float)mode.Width / mode.Height, Format = 1, // progressive
                Timecode = long.MaxValue, Data = handle.AddrOfPinnedObject(), Stride = mode.Width * 4
            };
            api.Send(sender, ref frame);
        }
        finally { handle.Free(); }
    }

    public void SendAudio(float[] planar, int samples)
    {
        var handle = GCHandle.Alloc(planar, GCHandleType.Pinned);
        try
        {
            // ChannelStride is the byte length of one channel plane: 480 samples give 1920 bytes,
            // so the right channel begins at planar[480].
            var frame = new AudioData
            {
                SampleRate = 48_000, Channels = 2, Samples = samples, Timecode = long.MaxValue,
                FourCC = 0x70544C46, Data = handle.AddrOfPinnedObject(), ChannelStride = samples * 4
            };
            api.SendAudio(sender, ref frame);
        }
        finally { handle.Free(); }
    }

    public void Dispose()
    {
        // Zeroing the handle makes a second Dispose a no-op and makes ConnectionCount return zero
        // afterwards.
        if (sender != 0) { api.Destroy(sender); sender = 0; }
    }

    [StructLayout(LayoutKind.Sequential)]
    private struct CreateSettings { public nint Name, Groups; public byte ClockVideo, ClockAudio; }
    [StructLayout(LayoutKind.Sequential)] private struct Source { public nint Name, Address; }
    [UnmanagedFunctionPointer(CallingConvention.Cdecl)] private delegate nint Create(ref CreateSettings settings);
    [UnmanagedFunctionPointer(CallingConvention.Cdecl)] private delegate void Destroy(nint sender);
    [UnmanagedFunctionPointer(CallingConvention.Cdecl)] private delegate int GetConnectionCount(nint sender, uint timeoutMilliseconds);
    [UnmanagedFunctionPointer(CallingConvention.Cdecl)] private delegate nint GetSourceName(nint sender);
    [UnmanagedFunctionPointer(CallingConvention.Cdecl)][return: MarshalAs(UnmanagedType.I1)] private delegate bool Initialize();
    [UnmanagedFunctionPointer(CallingConvention.Cdecl)] private delegate void SendVideo(nint sender, ref VideoData frame);
    [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
    private delegate void SendAudioFrame(nint sender, ref AudioData frame);

    /// <summary>
    /// Metadata and Timestamp stay at their defaults for every frame these methods send.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    internal struct VideoData
    {
        public int Width, Height, FourCC, RateN, RateD;
        public float Aspect;
        public int Format;
        public long Timecode;
        public nint Data;
        public int Stride;
        public nint Metadata;
        public long Timestamp;
    }

    [StructLayout(LayoutKind.Sequential)]
    internal struct AudioData
    {
        public int SampleRate, Channels, Samples;
        public long Timecode;
        public int FourCC;
        public nint Data;
        public int ChannelStride;
        public nint Metadata;
        public long Timestamp;
    }
}
