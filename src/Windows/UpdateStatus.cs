/*
 * Writes the pending update status that TelemetryClient reads on start or enable, reporting it as
 * installed or failed and then removing it.
 */
using System.Text.Json;
using SyriVio.Common.Windows;

namespace SyriVio.Windows;

internal static class UpdateStatus
{
    internal static async Task WritePendingAsync(string stateDirectory, string version, int build)
    {
        var data = JsonSerializer.SerializeToUtf8Bytes(new {
            kind = "syrivio-update-status",
            schema = 1,
            state = "pending",
            version,
            build,
            incidentId = Guid.NewGuid().ToString("D")
        }, HostUtilities.Json);
        await HostUtilities.AtomicWriteAsync(StatusPath(stateDirectory), data).ConfigureAwait(false);
    }

    private static string StatusPath(string stateDirectory)
        => Path.Combine(stateDirectory, "updates", "update-status.json");
}
