/*
 * Chooses and stores the application's UI language, looks up localized strings, and supplies
 * shared host helpers. AppLocalePreference maps free-form locale tags onto a fixed set of
 * languages and reads a saved choice from a small JSON file in the state directory. Failing that
 * it uses the OS UI culture, then English. Apply installs the matching CultureInfo, and
 * AppLocalization reads strings under CurrentUICulture, so Apply should run before strings are
 * fetched. HostUtilities holds format checks for codes and identifiers, hex and base64url
 * conversion, shared JSON options, and filename helpers that keep names inside one directory and
 * avoid overwriting files.
 */
using System.Diagnostics;
using System.Globalization;
using System.Resources;
using System.Runtime.InteropServices;
using System.Runtime.Versioning;
using System.Text.RegularExpressions;
using System.Text.Json;
using System.Text.Json.Serialization;
using Microsoft.Win32.SafeHandles;
using NSec.Cryptography;
using System.Runtime.CompilerServices;
using SyriVio.Common.Windows;

namespace SyriVio.Windows;

internal static class AppLocalePreference
{
    private const string Filename = "app-locale.v1.json";
    /// <summary>
    /// Ordinal set; Normalize looks up only the lowercased first subtag here, so only the lowercase
    /// entries can match that lookup.
    /// </summary>
    private static readonly HashSet<string> Allowed = new([
        "en",
        "es",
        "de",
        "fr",
        "it",
        "pt",
        "nl",
        "nb",
        "sv",
        "da",
        "fi",
        "cs",
        "tr",
        "ru",
        "ja",
        "ko",
        "zh-Hans",
        "zh-Hant",
    ], StringComparer.Ordinal);

    /// <summary>
    /// Returns a canonical language tag or null, for example "pt_BR" gives "pt", "zh-HK" gives
    /// "zh-Hant", bare "zh" gives "zh-Hans", "no-NO" gives "nb", and "zh-Latn" or "xx" give null.
    /// </summary>
    internal static string? Normalize(string? value)
    {
        if (string.IsNullOrWhiteSpace(value))
        {
            return null;
        }

        // Underscores become hyphens and case is lowered so "zh_TW" and "ZH-tw" match the same
        // branches; Allowed holds mixed-case "zh-Hans"/"zh-Hant", which are returned explicitly
        // below rather than via the lookup.
        var normalized = value.Trim().Replace('_', '-').ToLowerInvariant();
        // Taiwan, Hong Kong and Macau region tags, with or without further subtags, are treated as
        // Traditional Chinese.
        if (normalized is "zh-hant"
            || normalized.StartsWith("zh-hant-", StringComparison.Ordinal)
            || normalized.StartsWith("zh-tw-", StringComparison.Ordinal)
            || normalized is "zh-tw"
            || normalized.StartsWith("zh-hk-", StringComparison.Ordinal)
            || normalized is "zh-hk"
            || normalized.StartsWith("zh-mo-", StringComparison.Ordinal)
            || normalized is "zh-mo")
        {
            return "zh-Hant";
        }

        if (normalized is "zh" or "zh-hans"
            || normalized.StartsWith("zh-hans-", StringComparison.Ordinal)
            || normalized.StartsWith("zh-cn-", StringComparison.Ordinal)
            || normalized is "zh-cn"
            || normalized.StartsWith("zh-sg-", StringComparison.Ordinal)
            || normalized is "zh-sg")
        {
            return "zh-Hans";
        }

        // Norwegian "no" is folded into "nb", the only Norwegian entry in Allowed; "nn" falls
        // through and is rejected.
        if (normalized is "no" or "nb" || normalized.StartsWith("no-", StringComparison.Ordinal) || normalized.StartsWith("nb-", StringComparison.Ordinal))
        {
            return "nb";
        }

        // Keeps only the first subtag, so "de-AT" becomes "de" before the allow-list check.
        var language = normalized.Split('-', 2)[0];
        return Allowed.Contains(language) ? language : null;
    }

