/*
 * Keeps one ECDSA P-256 signing key per installation in Windows CNG, preferring the platform
 * provider (labelled "tpm") and falling back to the software provider ("cng"). The key is opened
 * by a name built from a fixed prefix plus the installation identifier. PublicRegistration turns
 * that key into an uncompressed public point and a SHA-256 fingerprint, and the signing paths sign
 * a newline-joined canonical text with a fixed 64-byte signature format. Run is a command-line
 * entry that writes one JSON line to standard output and returns 0, or 1 after any failure.
 */
using NSec.Cryptography;
using System.Linq;
using System.Net.Http;
using System.Security.AccessControl;
using System.Security.Cryptography;
using System.Security.Principal;
using System.Text.RegularExpressions;
using System.Text;
using System.Text.Json;
using SyriVio.Common.Windows;

namespace SyriVio.Windows;

internal static partial class DeviceKeyService
{
    private const string KeyPrefix = "ai.syrivio.local.installation-key.v1.";
    private static readonly CngProvider PlatformProvider = CngProvider.MicrosoftPlatformCryptoProvider;
    private static readonly CngProvider SoftwareProvider = CngProvider.MicrosoftSoftwareKeyStorageProvider;

    /// <summary>
    /// Opens an already existing key only: the lookup lambda returns null when the key is absent
    /// under the provider matching the assurance, and the creation lambda throws instead of
    /// creating one.
    /// </summary>
    private static InstallationKey ExistingCommonInstallation(string installationId)
    {
        if (!InstallationIdentifierPattern().IsMatch(installationId)) throw new ArgumentException("common_compute_installation_invalid");
        return CommonComputeKeyService.SelectOrCreateSigningIdentity(
            (name, assurance) =>
            {
                var provider = assurance == "tpm" ? PlatformProvider : SoftwareProvider;
                return !CngKey.Exists(name, provider)
                    ? null
                    : new InstallationKey(CngKey.Open(name, provider), assurance);
            },
            _ => throw new CryptographicException("common_compute_installation_key_absent"),
            key => PublicRegistration(key).fingerprint,
            key => key.Dispose(),
            applicationOnly: false,
            activeKeyNames: [KeyPrefix + installationId]);
    }

    internal static CommonComputeProductBridge.Identity CommonInstallationRegistration(string installationId)
    {
        using var key = ExistingCommonInstallation(installationId);
        var registration = PublicRegistration(key);
        return new(registration.assurance, registration.fingerprint, registration.public_key);
    }

    /// <summary>
    /// The message and the signature bytes are zeroed in finally blocks, so the signature is
    /// encoded to base64url before its buffer is cleared.
    /// </summary>
    internal static string SignCommonAdmission(string installationId, string bodySha256, string timestamp, string nonce)
    {
        var message = CommonComputeEncoding.InstallationAdmissionMessage(installationId, bodySha256, timestamp, nonce);
        try
        {
            using var key = ExistingCommonInstallation(installationId);
            using var signer = new ECDsaCng(key.Key);
            var signature = signer.SignData(message, HashAlgorithmName.SHA256, DSASignatureFormat.IeeeP1363FixedFieldConcatenation);
            try { return CommonComputeEncoding.Base64Url(signature); } finally { CryptographicOperations.ZeroMemory(signature); }
        }
        finally
        {
            CryptographicOperations.ZeroMemory(message);
        }
    }

    /// <summary>
    /// Accepts only lowercase UUID text with version digit 1 to 5 and variant digit 8, 9, a or b.
    /// </summary>
    [GeneratedRegex("^[0-9a-f]{8}-[0-9a-f]{4}-[1-5][0-9a-f]{3}-[89ab][0-9a-f]{3}-[0-9a-f]{12}$", RegexOptions.CultureInvariant)]
    private static partial Regex InstallationIdentifierPattern();

    [GeneratedRegex("^[0-9]{10}$", RegexOptions.CultureInvariant)]
    private static partial Regex TimestampPattern();

