using System.Text.Encodings.Web;
using System.Text.Json;

namespace SyriVio.Windows;

/// <summary>
/// Start-up events, one JSON line each, in a file of the state directory capped at 64 KiB.
/// </summary>
internal static class StartupTrace
{
	const string Filename = "startup-events.jsonl";
	const int MaximumBytes = 64 * 1024;
	static readonly object Gate = new();
	static readonly JsonSerializerOptions Options = new()
	{
		Encoder = JavaScriptEncoder.UnsafeRelaxedJsonEscaping
	};

	/// <summary>
	/// Appends one JSON line; a line that would take the file past the cap starts the file over.
	/// Tracing never stops a start, so an I/O failure is swallowed.
	/// </summary>
	internal static void Record(string stateDirectory, string name, TimeSpan? elapsed = null)
	{
		var line = JsonSerializer.SerializeToUtf8Bytes(elapsed is { } value
			? new { @event = name, at = HostUtilities.IsoTimestamp(), elapsed_ms = (long)value.TotalMilliseconds }
			: (object)new { @event = name, at = HostUtilities.IsoTimestamp() }, Options);
		lock (Gate)
		{
			try
			{
				var file = new FileInfo(Path.Combine(stateDirectory, Filename));
				var mode = file.Exists && file.Length + line.Length + 1 <= MaximumBytes ? FileMode.Append : FileMode.Create;
				using var stream = new FileStream(file.FullName, mode, FileAccess.Write, FileShare.Read);
				stream.Write(line);
				stream.WriteByte((byte)'\n');
			}
			catch (Exception exception) when (exception is IOException or UnauthorizedAccessException)
			{
			}
		}
	}
}
