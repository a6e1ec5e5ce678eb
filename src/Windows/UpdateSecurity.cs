/*
 * Holds the update endpoints, the minimum Windows build and a version pattern, and turns an update
 * manifest into one fixed newline-separated ASCII byte form, so the same field values yield the
 * same bytes.
 */
using System.Globalization;
using System.Text.RegularExpressions;

namespace SyriVio.Windows;

internal static partial class UpdateSecurity
{
    internal const string ManifestUrl = "https://vendor.example/updates/windows-x64.json";
    internal const string DownloadUrl = "https://vendor.example/api/downloads/windows";
    internal const string MinimumWindows = "10.0.19045";

    /// <summary>
    /// Accepts three dot-separated digit groups such as 1.4.0 and nothing else.
    /// </summary>
    [GeneratedRegex(@"^[0-9]+\.[0-9]+\.[0-9]+$", RegexOptions.CultureInvariant)]
    private static partial Regex VersionPattern();

    internal static byte[] Canonical(UpdateManifest manifest)
    {
        // The field order here is part of the canonical form; reordering it changes the bytes for
        // every manifest.
        var lines = new List<string> {
            "syrivio-update-v1",
            manifest.UpdateKeyId,
            manifest.Platform,
            manifest.Version,
            manifest.Build.ToString(CultureInfo.InvariantCulture),
            manifest.MinimumWindows,
            manifest.DownloadUrl,
            manifest.Sha256,
            manifest.Bytes.ToString(CultureInfo.InvariantCulture),
            manifest.PublishedAt,
            manifest.Unsigned ? "1" : "0",
            manifest.ReleaseNotes.Length.ToString(CultureInfo.InvariantCulture)
        };
        lines.AddRange(manifest.ReleaseNotes);
        // ASCII encoding turns each non-ASCII character into '?', and the trailing newline ends
        // the last line.
        return System.Text.Encoding.ASCII.GetBytes(string.Join("\n", lines) + "\n");
    }
}
