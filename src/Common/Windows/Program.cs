namespace SyriVio.Common.Windows;

using System.Buffers;
using System.Collections.Frozen;
using System.Net.Http.Json;
using System.Net.Http.Headers;
using System.Net.NetworkInformation;
using System.Security.Cryptography;
using System.Security.Principal;
using Microsoft.Win32;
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
