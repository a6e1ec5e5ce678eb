/*
 * Enumerates the private state ACL kinds, with zero kept for Invalid so an unset value reads as
 * Invalid.
 */
using System.Net.Http;
using System.Net.Http.Json;
using System.Text.Json;
using System.Text.RegularExpressions;
using SyriVio.Common.Windows;

namespace SyriVio.Windows;

internal sealed partial class TelemetryClient : IDisposable
{
    /// <summary>
    /// Every post and delete request in this class goes to this one endpoint.
    /// </summary>
    private static readonly Uri Endpoint = new("https://vendor.example/api/telemetry");
    /// <summary>
    /// These allow-lists bound what the event fields can hold, so free text such as names or paths
    /// cannot reach the payload through them.
    /// </summary>
    private static readonly HashSet<string> EventTypes = ["app_open", "app_active", "feature", "update"];
    private static readonly HashSet<string> FeatureNames = ["analyze", "archive", "verify", "restore", "export", "extract", "delete"];
    private static readonly HashSet<string> UpdateNames = ["update_check", "update_download", "update_install"];
    private static readonly HashSet<string> FeatureOutcomes = ["started", "completed", "failed", "cancelled"];
    private static readonly HashSet<string> UpdateOutcomes = ["started", "available", "current", "completed", "installed", "failed"];
    private static readonly HashSet<string> FailureCodes = [
        "storage_unavailable", "archive_verification_failed", "lmstudio_unavailable",
        "device_key_unavailable", "operation_failed"
    ];
    /// <summary>
    /// Storage sizes are sent only as one of these ranges, never as exact byte counts.
    /// </summary>
    private static readonly HashSet<string> ResourceBuckets = [
        "none", "under_1_gib", "1_to_4_gib", "4_to_16_gib", "16_to_64_gib", "64_gib_or_more"
    ];
    private static readonly HashSet<string> FailureStages = [
        "queued", "retrying", "analyzing", "packing", "exporting", "extracting", "restoring",
        "verifying", "deleting", "committing", "registering", "loading", "unloading",
        "evicting", "retiring", "scanning", "failed"
    ];
    private static readonly HashSet<string> Operations = [
        "verify", "restore", "export", "extract_tensor", "analyze_import", "import_huggingface", "import_local",
        "import_sample", "import_public_demo", "delete_family", "local_models_reclaim", "local_models_rollback",
        "local_models_full_scan", "comfyui_acquire", "comfyui_load", "comfyui_release", "comfyui_evict", "comfyui_recover",
        "lmstudio_analyze", "lmstudio_protect", "lmstudio_activate", "lmstudio_register", "lmstudio_load",
        "lmstudio_verify_inference", "lmstudio_unload", "lmstudio_evict", "lmstudio_retire", "lmstudio_recover_retirements",
        "ollama_analyze", "ollama_protect", "ollama_register", "ollama_hydrate", "ollama_load", "ollama_verify_inference",
        "ollama_unload", "ollama_release_hydration", "ollama_compact_inventory", "ollama_recover_compactions"
    ];
    /// <summary>
    /// Dispose also uses this timeout as its wait for the last send.
    /// </summary>
    private readonly HttpClient _client = new() { Timeout = TimeSpan.FromSeconds(8) };
    /// <summary>
    /// Guards _started, _heartbeat and _activeSince, which the timer thread and the app's calls
    /// touch concurrently.
    /// </summary>
    private readonly object _gate = new();
    private readonly string _stateDirectory;
    /// <summary>
    /// A new id per instance, while _analyticsId is read from a file and stays the same across
    /// runs.
    /// </summary>
    private readonly string _sessionId = Guid.NewGuid().ToString("D");
    private readonly string _analyticsId;
    private System.Threading.Timer? _heartbeat;
    private DateTimeOffset? _activeSince;
    private bool _started;
    /// <summary>
    /// Holds just the newest event send, which Dispose waits on.
    /// </summary>
    private Task _lastSend = Task.CompletedTask;

