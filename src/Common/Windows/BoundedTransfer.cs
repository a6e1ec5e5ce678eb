/*
 * Bounds how much data is read from an HTTP body or a stream, and hashes a file. Both reading
 * methods check the cap the same way: while a full buffer still fits they read a full buffer, and
 * once less room is left they ask for one byte more than fits. A read longer than the room left
 * then proves the input is over the cap without consuming much past it. FileSha256Async returns a
 * lowercase hex SHA-256 digest.
 */
using System.Security.Cryptography;

namespace SyriVio.Common.Windows;

internal static class BoundedTransfer
{
    internal static async Task<byte[]> ReadBodyAsync(
        HttpContent content,
        int limit,
        Func<Exception> invalidBody,
        Func<Exception>? oversizedHeader = null,
        CancellationToken cancellationToken = default)
    {
        if (limit < 1)
        {
            throw new ArgumentOutOfRangeException(nameof(limit));
        }
        // A missing Content-Length makes this comparison false, so only the streamed check below
        // enforces the limit.
        if (content.Headers.ContentLength > limit)
        {
            throw (oversizedHeader ?? invalidBody)();
        }
        await using var source = await content.ReadAsStreamAsync(cancellationToken).ConfigureAwait(false);
        using var output = new MemoryStream();
        var buffer = new byte[Math.Min(limit, 8192)];
        while (true)
        {
            var remaining = limit - (int)output.Length;
            // Example: limit 10 gives a 10-byte buffer; after 10 bytes remaining is 0 and request
            // is 1, so any further byte makes read exceed remaining and throws.
            var request = remaining >= buffer.Length ? buffer.Length : remaining + 1;
            var read = await source.ReadAsync(buffer.AsMemory(0, request), cancellationToken).ConfigureAwait(false);
            if (read == 0)
            {
                break;
            }
            if (read > remaining)
            {
                throw invalidBody();
            }
            output.Write(buffer, 0, read);
        }
        // An empty body is rejected even when the limit would allow it.
        if (output.Length == 0)
        {
            throw invalidBody();
        }
        return output.ToArray();
    }

    internal static async Task CopyUpToAsync(
        Stream source,
        Stream destination,
        long maximum,
        Func<Exception> limitExceeded,
        CancellationToken cancellationToken = default)
    {
        if (maximum < 0)
        {
            throw new ArgumentOutOfRangeException(nameof(maximum));
        }
        var buffer = new byte[1024 * 1024];
        long written = 0;
        while (true)
        {
            var remaining = maximum - written;
            // The cast stays in range because this branch runs only when remaining is below the 1
            // MiB buffer length; chunks written before an overflow stay in destination.
            var request = remaining >= buffer.Length ? buffer.Length : (int)remaining + 1;
            var read = await source.ReadAsync(buffer.AsMemory(0, request), cancellationToken).ConfigureAwait(false);
            if (read == 0)
            {
                return;
            }
            if (read > remaining)
            {
                throw limitExceeded();
            }
            await destination.WriteAsync(buffer.AsMemory(0, read), cancellationToken).ConfigureAwait(false);
            written += read;
        }
    }

    internal static async Task<string> FileSha256Async(string path)
    {
        await using var stream = new FileStream(
            path,
            FileMode.Open,
            FileAccess.Read,
            FileShare.Read,
            1024 * 1024,
            FileOptions.SequentialScan | FileOptions.Asynchronous);
        var hash = await SHA256.HashDataAsync(stream);
        return Convert.ToHexString(hash).ToLowerInvariant();
    }
}
