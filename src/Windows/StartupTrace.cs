using System.Text.Encodings.Web;
using System.Text.Json;

namespace SyriVio.Windows;

/// <summary>
/// Holds only the trace file name, a 64 KiB size cap and a lock object.
/// </summary>
internal static class StartupTrace
{
	const string Filename = "startup-events.jsonl";
	const int MaximumBytes = 64 * 1024;
	static readonly object Gate = new();
}