    internal TelemetryClient(string stateDirectory)
    {
        _stateDirectory = stateDirectory;
        _analyticsId = PersistentIdentifier(Path.Combine(stateDirectory, "telemetry-id"));
        IsEnabled = LoadPreference(Path.Combine(stateDirectory, "telemetry-preference.json"));
    }

    internal bool IsEnabled { get; private set; }

    internal void Start()
    {
        lock (_gate) {
            // A second call does nothing, so each instance gets one timer and one app_open from
            // Start.
            if (_started) return;
            _started = true;
            // The timer is created even when disabled, because FlushActiveTime checks IsEnabled
            // itself and enabling later then needs no restart.
            _heartbeat = new System.Threading.Timer(_ => FlushActiveTime(), null, TimeSpan.FromMinutes(1), TimeSpan.FromMinutes(1));
        }
        if (IsEnabled) {
            Record("app_open");
            _ = ReportPendingUpdateStatusAsync();
        }
    }

    internal void BecameActive()
    {
        // An interval starts only if none is open, so repeated activation does not move its start;
        // while disabled nothing is tracked.
        lock (_gate) if (IsEnabled && _activeSince is null) _activeSince = DateTimeOffset.UtcNow;
    }

    internal void ResignedActive()
    {
        // Flushing first sends the time up to now before the interval is dropped.
        FlushActiveTime();
        lock (_gate) _activeSince = null;
    }

    /// <summary>
    /// enabledByDefault matches LoadPreference, which treats a missing preference file as enabled.
    /// </summary>
    internal object PreferencePayload(bool deletionRequested = false) => new {
        enabled = IsEnabled,
        enabledByDefault = true,
        retentionDays = 90,
        deletionRequested,
        collects = new[] {
            "App opens, sessions and active time",
            "Feature use and operation outcomes",
            "Sanitized failure code, stage, retry count and storage range",
            AppLocalization.Get("updater-windows.telemetry-client-cs.97286c3282bd08fb", "Version, platform and update results", null)
        },
        doesNotCollect = new[] { "Model weights or archive contents", AppLocalization.Get("native-windows.telemetry-client-cs.c4f45c6489ee3e00", "Model, repository or file names", null), "Local paths, model or file hashes, email or license identity" }
    };

    internal async Task<object> SetEnabledAsync(bool enabled)
    {
        // An unchanged preference writes nothing and sends nothing.
        if (enabled == IsEnabled) return PreferencePayload();
        var data = JsonSerializer.SerializeToUtf8Bytes(new { schema = 1, enabled }, HostUtilities.Json);
        // The file is written before IsEnabled changes, so if the write throws the in-memory
        // setting stays as it was.
        await HostUtilities.AtomicWriteAsync(Path.Combine(_stateDirectory, "telemetry-preference.json"), data).ConfigureAwait(false);
        IsEnabled = enabled;
        if (enabled) {
            Record("app_open");
            BecameActive();
            _ = ReportPendingUpdateStatusAsync();
            return PreferencePayload();
        }
        // The open interval is dropped unsent; Record would refuse it anyway now that IsEnabled is
        // false.
        lock (_gate) _activeSince = null;
        // Deletion is not awaited here, so the payload only says deletion was requested.
        _ = DeleteRemoteTelemetryAsync();
        return PreferencePayload(deletionRequested: true);
    }

    internal async Task<object> DeleteHistoryAsync()
    {
        var deleted = false;
        // Unlike SetEnabledAsync, this waits for the delete, and deleted becomes true only on a
        // success status; it runs even when disabled, since the delete path does not check
        // IsEnabled.
        await DeleteRemoteTelemetryAsync(success => deleted = success).ConfigureAwait(false);
        if (!deleted)
            throw new InvalidOperationException(AppLocalization.Get("native-windows.main-form-cs.5338b443b586d6c0", "The native request could not be completed.", null));
        return PreferencePayload(deletionRequested: true);
    }

