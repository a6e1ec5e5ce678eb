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

/// <summary>
/// The private service's first output line. Unknown properties are rejected, as for the key
/// registration.
/// </summary>
[JsonUnmappedMemberHandling(JsonUnmappedMemberHandling.Disallow)]
internal sealed record ServiceHandshake(
    [property: JsonPropertyName("format")] string Format,
    [property: JsonPropertyName("version")] int Version,
    [property: JsonPropertyName("host")] string Host,
    [property: JsonPropertyName("port")] int Port,
    [property: JsonPropertyName("process_id")] int ProcessId);

/// <summary>
/// The Swarm Agent's readiness line. Unknown properties are rejected, as for the key registration.
/// </summary>
[JsonUnmappedMemberHandling(JsonUnmappedMemberHandling.Disallow)]
internal sealed record SwarmAgentHandshake(
    [property: JsonPropertyName("format")] string Format,
    [property: JsonPropertyName("version")] int Version,
    [property: JsonPropertyName("protocol")] int Protocol,
    [property: JsonPropertyName("host")] string Host,
    [property: JsonPropertyName("port")] int Port,
    [property: JsonPropertyName("process_id")] int ProcessId,
    [property: JsonPropertyName("launcher_process_id")] int LauncherProcessId,
    [property: JsonPropertyName("owner")] bool Owner,
    [property: JsonPropertyName("member_session")] string MemberSession);

/// <summary>
/// What the private service is told about a running Swarm Agent; SessionToken is the shared
/// ipc-token, not the token written to the agent's standard input.
/// </summary>
internal sealed record SwarmAgentConnection(
    string Endpoint,
    string SessionToken,
    string MemberSession,
    int Port,
    string ModelRoot);

/// <summary>
/// The service's answer to a folder registration. Unknown properties are rejected, as for the key
/// registration.
/// </summary>
[JsonUnmappedMemberHandling(JsonUnmappedMemberHandling.Disallow)]
internal sealed record FolderSelection(
    [property: JsonPropertyName("selection_id")] string SelectionId,
    [property: JsonPropertyName("folder")] string Folder);

/// <summary>
/// A signed update description; UpdateSecurity.Canonical fixes the order in which these members
/// are signed. Unknown properties are rejected, as for the key registration.
/// </summary>
[JsonUnmappedMemberHandling(JsonUnmappedMemberHandling.Disallow)]
internal sealed record UpdateManifest(
    [property: JsonPropertyName("update_key_id")] string UpdateKeyId,
    [property: JsonPropertyName("platform")] string Platform,
    [property: JsonPropertyName("version")] string Version,
    [property: JsonPropertyName("build")] int Build,
    [property: JsonPropertyName("minimum_windows")] string MinimumWindows,
    [property: JsonPropertyName("download_url")] string DownloadUrl,
    [property: JsonPropertyName("sha256")] string Sha256,
    [property: JsonPropertyName("bytes")] long Bytes,
    [property: JsonPropertyName("published_at")] string PublishedAt,
    [property: JsonPropertyName("unsigned")] bool Unsigned,
    [property: JsonPropertyName("release_notes")] string[] ReleaseNotes);