    internal static string? Saved(string stateDirectory)
    {
        var path = Path.Combine(stateDirectory, Filename);
        try
        {
            // The read is capped at 4096 bytes. A missing "locale" property throws
            // KeyNotFoundException, and a non-object root or a non-string value throws
            // InvalidOperationException; only the listed exception types fall back to null.
            using var document = JsonDocument.Parse(PrivateState.ReadBytes(path, 4096, true));
            // The stored value is normalized again, so a hand-edited "fr-CA" still yields "fr" and
            // an unsupported value yields null.
            if (document.RootElement.GetProperty("locale").GetString() is { } value
                && Normalize(value) is { } locale)
            {
                return locale;
            }
        }
        catch (Exception exception) when (
            exception is IOException or
            UnauthorizedAccessException or
            JsonException or
            InvalidOperationException or
            KeyNotFoundException
        )
        {
            // Corrupt profile-local preference state must not prevent the
            // application from starting; the system culture is used instead.
        }

        return null;
    }

    /// <summary>
    /// Precedence is saved choice, then OS UI culture, then "en"; with no file and an OS culture of
    /// "fr-CA" the result is "fr", and the invariant culture's empty name falls through to "en".
    /// </summary>
    internal static string Current(string stateDirectory) =>
        Saved(stateDirectory) ?? Normalize(CultureInfo.CurrentUICulture.Name) ?? "en";

    /// <summary>
    /// Accepts only values that are already canonical: "fr" and "zh-Hans" pass, while "fr-FR"
    /// normalizes to "fr", differs, and throws.
    /// </summary>
    internal static string Save(string locale, string stateDirectory)
    {
        var normalized = Normalize(locale);
        if (!string.Equals(normalized, locale, StringComparison.Ordinal))
        {
            throw new InvalidDataException("APP_LOCALE_REJECTED");
        }

        // Serialized with default options rather than HostUtilities.Json, so the property stays
        // "locale", the name Saved reads back.
        var payload = JsonSerializer.SerializeToUtf8Bytes(
            new { locale = normalized });
        // Blocks the caller until the write task finishes.
        HostUtilities.AtomicWriteAsync(
            Path.Combine(stateDirectory, Filename),
            payload).GetAwaiter().GetResult();
        return normalized!;
    }

    internal static string Apply(string stateDirectory)
    {
        var locale = Current(stateDirectory);
        // Each supported language is expanded to a specific culture so formatting data is
        // complete; anything else lands on en-US.
        var culture = locale switch
        {
            "en" => "en-US",
            "es" => "es-ES",
            "de" => "de-DE",
            "fr" => "fr-FR",
            "it" => "it-IT",
            "pt" => "pt-PT",
            "nl" => "nl-NL",
            "nb" => "nb-NO",
            "sv" => "sv-SE",
            "da" => "da-DK",
            "fi" => "fi-FI",
            "cs" => "cs-CZ",
            "tr" => "tr-TR",
            "ru" => "ru-RU",
            "ja" => "ja-JP",
            "ko" => "ko-KR",
            "zh-Hans" => "zh-CN",
            "zh-Hant" => "zh-TW",
            _ => "en-US",
        };
        var info = CultureInfo.GetCultureInfo(culture);
        // Only the UI culture changes, not CurrentCulture. The first assignment covers the calling
        // thread, the second threads that have not set their own UI culture.
        CultureInfo.CurrentUICulture = info;
        CultureInfo.DefaultThreadCurrentUICulture = info;
        return locale;
    }
}

internal static class AppLocalization
{
    private static readonly ResourceManager Messages = new(
        "SyriVio.Windows.SyriVio",
        typeof(AppLocalization).Assembly
    );

    internal static string Get(
        string identifier,
        string fallback,
        IReadOnlyDictionary<string, string>? replacements = null
    )
    {
        // ResourceManager falls back through parent cultures to neutral resources; the fallback
        // text is used only when none of them has the identifier.
        var result = Messages.GetString(identifier, CultureInfo.CurrentUICulture) ?? fallback;
        if (replacements is null)
        {
            return result;
        }

        // Replacements are plain ordinal substring swaps in dictionary order, for example
        // {"{count}": "3"} turns "{count} files" into "3 files"; a value containing a later key's
        // name is replaced again.
        foreach (var (name, value) in replacements)
        {
            result = result.Replace(name, value, StringComparison.Ordinal);
        }

        return result;
    }
}

