using System.Collections.Generic;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace SyriVio.Windows;

/// <summary>
/// Unknown properties make deserialization throw rather than be dropped, so renaming a
/// JsonPropertyName breaks reading payloads that use the old name.
/// </summary>
[JsonUnmappedMemberHandling(JsonUnmappedMemberHandling.Disallow)]
internal sealed record DeviceKeyRegistration(
    [property: JsonPropertyName("format")] string Format,
    [property: JsonPropertyName("schema")] int Schema,
    [property: JsonPropertyName("public_key")] string PublicKey,
    [property: JsonPropertyName("fingerprint")] string Fingerprint,
    [property: JsonPropertyName("assurance")] string Assurance);

/// <summary>
/// Unknown properties are rejected, as for the key registration.
/// </summary>
[JsonUnmappedMemberHandling(JsonUnmappedMemberHandling.Disallow)]
internal sealed record DeviceSignatureResponse(
    [property: JsonPropertyName("format")] string Format,
    [property: JsonPropertyName("schema")] int Schema,
    [property: JsonPropertyName("signature")] string Signature);

/// <summary>
/// Unknown properties are rejected, as for the key registration.
/// </summary>
[JsonUnmappedMemberHandling(JsonUnmappedMemberHandling.Disallow)]
internal sealed record LeagueJoin(
    [property: JsonPropertyName("challenge_id")] string ChallengeId,
    [property: JsonPropertyName("challenge")] string Challenge,
    [property: JsonPropertyName("period_id")] string PeriodId);

/// <summary>
/// Deserializing throws a JsonException when the payload carries any property not listed here. Byte
/// totals are long so counts past 2 GiB don't overflow. "sources" stays a raw JsonElement, so its
/// shape is never checked here.
/// </summary>
[JsonUnmappedMemberHandling(JsonUnmappedMemberHandling.Disallow)]
internal sealed record LeagueMetrics(
    [property: JsonPropertyName("unique_model_bytes")] long UniqueModelBytes,
    [property: JsonPropertyName("logical_model_bytes")] long LogicalModelBytes,
    [property: JsonPropertyName("managed_model_bytes")] long ManagedModelBytes,
    [property: JsonPropertyName("reclaimed_bytes")] long ReclaimedBytes,
    [property: JsonPropertyName("reclaimable_logical_bytes")] long ReclaimableLogicalBytes,
    [property: JsonPropertyName("family_count")] int FamilyCount,
    [property: JsonPropertyName("artifact_count")] int ArtifactCount,
    [property: JsonPropertyName("format_bytes")] Dictionary<string, long> FormatBytes,
    [property: JsonPropertyName("inventory_root")] string InventoryRoot,
    [property: JsonPropertyName("sources")] JsonElement Sources);
