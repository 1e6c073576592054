using System.IO;
using System.Linq;

namespace BroadcastBrowser.App;

internal static class SettingsStorage
{
	/// <summary>
	/// One write at a time across the whole app.
	/// </summary>
	private static readonly SemaphoreSlim writes = new(1, 1);

	internal static string BackupDirectory => Path.Combine(BrowserApplication.DataDirectory, "Workspace backups");

	/// <summary>Serializes workspace writes and uses flush + atomic replacement, so a failure or overlapping command cannot clobber the previously complete store. Genuine replacements keep a bounded recoverable history first.</summary>
	internal static async Task WriteAsync(string path, byte[] content, bool backup = false)
	{
		await writes.WaitAsync().ConfigureAwait(false);
		// A unique temporary name beside the target keeps the final move on the same volume.
		var temporary = path + "." + Guid.NewGuid().ToString("N") + ".tmp";
		try
		{
			using (var file = new FileStream(temporary, FileMode.CreateNew, FileAccess.Write, FileShare.None))
			{
				await file.WriteAsync(content).ConfigureAwait(false);
				// Flushing to disk before replacing means the store is never swapped for unwritten
				// content.
				file.Flush(true);
			}
			// A backup is made only when asked for and the content actually differs from the
			// existing file.
			if (backup && File.Exists(path) && !File.ReadAllBytes(path).AsSpan().SequenceEqual(content))
			{
				Directory.CreateDirectory(BackupDirectory);
				var history = Path.Combine(BackupDirectory, "Workspace-" + DateTime.UtcNow.ToString("yyyyMMdd-HHmmss-fffffff") + "-" + Guid.NewGuid().ToString("N") + ".json");
				// Atomic even at the destination — a crash between a copy and the replacing move would have left the workspace absent altogether.
				File.Replace(temporary, path, history);
				// Keeps the five newest backups; timestamped names sort in time order. Cleanup
				// errors are ignored.
				try { foreach (var old in Directory.GetFiles(BackupDirectory, "Workspace-*.json").OrderDescending().Skip(5)) File.Delete(old); }
				catch (IOException) { } catch (UnauthorizedAccessException) { }
				return;
			}
			File.Move(temporary, path, true);
		}
		finally { try { if (File.Exists(temporary)) File.Delete(temporary); } finally { writes.Release(); } }
	}
}
