/*
 * Keeps one running instance per Windows user and session and registers the djpbrowser URL scheme
 * for the current user. Start claims a named mutex. A later process finds the mutex taken, sends
 * its launch URL over a named pipe and returns false. The owner instead runs a background loop
 * that hands each received URL to a callback. Stop ends that loop and releases the mutex.
 */
using System.IO.Pipes;
using System.Security.Principal;
using System.Security.Cryptography;
using System.Text;
using Microsoft.Win32;

namespace BroadcastBrowser.App;

internal static class AppProtocol
{
    private static readonly CancellationTokenSource stopping = new();
    private static Task listener = Task.CompletedTask;
    private static Mutex? instance;
    private static bool ownsInstance;
    /// <summary>
    /// Hashing the user SID together with the session id and keeping 24 hex characters gives each
    /// user and session its own mutex and pipe name.
    /// </summary>
    private static readonly string pipeName = "ZENVAREX.BroadcastBrowser." + Convert.ToHexString(
        SHA256.HashData(Encoding.UTF8.GetBytes(WindowsIdentity.GetCurrent().User!.Value + ":" +
            System.Diagnostics.Process.GetCurrentProcess().SessionId))).Substring(0, 24);
    private const int MaxUrlBytes = 128 * 1024;
    internal static bool Start(string[] args, Action<string> receive, string scope = "")
    {
        var connectionName = pipeName + scope;
        var launchUrl = LaunchUrl.FromArguments(args);
        instance = new Mutex(true, @"Local\" + connectionName, out ownsInstance);
        if (!ownsInstance)
        {
            using var pipe = new NamedPipeClientStream(".", connectionName, PipeDirection.Out, PipeOptions.Asynchronous);
            pipe.Connect(5000);
            var data = Encoding.UTF8.GetBytes(launchUrl);
            // The length is checked before writing, so an oversized URL fails in the sending
            // process; the listener would drop it anyway.
            if (data.Length > MaxUrlBytes) throw new InvalidDataException("The launch URL is too long.");
            pipe.Write(data);
            pipe.Flush();
            return false;
        }

        listener = Task.Run(async () =>
        {
            while (!stopping.IsCancellationRequested)
            {
                try
                {
                    using var pipe = new NamedPipeServerStream(connectionName, PipeDirection.In, 1,
                        PipeTransmissionMode.Byte, PipeOptions.CurrentUserOnly | PipeOptions.Asynchronous);
                    await pipe.WaitForConnectionAsync(stopping.Token);
                    using var timeout = CancellationTokenSource.CreateLinkedTokenSource(stopping.Token);
                    timeout.CancelAfter(TimeSpan.FromSeconds(5));
                    // The one byte beyond the limit lets the read loop detect overflow: 131072
                    // bytes are delivered, while 131073 fill the buffer and the message is
                    // discarded.
                    var buffer = new byte[MaxUrlBytes + 1];
                    var length = 0;
                    int read;
                    while (length < buffer.Length && (read = await pipe.ReadAsync(buffer.AsMemory(length), timeout.Token)) > 0)
                    {
                        length += read;
                    }
                    if (length <= MaxUrlBytes)
                    {
                        // receive runs on the listener's thread-pool thread, so the caller must
                        // marshal any UI work.
                        receive(Encoding.UTF8.GetString(buffer, 0, length));
                    }
                }
                catch (OperationCanceledException) when (stopping.IsCancellationRequested)
                {
                    break;
                }
                catch (OperationCanceledException)
                {
                }
                catch (IOException)
                {
                    // A broken connection is retried after a short pause. If Stop cancels the
                    // delay, the cancellation ends the task and Stop absorbs it.
                    await Task.Delay(100, stopping.Token);
                }
            }
        });
        return true;
    }

    internal static void Register()
    {
        var current = Path.Combine(AppContext.BaseDirectory, "BroadcastBrowser.exe");
        var installed = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
            "ZENVAREX.BroadcastBrowser", "current", "BroadcastBrowser.exe");
        current = RegistrationExecutable(current, installed);
        if (!File.Exists(current)) throw new FileNotFoundException("BroadcastBrowser.exe is required to register the URL handler.");
        using var scheme = Registry.CurrentUser.CreateSubKey(@"Software\Classes\djpbrowser");
        WriteRegistration(scheme, current);
    }

    internal static string RegistrationExecutable(string current, string installed)
    {
        static bool IsInstalled(string executable)
        {
            var directory = Path.GetDirectoryName(executable)!;
            return File.Exists(executable) &&
                File.Exists(Path.Combine(directory, "sq.version")) &&
                File.Exists(Path.Combine(directory, "..", "Update.exe"));
        }
        // The installed copy wins unless this executable is itself installed. A portable run with
        // an installed copy present registers the installed one; otherwise the current path is
        // used.
        return IsInstalled(current) || !IsInstalled(installed) ? current : installed;
    }

    internal static void WriteRegistration(RegistryKey scheme, string executable)
    {
        scheme.SetValue("", "URL:Broadcast Browser");
        // The empty URL Protocol value is what marks the key as a URL scheme, and the command
        // passes the clicked link as the quoted argument.
        scheme.SetValue("URL Protocol", "");
        using var command = scheme.CreateSubKey(@"shell\open\command");
        command.SetValue("", $"\"{executable}\" \"%1\"");
    }

    internal static void Unregister()
    {
        using var classes = Registry.CurrentUser.OpenSubKey(@"Software\Classes", true);
        if (classes is not null) RemoveOwnedRegistration(classes, "djpbrowser",
            Path.Combine(AppContext.BaseDirectory, "BroadcastBrowser.exe"));
    }

    internal static void RemoveOwnedRegistration(RegistryKey parent, string name, string executable)
    {
        using (var scheme = parent.OpenSubKey(name))
        using (var command = scheme?.OpenSubKey(@"shell\open\command"))
        {
            var expected = $"\"{executable}\" \"%1\"";
            // The scheme is deleted only when its command points at this executable, compared
            // case-insensitively, so a registration written by another copy is left alone; both
            // keys are closed before the deletion.
            if (!string.Equals(command?.GetValue("") as string, expected, StringComparison.OrdinalIgnoreCase)) return;
        }
        parent.DeleteSubKeyTree(name, false);
    }

    internal static void Stop()
    {
        stopping.Cancel();
        try { listener.GetAwaiter().GetResult(); } catch (OperationCanceledException) { }
        // Only the instance that acquired the mutex releases it; a second instance just disposes
        // its handle.
        if (ownsInstance) { instance!.ReleaseMutex(); ownsInstance = false; }
        instance?.Dispose();
    }
}
