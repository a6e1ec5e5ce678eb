using System.Globalization;
using System.Net;
using System.Text;
using System.Text.Json;
using SyriVio.Common.Windows;

namespace SyriVio.Windows.Tests;

public class BoundedTransferTests
{
    private static Exception Invalid() => new InvalidDataException("invalid");

    private sealed class Oversized : Exception;

    [Fact]
    public async Task ReadBodyAcceptsTheLimitAndRefusesMore()
    {
        Assert.Equal(10, (await BoundedTransfer.ReadBodyAsync(new StreamContent(new MemoryStream(new byte[10])), 10, Invalid)).Length);
        await Assert.ThrowsAsync<InvalidDataException>(() =>
            BoundedTransfer.ReadBodyAsync(new StreamContent(new MemoryStream(new byte[11])), 10, Invalid));
        await Assert.ThrowsAsync<InvalidDataException>(() =>
            BoundedTransfer.ReadBodyAsync(new StreamContent(new MemoryStream()), 10, Invalid));
        await Assert.ThrowsAsync<Oversized>(() =>
            BoundedTransfer.ReadBodyAsync(new ByteArrayContent(new byte[11]), 10, Invalid, () => new Oversized()));
    }

    [Fact]
    public async Task CopyStopsPastTheMaximum()
    {
        var copied = new MemoryStream();
        await BoundedTransfer.CopyUpToAsync(new MemoryStream(new byte[5]), copied, 5, Invalid);
        Assert.Equal(5, copied.Length);
        await Assert.ThrowsAsync<InvalidDataException>(() =>
            BoundedTransfer.CopyUpToAsync(new MemoryStream(new byte[6]), new MemoryStream(), 5, Invalid));
    }

    [Fact]
    public async Task FileDigestIsLowerCaseHex()
    {
        var path = Path.GetTempFileName();
        await File.WriteAllTextAsync(path, "abc");
        Assert.Equal("ba7816bf8f01cfea414140de5dae2223b00361a396177a9cb410ff61f20015ad", await BoundedTransfer.FileSha256Async(path));
        File.Delete(path);
    }
}

public class HostUtilitiesTests
{
    [Fact]
    public void ValidatorsFollowTheirPatterns()
    {
        var secret = new string('A', 32);
        Assert.True(HostUtilities.ValidActivationCode($"ta1.123e4567-e89b-42d3-a456-426614174000.{secret}"));
        Assert.False(HostUtilities.ValidActivationCode($"ta1.123e4567-e89b-62d3-a456-426614174000.{secret}"));
        Assert.False(HostUtilities.ValidActivationCode($"ta1.123e4567-e89b-42d3-c456-426614174000.{secret}"));
        Assert.False(HostUtilities.ValidActivationCode($"ta1.123e4567-e89b-42d3-a456-426614174000.{secret[1..]}"));
        Assert.True(HostUtilities.ValidSha256(new string('a', 64)));
        Assert.False(HostUtilities.ValidSha256(new string('A', 64)));
    }

    [Fact]
    public void Base64UrlRoundTripsAndRefusesABadLength()
    {
        var bytes = new byte[] { 0xfb, 0xff, 0x01, 0x02 };
        var text = HostUtilities.Base64Url(bytes);
        Assert.Equal("-_8BAg", text);
        Assert.Equal(bytes, HostUtilities.DecodeBase64Url(text));
        Assert.Null(HostUtilities.DecodeBase64Url("abcde"));
        Assert.Null(HostUtilities.DecodeBase64Url("ab+c"));
    }

    [Fact]
    public void SafeFilenameKeepsOnlyAName()
    {
        Assert.Equal("report.syrivio", HostUtilities.SafeFilename("../exports/report.syrivio", "fallback"));
        Assert.Equal("fallback", HostUtilities.SafeFilename("..", "fallback"));
        Assert.Equal("fallback", HostUtilities.SafeFilename(" ", "fallback"));
        Assert.Equal("fallback", HostUtilities.SafeFilename(new string('a', 241), "fallback"));
    }

    [Fact]
    public void AvailableDestinationNumbersTakenNames()
    {
        var directory = Directory.CreateTempSubdirectory().FullName;
        Assert.Equal(Path.Combine(directory, "a.txt"), HostUtilities.AvailableDestination(directory, "a.txt"));
        File.WriteAllText(Path.Combine(directory, "a.txt"), "");
        File.WriteAllText(Path.Combine(directory, "a 2.txt"), "");
        Assert.Equal(Path.Combine(directory, "a 3.txt"), HostUtilities.AvailableDestination(directory, "a.txt"));
        Directory.Delete(directory, true);
    }