/// <summary>
/// ReleaseMode is static readonly rather than const, so reads of it are not folded into constants
/// at compile time.
/// </summary>
internal static class BuildSecurity
{
    internal static readonly bool ReleaseMode = true;

    internal const string UpdateKeyId = "ta-update-prod-ed25519-2026-07";
    internal const string UpdatePublicKeyBase64 = "V1P0WgAAapZhs3hTQw6Ohb+IC99uWwwe1i2y4aCRK1Q=";
}

internal static class ProductStateHealthPolicy
{
    /// <summary>
    /// Five seconds between probes.
    /// </summary>
    internal const int ProbeIntervalMilliseconds = 5000;
}

internal static partial class HostUtilities
{
    /// <summary>
    /// Requires "ta1.", a lowercase hyphenated UUID with version digit 1 to 5 and variant 8, 9, a
    /// or b, then a dot and 32 to 128 base64url characters.
    /// </summary>
    [GeneratedRegex(@"^ta1\.[0-9a-f]{8}-[0-9a-f]{4}-[1-5][0-9a-f]{3}-[89ab][0-9a-f]{3}-[0-9a-f]{12}\.[A-Za-z0-9_-]{32,128}$", RegexOptions.CultureInvariant)]
    private static partial Regex ActivationCodePattern();

    /// <summary>
    /// Exactly 32 lowercase hex characters; uppercase is rejected.
    /// </summary>
    [GeneratedRegex(@"^[0-9a-f]{32}$", RegexOptions.CultureInvariant)]
    private static partial Regex JobIdentifierPattern();

    /// <summary>
    /// 64 lowercase hex characters, the form Hex produces for a SHA-256 digest.
    /// </summary>
    [GeneratedRegex("^[0-9a-f]{64}$", RegexOptions.CultureInvariant)]
    private static partial Regex Sha256Pattern();

    [GeneratedRegex("^[A-Za-z0-9_-]+$", RegexOptions.CultureInvariant)]
    private static partial Regex Base64UrlPattern();

    /// <summary>
    /// Starts with an uppercase letter or digit, then 2 to 31 letters, digits or hyphens, so 3 to
    /// 32 characters in all.
    /// </summary>
    [GeneratedRegex(@"^[A-Z0-9][A-Z0-9-]{2,31}$", RegexOptions.CultureInvariant)]
    private static partial Regex DiscountCodePattern();

    internal static bool ValidActivationCode(string? value) =>
        value is not null && ActivationCodePattern().IsMatch(value);

    internal static bool ValidJobIdentifier(string? value) =>
        value is not null && JobIdentifierPattern().IsMatch(value);

    internal static bool ValidSha256(string? value) =>
        value is not null && Sha256Pattern().IsMatch(value);

    /// <summary>
    /// Unpadded base64url, so a 32-byte value must be exactly 43 characters.
    /// </summary>
    internal static bool ValidBase64Url(string? value, int exactLength) =>
        value is not null &&
        value.Length == exactLength &&
        Base64UrlPattern().IsMatch(value);

    /// <summary>
    /// Trims and uppercases before matching, so " save-10 " returns "SAVE-10" and "ab" returns null
    /// for being too short.
    /// </summary>
    internal static string? NormalizeDiscountCode(string? value)
    {
        if (value is null)
        {
            return null;
        }

        var normalized = value.Trim().ToUpperInvariant();
        return DiscountCodePattern().IsMatch(normalized) ? normalized : null;
    }

    internal static string Hex(ReadOnlySpan<byte> value) =>
        Convert.ToHexString(value).ToLowerInvariant();

    /// <summary>
    /// Strips padding and swaps '+' and '/' for '-' and '_': 32 bytes give 44 Base64 characters
    /// ending in one '=', leaving 43.
    /// </summary>
    internal static string Base64Url(ReadOnlySpan<byte> value) =>
        Convert.ToBase64String(value).TrimEnd('=').Replace('+', '-').Replace('/', '_');

