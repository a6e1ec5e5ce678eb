namespace SyriVio.Common.Windows;

using System.Buffers;
using System.ComponentModel;
using System.Diagnostics;
using System.Runtime.InteropServices;
using System.Text;
using System.Collections.Frozen;
using System.Net.Http.Json;
using System.Net.Http.Headers;
using System.Net.NetworkInformation;
using System.Security.Cryptography;
using System.Security.Principal;
using Microsoft.Win32;
using Microsoft.Win32.SafeHandles;
using NSec.Cryptography;
using SyriVio.Windows;

/// <summary>
/// Thin bridge for the compute broker: each member forwards to NativeSecurity or DeviceKeyService,
/// so the caller check and key handling live there and this class adds no logic of its own.
/// </summary>
internal static class CommonComputeProductBridge
{
    internal static void AuthorizeCaller() => NativeSecurity.AuthorizeCommonComputeBrokerCaller();
    internal static CommonComputeProductBridge.Identity Registration(string installationId)
        => DeviceKeyService.CommonInstallationRegistration(installationId);

    /// <summary>
    /// The signature covers the body hash, timestamp and nonce together, so all three must reach
    /// the signer exactly as the broker will verify them.
    /// </summary>
    internal static string SignAdmission(string installationId, string bodySha256, string timestamp, string nonce)
        => DeviceKeyService.SignCommonAdmission(installationId, bodySha256, timestamp, nonce);

    internal sealed record Identity(string Assurance, string Fingerprint, string PublicKey);
}

/// <summary>
/// Tells whether a peer process runs as the current user and is the expected image.
/// </summary>
internal static class CommonComputePeerIdentity
{
    private const uint TokenQuery = 0x0008;

    internal static bool SameCurrentUser(Process process)
    {
        if (!OpenProcessToken(process.Handle, TokenQuery, out var token))
        {
            throw new Win32Exception(Marshal.GetLastWin32Error());
        }
        using (token)
        using (var peer = new WindowsIdentity(token.DangerousGetHandle()))
        using (var current = WindowsIdentity.GetCurrent())
        {
            return peer.User is not null && peer.User == current.User;
        }
    }

    internal static bool Matches(string expected, string actual) =>
        string.Equals(Path.GetFullPath(expected), Path.GetFullPath(actual), StringComparison.OrdinalIgnoreCase);

    [DllImport("advapi32.dll", SetLastError = true)]
    [return: MarshalAs(UnmanagedType.Bool)]
    private static extern bool OpenProcessToken(nint process, uint desiredAccess, out SafeAccessTokenHandle token);
}

internal static class CommonComputeEncoding
{
    /// <summary>
    /// The exact bytes an admission signature covers: a versioned label and the four values, each
    /// line ended by "\n", as the device signer builds its canonical text.
    /// </summary>
    internal static byte[] InstallationAdmissionMessage(string installationId, string bodySha256, string timestamp, string nonce) =>
        Encoding.ASCII.GetBytes(string.Join("\n", "syrivio-common-compute-admission-v1", installationId, bodySha256, timestamp, nonce, string.Empty));

    internal static string Base64Url(ReadOnlySpan<byte> value) => HostUtilities.Base64Url(value);
}

internal static class CommonComputeKeyService
{
    /// <summary>
    /// Opens every active key name under each assurance, TPM first; a provider whose lookup
    /// throws is skipped. With no key the first name is created; keys that agree on one
    /// fingerprint give the first of them, and keys that disagree are all refused.
    /// </summary>
    internal static TKey SelectOrCreateSigningIdentity<TKey>(
        Func<string, string, TKey?> open,
        Func<string, TKey> create,
        Func<TKey, string> fingerprint,
        Action<TKey> dispose,
        bool applicationOnly,
        IReadOnlyList<string> activeKeyNames)
        where TKey : class
    {
        var found = new List<TKey>();
        foreach (var name in activeKeyNames)
        {
            foreach (var assurance in applicationOnly ? ["cng"] : new[] { "tpm", "cng" })
            {
                try
                {
                    if (open(name, assurance) is { } key)
                    {
                        found.Add(key);
                    }
                }
                catch (CryptographicException)
                {
                }
            }
        }
        if (found.Count == 0)
        {
            return create(activeKeyNames[0]);
        }
        if (found.Select(fingerprint).Distinct(StringComparer.Ordinal).Count() == 1)
        {
            foreach (var extra in found.Skip(1))
            {
                dispose(extra);
            }
            return found[0];
        }
        foreach (var key in found)
        {
            dispose(key);
        }
        throw new CryptographicException("common_compute_signing_identity_ambiguous");
    }
}