    [Fact]
    public void DiscountCodesAreTrimmedAndUpperCased()
    {
        Assert.Equal("SAVE-10", HostUtilities.NormalizeDiscountCode(" save-10 "));
        Assert.Null(HostUtilities.NormalizeDiscountCode("-SAVE"));
        Assert.Null(HostUtilities.NormalizeDiscountCode("AB"));
    }
}

public class LanguageTests
{
    [Theory]
    [InlineData("zh_TW", "zh-Hant")]
    [InlineData("zh-HK-x", "zh-Hant")]
    [InlineData("zh", "zh-Hans")]
    [InlineData("zh-SG", "zh-Hans")]
    [InlineData("no-NO", "nb")]
    [InlineData("pt-BR", "pt")]
    [InlineData("xx-YY", null)]
    [InlineData(" ", null)]
    public void PreferenceNormalizes(string raw, string? expected) =>
        Assert.Equal(expected, AppLocalePreference.Normalize(raw));

    [Theory]
    [InlineData("ZH_tw", "zh-Hant")]
    [InlineData("zh-twx", null)]
    [InlineData("zh-cn", "zh-Hans")]
    [InlineData("no", "nb")]
    [InlineData("de-AT", "de")]
    [InlineData(null, null)]
    public void TagsNormalize(string? raw, string? expected) =>
        Assert.Equal(expected, LocaleTags.Normalize(raw));

    [Fact]
    public void LocalizationFallsBackAndReplaces()
    {
        Assert.Equal("Fallback text.", AppLocalization.Get("native-windows.tests-cs.0000000000000000", "Fallback text."));
        Assert.Equal("2 of 3", AppLocalization.Get(
            "native-windows.tests-cs.0000000000000001",
            "{done} of {all}",
            new Dictionary<string, string> { ["{done}"] = "2", ["{all}"] = "3" }));
    }
}

public class PrivateStateRulesTests
{
    private const string User = "S-1-5-21-1-2-3-1001";
    private const int Full = PrivateStatePolicy.FullControl;

    private static PrivateStateGrant Grant(string sid, byte flags, int mask = Full) => new(sid, mask, flags, 0);

    [Fact]
    public void ClassifyNamesEachLayout()
    {
        const string system = PrivateStatePolicy.SystemSid;
        const string administrators = PrivateStatePolicy.AdministratorsSid;
        Assert.Equal(PrivateStateAclKind.Private,
            PrivateStatePolicy.Classify(User, User, true, true, [Grant(User, 3), Grant(system, 3)]));
        Assert.Equal(PrivateStateAclKind.Private,
            PrivateStatePolicy.Classify(system, system, true, false, [Grant(system, 0)]));
        Assert.Equal(PrivateStateAclKind.ProtectedLegacy,
            PrivateStatePolicy.Classify(User, User, true, false,
                [Grant(system, 3), Grant(administrators, 3), Grant(PrivateStatePolicy.OwnerRightsSid, 3)]));
        Assert.Equal(PrivateStateAclKind.RestrictedInheritance,
            PrivateStatePolicy.Classify(User, User, false, false, [Grant(User, 0x10), Grant(system, 0x10)]));
        Assert.Equal(PrivateStateAclKind.ApplicationLegacyInheritance,
            PrivateStatePolicy.Classify(User, User, false, true, [Grant(User, 0x13), Grant(system, 0x13), Grant(administrators, 0x13)]));
        Assert.Equal(PrivateStateAclKind.Invalid,
            PrivateStatePolicy.Classify(administrators, administrators, false, true,
                [Grant(administrators, 0x13), Grant(system, 0x13), Grant(administrators, 0x13)]));
        Assert.Equal(PrivateStateAclKind.Invalid,
            PrivateStatePolicy.Classify(system, User, true, true, [Grant(User, 3), Grant(system, 3)]));
        Assert.Equal(PrivateStateAclKind.Invalid,
            PrivateStatePolicy.Classify(User, User, true, true, [Grant(User, 3), Grant(system, 3, 0x001200A9)]));
        Assert.Equal(PrivateStateAclKind.Invalid,
            PrivateStatePolicy.Classify(User, User, true, true, [Grant(User, 3), Grant(User, 3)]));
    }

    [Theory]
    [InlineData("installation-id", true)]
    [InlineData("COM0", true)]
    [InlineData("COM10", true)]
    [InlineData("nul.txt", false)]
    [InlineData("CON .log", false)]
    [InlineData("com1", false)]
    [InlineData("LPT²", false)]
    [InlineData("name.", false)]
    [InlineData("a:b", false)]
    [InlineData("", false)]
    public void ValidComponentRefusesReservedNames(string name, bool valid) =>
        Assert.Equal(valid, PrivateStatePolicy.ValidComponent(name));

