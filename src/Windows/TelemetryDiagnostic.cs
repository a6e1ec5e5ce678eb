/*
 * JSON-serializable telemetry record of one failed operation, using snake_case property names.
 */
using System.Text.Json.Serialization;

namespace SyriVio.Windows;

/// <summary>
/// Disallow makes deserialization throw on any JSON property not among these seven.
/// </summary>
[JsonUnmappedMemberHandling(JsonUnmappedMemberHandling.Disallow)]
internal sealed record TelemetryDiagnostic(
    [property: JsonPropertyName("incident_id")] string IncidentId,
    [property: JsonPropertyName("operation")] string Operation,
    [property: JsonPropertyName("failure_code")] string FailureCode,
    [property: JsonPropertyName("failure_stage")] string FailureStage,
    [property: JsonPropertyName("attempts")] int Attempts,
    [property: JsonPropertyName("resource_bucket")] string ResourceBucket,
    [property: JsonPropertyName("fingerprint")] string Fingerprint);
