/*
 * Immutable pair of a downloaded file's name and its path.
 */
namespace SyriVio.Windows;

internal sealed record DownloadResult(string Filename, string Path);