    [Fact]
    public async Task IdentityIsCreatedOnlyWhenMissing()
    {
        string? created = null;
        var identifier = await PrivateStateIdentity.ReadOrCreateAsync(
            () => throw new FileNotFoundException(),
            value => { created = value; return Task.CompletedTask; });
        Assert.Equal(created, identifier);
        Assert.True(Guid.TryParseExact(identifier, "D", out _));

        const string winner = "0F8FAD5B-D9CB-469F-A165-70867728950E";
        var reads = 0;
        var raced = await PrivateStateIdentity.ReadOrCreateAsync(
            () => ++reads == 1 ? throw new FileNotFoundException() : winner + "\n",
            _ => throw new IOException("exists", unchecked((int)0x800700B7)));
        Assert.Equal(winner.ToLowerInvariant(), raced);

        await Assert.ThrowsAsync<PrivateStateCorruptException>(() => PrivateStateIdentity.ReadOrCreateAsync(
            () => "not-a-guid",
            _ => throw new InvalidOperationException("must not create")));
    }
}

public class SignedAndSentTests
{
    [Fact]
    public void UpdateCanonicalBytesAreFixed()
    {
        var manifest = new UpdateManifest(
            "key-1", "windows-x64", "1.2.3", 45, "10.0.19045", "https://vendor.example/a.exe",
            new string('a', 64), 1024, "2026-11-11T18:34:05Z", true, ["Faster start", "Überall"]);
        Assert.Equal(
            "syrivio-update-v1\nkey-1\nwindows-x64\n1.2.3\n45\n10.0.19045\nhttps://vendor.example/a.exe\n" +
            new string('a', 64) + "\n1024\n2026-11-11T18:34:05Z\n1\n2\nFaster start\n?berall\n",
            Encoding.ASCII.GetString(UpdateSecurity.Canonical(manifest)));
    }

    [Fact]
    public void ProductIdentityGoesOnlyToTheLicensingHost()
    {
        using var licensing = new HttpRequestMessage(HttpMethod.Post, "https://licensing.product.example/v1/trials/claim");
        ServiceController.ApplyProductServiceIdentity(licensing);
        ServiceController.ApplyProductServiceIdentity(licensing);
        Assert.Equal(["ai"], licensing.Headers.GetValues("X-SyriVio-Product-Namespace"));
        Assert.Equal(["syrivio-ai"], licensing.Headers.GetValues("X-SyriVio-Product-Audience"));
        Assert.Equal(["1.0.0"], licensing.Headers.GetValues("X-SyriVio-Component-Version"));

        foreach (var other in new[] {
            "http://licensing.product.example/v1/trials/claim",
            "https://licensing.product.example:8443/v1/trials/claim",
            "https://user@licensing.product.example/v1/trials/claim",
            "https://vendor.example/v1/trials/claim" })
        {
            using var request = new HttpRequestMessage(HttpMethod.Post, other);
            ServiceController.ApplyProductServiceIdentity(request);
            Assert.Empty(request.Headers);
        }
    }
}

public class StartupTraceTests
{
    [Fact]
    public void RecordAppendsAndStartsOverPastTheCap()
    {
        var directory = Directory.CreateTempSubdirectory().FullName;
        var path = Path.Combine(directory, "startup-events.jsonl");
        var culture = CultureInfo.CurrentCulture;
        CultureInfo.CurrentCulture = new CultureInfo("th-TH");
        StartupTrace.Record(directory, "service_process_started", TimeSpan.FromMilliseconds(1250));
        CultureInfo.CurrentCulture = culture;
        StartupTrace.Record(directory, "overview_viewer_ready");
        var lines = File.ReadAllLines(path);
        Assert.Equal(2, lines.Length);
        using (var first = JsonDocument.Parse(lines[0]))
        {
            Assert.Equal("service_process_started", first.RootElement.GetProperty("event").GetString());
            Assert.Equal(1250, first.RootElement.GetProperty("elapsed_ms").GetInt64());
            Assert.EndsWith("Z", first.RootElement.GetProperty("at").GetString());
            Assert.StartsWith(DateTime.UtcNow.ToString("yyyy-", CultureInfo.InvariantCulture), first.RootElement.GetProperty("at").GetString());
        }
        using (var second = JsonDocument.Parse(lines[1]))
            Assert.False(second.RootElement.TryGetProperty("elapsed_ms", out _));

        File.WriteAllText(path, new string('x', 64 * 1024 - 10) + "\n");
        StartupTrace.Record(directory, "service_handshake_ready");
        Assert.Contains("service_handshake_ready", Assert.Single(File.ReadAllLines(path)));
        Directory.Delete(directory, true);
    }
}