    /// <summary>
    /// Expects a command followed by "--key value" pairs; at least three arguments are needed, the
    /// command plus one pair.
    /// </summary>
    internal static int Run(IReadOnlyList<string> arguments)
    {
        try
        {
            NativeSecurity.AuthorizeDeviceSignerCaller();
            if (arguments.Count < 3)
            {
                throw new ArgumentException(AppLocalization.Get("native-windows.device-key-service-cs.d9bf293f1fd0e4f3", "Invalid device signer request."));
            }
            var command = arguments[0];
            var values = ParseArguments(arguments.Skip(1).ToArray());
            var installationId = Required(values, "--installation-id", InstallationIdentifierPattern());
            if (command == "public-key")
            {
                // The public-key command takes only the installation identifier; any extra pair is
                // rejected.
                if (values.Count != 1) throw new ArgumentException(AppLocalization.Get("native-windows.device-key-service-cs.c01052a35e0f4644", "Invalid device signer request."));
                using var installationKey = LoadOrCreate(installationId);
                Emit(PublicRegistration(installationKey));
                return 0;
            }
            // The sign command needs exactly six pairs; since each required key below must be
            // present, no other key can appear.
            if (command != "sign" || values.Count != 6) throw new ArgumentException(AppLocalization.Get("native-windows.device-key-service-cs.f0ddbb71457f8d9c", "Invalid device signer request."));
            var method = Required(values, "--method");
            var path = Required(values, "--path");
            var bodySha256 = Required(values, "--body-sha256");
            var timestamp = Required(values, "--timestamp");
            var nonce = Required(values, "--nonce");
            // The `or` patterns all bind to path, so the request must be POST and its path must be
            // one of the listed routes.
            var versionedRoute = method == "POST" && path is "/v1/trials/claim" or "/v1/league/submissions" or "/v1/league/heartbeats" or "/v1/referrals/qualify" or "/v1/league/prizes/claim" or "/v1/referrals/status" or "/v1/referrals/redeem" or "/v1/referrals/claim" or "/v4/family-sessions" or "/v1/protected-storage/status" or "/v1/protected-storage/cancel" or "/v1/protected-storage/checkout" or "/v1/protected-storage/change-plan" or "/v1/protected-storage/custody/prepare" or "/v1/protected-storage/custody/restore" or "/v1/protected-storage/custody/release" or "/v1/protected-storage/custody/commit" or "/v1/feedback" or "/v2/plans" or "/v3/plans";
            // The nonce must be 43 base64url characters decoding to exactly 32 bytes, and the
            // timestamp must be ten digits.
            if (!versionedRoute || !HostUtilities.ValidSha256(bodySha256) || !TimestampPattern().IsMatch(timestamp) || !HostUtilities.ValidBase64Url(nonce, 43) || HostUtilities.DecodeBase64Url(nonce) is not { Length: 32 })
            {
                throw new ArgumentException(AppLocalization.Get("native-windows.device-key-service-cs.66fa413f189e0d3f", "Invalid device signer request."));
            }
            const string delimiter = "\n";
            // The trailing empty element adds a final newline, e.g.
            // "syrivio-installation-proof-v1\nPOST\n/v1/feedback\n<sha>\n<time>\n<nonce>\n<id>\n".
            var canonical = string.Join(delimiter, "syrivio-installation-proof-v1", method, path, bodySha256, timestamp, nonce, installationId, string.Empty);
            using var installationKeyForSigning = LoadOrCreate(installationId);
            using var signer = new ECDsaCng(installationKeyForSigning.Key);
            var signatureBytes = signer.SignData(Encoding.ASCII.GetBytes(canonical), HashAlgorithmName.SHA256, DSASignatureFormat.IeeeP1363FixedFieldConcatenation);
            // P1363 format for P-256 concatenates 32-byte r and s, so any other length is treated
            // as a failure.
            if (signatureBytes.Length != 64) throw new CryptographicException(AppLocalization.Get("native-windows.device-key-service-cs.40205f359f9e8a6a", "Invalid installation signature."));
            var signature = HostUtilities.Base64Url(signatureBytes);
            Emit(new
            {
                protocol = "syrivio-installation-signature",
                schema = 1,
                value = signature
            });
            return 0;
        }
        catch
        {
            Console.Error.WriteLine(AppLocalization.Get("native-windows.device-key-service-cs.236fdbb7c86496b0", "device signer rejected request"));
            return 1;
        }
    }

    /// <summary>
    /// Unlike CommonInstallationRegistration, this creates the key when it does not yet exist.
    /// </summary>
    internal static DeviceKeyRegistration Registration(string installationId)
    {
        using var installationKey = LoadOrCreate(installationId);
        var registration = PublicRegistration(installationKey);
        return new(registration.format, registration.schema, registration.public_key, registration.fingerprint, registration.assurance);
    }

    /// <summary>
    /// Builds the same canonical text as the sign command; callers pass the fields as they are, and
    /// only the installation identifier is checked, inside LoadOrCreate.
    /// </summary>
    internal static string Sign(
        string installationId,
        string method,
        string path,
        string bodySha256,
        string timestamp,
        string nonce)
    {
        const string delimiter = "\n";
        var canonical = string.Join(
            delimiter,
            "syrivio-installation-proof-v1",
            method,
            path,
            bodySha256,
            timestamp,
            nonce,
            installationId,
            string.Empty);
        using var installationKey = LoadOrCreate(installationId);
        using var signer = new ECDsaCng(installationKey.Key);
        var signature = signer.SignData(
            Encoding.ASCII.GetBytes(canonical),
            HashAlgorithmName.SHA256,
            DSASignatureFormat.IeeeP1363FixedFieldConcatenation);
        return HostUtilities.Base64Url(signature);
    }