    internal bool RecordFeature(
        string feature,
        string outcome,
        int durationSeconds = 0,
        TelemetryDiagnostic? diagnostic = null)
    {
        // A diagnostic may only accompany a failed outcome, so ("export", "completed", diagnostic)
        // returns false and sends nothing.
        if (!FeatureNames.Contains(feature) || !FeatureOutcomes.Contains(outcome)
            || (diagnostic is not null && outcome != "failed"))
            return false;
        if (!ValidDiagnostic(diagnostic))
            return false;
        // The diagnostic's IncidentId becomes the event id, so events carrying the same incident
        // share one id; without a diagnostic Record makes a fresh GUID.
        Record("feature", feature, outcome, durationSeconds, diagnostic, diagnostic?.IncidentId);
        return true;
    }

    /// <summary>
    /// Unknown names or outcomes are dropped silently, where RecordFeature returns false.
    /// </summary>
    internal void RecordUpdate(string feature, string outcome, int durationSeconds = 0)
    {
        if (UpdateNames.Contains(feature) && UpdateOutcomes.Contains(outcome))
            Record("update", feature, outcome, durationSeconds);
    }

    private void Record(string eventType, string? feature = null, string? outcome = null, int durationSeconds = 0,
        TelemetryDiagnostic? diagnostic = null, string? eventId = null, Action<bool>? completion = null)
    {
        // Durations must lie from 0 to 86400 seconds; rejected calls still report false to any
        // completion.
        if (!IsEnabled || !EventTypes.Contains(eventType) || durationSeconds is < 0 or > 86400) {
            completion?.Invoke(false);
            return;
        }
        var identifier = eventId ?? Guid.NewGuid().ToString("D");
        // A caller-supplied id must be a hyphenated GUID, so an incident id in another form
        // rejects the event.
        if (!Guid.TryParseExact(identifier, "D", out _)) {
            completion?.Invoke(false);
            return;
        }
        var envelope = new Dictionary<string, object> {
            ["schema"] = diagnostic is null ? 1 : 2,
            ["event_id"] = identifier.ToLowerInvariant(),
            ["analytics_id"] = _analyticsId,
            ["session_id"] = _sessionId,
            ["event_type"] = eventType,
            ["duration_seconds"] = durationSeconds,
            ["version"] = HostUtilities.CurrentVersion,
            ["build"] = HostUtilities.CurrentBuild,
            ["platform"] = "windows-x64",
            ["occurred_at"] = HostUtilities.IsoTimestamp()
        };
        if (feature is not null) envelope["feature"] = feature;
        if (outcome is not null) envelope["outcome"] = outcome;
        if (diagnostic is not null) envelope["diagnostic"] = diagnostic;
        // The send is not awaited, and each call replaces _lastSend with its own task.
        _lastSend = SendAsync(HttpMethod.Post, envelope, completion);
    }

    private static bool ValidDiagnostic(TelemetryDiagnostic? diagnostic)
    {
        if (diagnostic is null) return true;
        // Attempts must lie from 0 to 10, and the fingerprint, when present, must be exactly 64
        // lowercase hex characters.
        return Guid.TryParseExact(diagnostic.IncidentId, "D", out _) && Operations.Contains(diagnostic.Operation)
            && FailureCodes.Contains(diagnostic.FailureCode) && FailureStages.Contains(diagnostic.FailureStage)
            && diagnostic.Attempts is >= 0 and <= 10 && ResourceBuckets.Contains(diagnostic.ResourceBucket)
            && (diagnostic.Fingerprint is null || Regex.IsMatch(diagnostic.Fingerprint, "^[0-9a-f]{64}$"));
    }

    private Task DeleteRemoteTelemetryAsync(Action<bool>? completion = null) =>
        SendAsync(HttpMethod.Delete, new Dictionary<string, object> { ["schema"] = 1, ["analytics_id"] = _analyticsId }, completion);

