/*
 * Returns a stored identifier through the caller's read and create delegates, creating a new
 * lowercase "D"-format GUID only when read finds no file. Stored values are trimmed and lowercased
 * and must parse as such a GUID, or PrivateStateCorruptException is thrown.
 */
using System;
using System.IO;
using System.Threading.Tasks;

namespace SyriVio.Common.Windows
{
    internal sealed class PrivateStateCorruptException() : IOException("Private application state is invalid.");

    internal static class PrivateStateIdentity
    {
        internal static async Task<string> ReadOrCreateAsync(
            Func<string> read, Func<string, Task> create)
        {
            try { return Canonical(read()); } catch (FileNotFoundException) { }
            string identifier = Guid.NewGuid().ToString("D");
            // An already-exists failure (Win32 code 80 or 183) means another writer created it
            // first, so that value is reread and returned.
            try { await create(identifier).ConfigureAwait(false); }
            catch (IOException ex) when ((ex.HResult & 0xFFFF) is 80 or 183) { return Canonical(read()); }
            return identifier;
        }

        private static string Canonical(string value)
        {
            string canonical = value.Trim().ToLowerInvariant();
            return !Guid.TryParseExact(canonical, "D", out _) ? throw new PrivateStateCorruptException() : canonical;
        }
    }
}