    /// <summary>
    /// Pairs up the flat list as key and value; an odd or empty list, a key without "--", an empty
    /// value, or a repeated key such as "--a 1 --a 2" throws.
    /// </summary>
    private static Dictionary<string, string> ParseArguments(IReadOnlyList<string> fields)
    {
        if (fields.Count == 0 || fields.Count % 2 != 0)
        {
            throw new ArgumentException(AppLocalization.Get("native-windows.device-key-service-cs.777759537364d7f7", "Invalid device signer request."));
        }
        var values = new Dictionary<string, string>(StringComparer.Ordinal);
        for (var index = 0; index < fields.Count; index += 2)
        {
            var key = fields[index];
            var value = fields[index + 1];
            if (!key.StartsWith("--", StringComparison.Ordinal)
                || string.IsNullOrEmpty(value)
                || !values.TryAdd(key, value))
            {
                throw new ArgumentException(AppLocalization.Get("native-windows.device-key-service-cs.ebc904e67508e015", "Invalid device signer request."));
            }
        }
        return values;
    }

    /// <summary>
    /// Fails unless the key is present with a non-empty value that also matches the pattern when
    /// one is given.
    /// </summary>
    private static string Required(IReadOnlyDictionary<string, string> values, string key, Regex? pattern = null)
    {
        if (!values.TryGetValue(key, out var value)
            || string.IsNullOrEmpty(value)
            || pattern is not null && !pattern.IsMatch(value))
        {
            throw new ArgumentException(AppLocalization.Get("native-windows.device-key-service-cs.c0cb51d18429a381", "Invalid device signer request."));
        }
        return value;
    }

    /// <summary>
    /// Exports only the public part and builds the 65-byte uncompressed point 0x04 || X || Y; the
    /// fingerprint hashes those 65 bytes.
    /// </summary>
    private static PublicKeyRegistration PublicRegistration(InstallationKey installationKey)
    {
        using var signerKey = new ECDsaCng(installationKey.Key);
        var parameters = signerKey.ExportParameters(false);
        // Coordinates of 32 bytes each confirm a P-256 key before the fixed offsets below are
        // used.
        if (parameters.Q.X is not { Length: 32 } || parameters.Q.Y is not { Length: 32 })
        {
            throw new CryptographicException(AppLocalization.Get("native-windows.device-key-service-cs.dd8384aef25e3060", "Installation public key is unavailable."));
        }
        var publicKey = new byte[65];
        publicKey[0] = 0x04;
        Buffer.BlockCopy(parameters.Q.X, 0, publicKey, 1, 32);
        Buffer.BlockCopy(parameters.Q.Y, 0, publicKey, 33, 32);
        return new PublicKeyRegistration(
            "syrivio-installation-key",
            1,
            HostUtilities.Base64Url(publicKey),
            HostUtilities.Hex(SHA256.HashData(publicKey)),
            installationKey.Assurance);
    }

    /// <summary>
    /// Looks for an existing key in the platform provider first, then in the software provider, so
    /// a platform key wins when both exist. Probe errors are swallowed so that an unavailable
    /// provider is skipped; creation falls back to software when the platform provider throws.
    /// </summary>
    private static InstallationKey LoadOrCreate(string installationId)
    {
        if (!InstallationIdentifierPattern().IsMatch(installationId))
        {
            throw new ArgumentException(AppLocalization.Get("native-windows.device-key-service-cs.1fd41f6ab62b18b7", "Invalid installation identifier."));
        }
        var name = KeyPrefix + installationId;
        foreach (var (provider, assurance) in new[]
        {
            (PlatformProvider, "tpm"),
            (SoftwareProvider, "cng")
        })
        {
            try
            {
                if (CngKey.Exists(name, provider))
                {
                    return new InstallationKey(CngKey.Open(name, provider), assurance);
                }
            }
            catch (CryptographicException)
            {
            }
        }
        try
        {
            return Create(name, PlatformProvider, "tpm");
        }
        catch (CryptographicException)
        {
            return Create(name, SoftwareProvider, "cng");
        }
    }

    /// <summary>
    /// The key is created under its name, cannot be exported, is limited to signing and shows no UI
    /// prompt.
    /// </summary>
    private static InstallationKey Create(string name, CngProvider provider, string assurance)
    {
        var parameters = new CngKeyCreationParameters
        {
            Provider = provider,
            ExportPolicy = CngExportPolicies.None,
            KeyUsage = CngKeyUsages.Signing,
            KeyCreationOptions = CngKeyCreationOptions.None,
            UIPolicy = new CngUIPolicy(CngUIProtectionLevels.None)
        };
        return new InstallationKey(CngKey.Create(CngAlgorithm.ECDsaP256, name, parameters), assurance);
    }
    /// <summary>
    /// Pairs the CNG key handle with its assurance label; disposing releases the handle held by
    /// this object.
    /// </summary>
    private sealed class InstallationKey(CngKey key, string assurance) : IDisposable
    {
        internal CngKey Key { get; } = key;
        internal string Assurance { get; } = assurance;
        public void Dispose() => Key.Dispose();
    }

    private static void Emit(object value)
    {
        Console.Out.WriteLine(JsonSerializer.Serialize(value, HostUtilities.Json));
    }

    /// <summary>
    /// These fields make up the object that the public-key command writes out.
    /// </summary>
    private sealed record PublicKeyRegistration(
        string format,
        int schema,
        string public_key,
        string fingerprint,
        string assurance);
}