    private async Task SendAsync(HttpMethod method, Dictionary<string, object> payload, Action<bool>? completion = null)
    {
        try {
            using var request = new HttpRequestMessage(method, Endpoint) { Content = JsonContent.Create(payload) };
            using var response = await _client.SendAsync(request).ConfigureAwait(false);
            // An error status does not throw; it just reports false to the completion.
            completion?.Invoke(response.IsSuccessStatusCode);
        } catch (Exception exception) when (exception is HttpRequestException or TaskCanceledException or TimeoutException or IOException or ArgumentException) {
            completion?.Invoke(false);
        }
    }

    private Task ReportPendingUpdateStatusAsync()
        => Task.Run(ReportPendingUpdateStatus);

    /// <summary>
    /// Reports a pending update once, as installed when it names this version and build and as
    /// failed otherwise, then removes it. A missing or malformed status sends nothing.
    /// </summary>
    private void ReportPendingUpdateStatus()
    {
        var path = Path.Combine(_stateDirectory, "updates", "update-status.json");
        try {
            string? version;
            int build;
            // The document is disposed before RecordUpdate so only the two copied values outlive
            // it.
            using (var document = JsonDocument.Parse(PrivateState.ReadBytes(path, 4096, true))) {
                var root = document.RootElement;
                // A missing property throws KeyNotFoundException, caught below, so a file lacking
                // any of these fields is left in place and sends nothing.
                if (root.GetProperty("kind").GetString() != "syrivio-update-status" || root.GetProperty("schema").GetInt32() != 1
                    || root.GetProperty("state").GetString() != "pending")
                    return;
                version = root.GetProperty("version").GetString();
                build = root.GetProperty("build").GetInt32();
            }
            // With a pending 1.4.0 build 52 and this process at 1.4.0 build 52, "installed" is
            // sent; at any other version or build, "failed".
            RecordUpdate("update_install", version == HostUtilities.CurrentVersion && build == HostUtilities.CurrentBuild ? "installed" : "failed");
            // Removal does not wait for the send, so the status is reported at most once even if
            // that post fails.
            PrivateState.Remove(path, true);
        } catch (Exception exception) when (exception is IOException or UnauthorizedAccessException or JsonException
            or InvalidOperationException or KeyNotFoundException or FormatException) {
        }
    }

    /// <summary>
    /// A missing file means enabled, as PreferencePayload reports; an unreadable or malformed one
    /// means disabled.
    /// </summary>
    private static bool LoadPreference(string path)
    {
        try {
            using var document = JsonDocument.Parse(PrivateState.ReadBytes(path, 4096, true));
            // Both checks must pass, so a file with schema 2 or enabled false reads as disabled.
            return document.RootElement.GetProperty("schema").GetInt32() == 1 && document.RootElement.GetProperty("enabled").GetBoolean();
        } catch (FileNotFoundException) {
            return true;
        } catch (Exception exception) when (exception is IOException or UnauthorizedAccessException or JsonException
            or InvalidOperationException or KeyNotFoundException or FormatException) {
            return false;
        }
    }

    private static string PersistentIdentifier(string target)
        => PrivateState.PersistentIdentifierAsync(target, true).GetAwaiter().GetResult();

    public void Dispose()
    {
        // The final interval is queued before the timer is disposed, so the wait below covers it.
        FlushActiveTime();
        lock (_gate) {
            _heartbeat?.Dispose();
            _heartbeat = null;
            _activeSince = null;
        }
        // The last send, which holds the final active interval, is given the client's timeout to
        // finish before the client is disposed.
        Task.WaitAny([_lastSend], _client.Timeout);
        _client.Dispose();
    }

    private void FlushActiveTime()
    {
        int seconds;
        lock (_gate) {
            if (!IsEnabled || _activeSince is null)
                return;
            var now = DateTimeOffset.UtcNow;
            // With 1000 seconds since the last flush the value clamps to 900; a clock moving
            // backwards gives 0, and moving _activeSince to now makes the next flush count from
            // here.
            seconds = Math.Clamp((int)(now - _activeSince.Value).TotalSeconds, 0, 900);
            _activeSince = now;
        }
        // Zero-length intervals are not sent, and Record runs outside the lock since it starts a
        // network send.
        if (seconds > 0)
            Record("app_active", durationSeconds: seconds);
    }
}