    internal static byte[]? DecodeBase64Url(string? value)
    {
        if (string.IsNullOrEmpty(value) || !Base64UrlPattern().IsMatch(value))
        {
            return null;
        }

        var padded = value.Replace('-', '+').Replace('_', '/');
        // Restores padding to a multiple of four: length 43 gets one '=', 44 gets none, and a
        // length leaving remainder 1 gets three, which FromBase64String rejects and the catch
        // turns into null.
        padded += new string('=', (4 - (padded.Length % 4)) % 4);
        try
        {
            return Convert.FromBase64String(padded);
        }
        catch (FormatException)
        {
            return null;
        }
    }

    /// <summary>
    /// snake_case names and keys, nulls omitted on write, unknown properties rejected on read,
    /// nesting capped at 16 levels.
    /// </summary>
    internal static readonly JsonSerializerOptions Json = new()
    {
        PropertyNamingPolicy = JsonNamingPolicy.SnakeCaseLower,
        DictionaryKeyPolicy = JsonNamingPolicy.SnakeCaseLower,
        DefaultIgnoreCondition = JsonIgnoreCondition.WhenWritingNull,
        UnmappedMemberHandling = JsonUnmappedMemberHandling.Disallow,
        MaxDepth = 16
    };

    internal static Task AtomicWriteAsync(string target, ReadOnlyMemory<byte> data) =>
        PrivateState.WriteAtomicAsync(target, data, true, true);

    internal static string CurrentVersion
    {
        get
        {
            // A missing assembly version reports "0.0.0"; only major, minor and build are shown.
            var version = typeof(HostUtilities).Assembly.GetName().Version ?? new Version(0, 0, 0);
            return $"{version.Major}.{version.Minor}.{version.Build}";
        }
    }

    /// <summary>
    /// Build number is the file version's fourth part; Revision is -1 when that part is absent, so
    /// Math.Max gives 0, as does an unparseable version.
    /// </summary>
    internal static int CurrentBuild =>
        Version.TryParse(
            FileVersionInfo.GetVersionInfo(Environment.ProcessPath!).FileVersion,
            out var version
        )
            ? Math.Max(version.Revision, 0)
            : 0;

    /// <summary>
    /// UTC with millisecond precision and a literal Z, formatted with the invariant culture so the
    /// chosen UI language never alters the digits.
    /// </summary>
    internal static string IsoTimestamp() =>
        DateTimeOffset.UtcNow.ToString("yyyy-MM-dd'T'HH:mm:ss.fff'Z'", CultureInfo.InvariantCulture);

    internal static string SafeFilename(string? suggested, string fallback)
    {
        // Overlong names are rejected before any path parsing.
        if (string.IsNullOrWhiteSpace(suggested) || suggested.Length > 240)
        {
            return fallback;
        }

        // GetFileName drops any directory part, so "..\\report.txt" becomes "report.txt"; "." or
        // ".." or invalid characters yield the fallback, which is returned unchecked.
        var filename = Path.GetFileName(suggested);
        return filename is "." or ".." || string.IsNullOrWhiteSpace(filename)
            ? fallback
            : filename.IndexOfAny(Path.GetInvalidFileNameChars()) < 0
                ? filename
                : fallback;
    }

    internal static string AvailableDestination(string directory, string filename)
    {
        var destination = Path.Combine(directory, filename);
        if (!File.Exists(destination))
        {
            return destination;
        }

        var stem = Path.GetFileNameWithoutExtension(filename);
        var extension = Path.GetExtension(filename);
        // Tries "report 2.pdf", "report 3.pdf" and so on when "report.pdf" exists.
        for (var counter = 2; counter <= 10000; counter++)
        {
            var candidate = Path.Combine(directory, $"{stem} {counter}{extension}");
            if (!File.Exists(candidate))
            {
                return candidate;
            }
        }

        // After 10000 taken names a random-GUID name is used, which always carries the
        // .syrivio extension regardless of the original one.
        return Path.Combine(directory, $"SyriVio-{Guid.NewGuid():N}.syrivio");
    }

    /// <summary>
    /// Returns a quoted JSON string literal with the value escaped by the serializer's default
    /// encoder.
    /// </summary>
    internal static string JsonString(string value) =>
        JsonSerializer.Serialize(value, Json);

    /// <summary>
    /// GetBytes emits no byte-order mark.
    /// </summary>
    internal static byte[] Utf8(string value) =>
        System.Text.Encoding.UTF8.GetBytes(value);
}
