/*
 * Immutable HTTP response: status code, raw body and optional suggested filename.
 */
namespace SyriVio.Windows;

internal sealed record HttpPayload(int StatusCode, byte[] Body, string? SuggestedFilename);
