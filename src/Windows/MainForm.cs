using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Text.Json;
using Microsoft.Web.WebView2.Core;
using Microsoft.Web.WebView2.WinForms;
using SyriVio.Common.Windows;

namespace SyriVio.Windows;

/// <summary>
/// The window that shows the private service's interface and answers its native requests.
/// </summary>
internal sealed class MainForm : Form
{
    private const int MaximumDownloadBytes = 16 * 1024 * 1024;
    private static readonly Guid DownloadsFolderId = new("374DE290-123F-4565-9164-39C4925E467B");

    private readonly ServiceController _service;
    private readonly TelemetryClient _telemetry;
    private readonly WebView2 _view = new() { Dock = DockStyle.Fill };
    private LeagueJoin? _pendingJoin;
    private bool _pageLoaded;

    internal MainForm(ServiceController service, TelemetryClient telemetry)
    {
        _service = service;
        _telemetry = telemetry;
        Text = "SyriVio AI";
        ClientSize = new Size(1280, 800);
        _view.CreationProperties = new CoreWebView2CreationProperties
        {
            UserDataFolder = Path.Combine(service.StateDirectory, "webview2")
        };
        Controls.Add(_view);
        // The Swarm Agent reports its recovery off the UI thread.
        _service.SwarmRecoveryHandler = () =>
        {
            if (IsHandleCreated) BeginInvoke(new Action(() => Post("{\"event\":\"swarm-recovered\"}")));
        };
        Shown += async (_, _) =>
        {
            _telemetry.Start();
            await InitializeViewAsync();
        };
        Activated += (_, _) => _telemetry.BecameActive();
        Deactivate += (_, _) => _telemetry.ResignedActive();
    }

    internal void ShowFromBackground()
    {
        if (WindowState == FormWindowState.Minimized) WindowState = FormWindowState.Normal;
        Show();
        Activate();
    }

    /// <summary>
    /// A join that arrives before the page has loaded is kept and posted once it has.
    /// </summary>
    internal void ReceiveLeagueJoin(LeagueJoin join)
    {
        ShowFromBackground();
        if (_pageLoaded) PostJoin(join);
        else _pendingJoin = join;
    }

    private void PostJoin(LeagueJoin join) =>
        Post("{\"event\":\"league-join\",\"join\":" + JsonSerializer.Serialize(join, HostUtilities.Json) + "}");

    private async Task InitializeViewAsync()
    {
        var baseUri = _service.BaseUri ?? throw new InvalidOperationException(AppLocalization.Get(
            "native-windows.main-form-cs.0b7e4d19c2a35f86", "The private service is unavailable."));
        await _view.EnsureCoreWebView2Async();
        var core = _view.CoreWebView2;
        // Every request to the service's address carries the session token.
        core.AddWebResourceRequestedFilter(
            baseUri.GetLeftPart(UriPartial.Authority) + "/*",
            CoreWebView2WebResourceContext.All,
            CoreWebView2WebResourceRequestSourceKinds.All);
        core.WebResourceRequested += (_, e) => e.Request.Headers.SetHeader("X-SyriVio-Session", _service.Token);
        core.WebMessageReceived += OnWebMessageReceived;
        core.NavigationCompleted += (_, e) =>
        {
            if (!e.IsSuccess) return;
            _pageLoaded = true;
            if (_pendingJoin is { } join)
            {
                _pendingJoin = null;
                PostJoin(join);
            }
        };
        core.Navigate(baseUri.ToString());
    }

    private void Post(string json)
    {
        if (_view.CoreWebView2 is { } core) core.PostWebMessageAsJson(json);
    }

    /// <summary>
    /// Answers {"id", "method", "params"} from the service's own page with {"id", "result"} or
    /// {"id", "error"}; the code's own exceptions give their message, anything else a generic
    /// one.
    /// </summary>
    private async void OnWebMessageReceived(object? sender, CoreWebView2WebMessageReceivedEventArgs e)
    {
        if (_service.BaseUri is not { } baseUri
            || !Uri.TryCreate(e.Source, UriKind.Absolute, out var source)
            || source.GetLeftPart(UriPartial.Authority) != baseUri.GetLeftPart(UriPartial.Authority))
            return;
        var request = e.WebMessageAsJson;
        // WebView2 does not support modal UI, such as the folder dialog, run inside its event
        // handlers, so the request runs once this handler has returned.
        await Task.Yield();
        var id = "null";
        string reply;
        try
        {
            using var document = JsonDocument.Parse(request);
            var root = document.RootElement;
            id = root.GetProperty("id").GetRawText();
            var parameters = root.TryGetProperty("params", out var value) ? value.Clone() : default;
            var result = await HandleAsync(root.GetProperty("method").GetString(), parameters);
            reply = "{\"id\":" + id + ",\"result\":" + JsonSerializer.Serialize(result, HostUtilities.Json) + "}";
        }
        catch (Exception error)
        {
            var message = error is InvalidOperationException or InvalidDataException or ArgumentException
                or CryptographicException or HttpRequestException or IOException or UnauthorizedAccessException
                ? error.Message
                : AppLocalization.Get("native-windows.main-form-cs.5338b443b586d6c0", "The native request could not be completed.");
            reply = "{\"id\":" + id + ",\"error\":" + HostUtilities.JsonString(message) + "}";
        }
        Post(reply);
    }

    private async Task<object?> HandleAsync(string? method, JsonElement parameters)
    {
        switch (method)
        {
            case "folder.select":
                using (var dialog = new FolderBrowserDialog())
                {
                    return dialog.ShowDialog(this) == DialogResult.OK
                        ? await _service.RegisterFolderAsync(dialog.SelectedPath, CancellationToken.None)
                        : null;
                }
            case "trial.claim":
                await _service.ClaimTrialAsync(CancellationToken.None);
                return null;
            case "referral.redeem":
                await _service.RedeemReferralRewardsAsync(CancellationToken.None);
                return null;
            case "league.prize.claim":
                await _service.ClaimLeaguePrizeAsync(CancellationToken.None);
                return null;
            case "activation.save":
                await _service.SaveActivationCodeAsync(parameters.GetProperty("code").GetString()!);
                return null;
            case "activation.pending":
                return _service.PendingActivationCode();
            case "activation.delete":
                return _service.DeleteActivationCode();
            case "telemetry.preference":
                return _telemetry.PreferencePayload();
            case "telemetry.set":
                return await _telemetry.SetEnabledAsync(parameters.GetProperty("enabled").GetBoolean());
            case "telemetry.delete":
                return await _telemetry.DeleteHistoryAsync();
            case "telemetry.feature":
                return _telemetry.RecordFeature(
                    parameters.GetProperty("feature").GetString()!,
                    parameters.GetProperty("outcome").GetString()!,
                    parameters.GetProperty("duration_seconds").GetInt32(),
                    parameters.TryGetProperty("diagnostic", out var diagnostic) && diagnostic.ValueKind != JsonValueKind.Null
                        ? diagnostic.Deserialize<TelemetryDiagnostic>(HostUtilities.Json)
                        : null);
            case "locale.set":
                var locale = AppLocalePreference.Save(parameters.GetProperty("locale").GetString()!, _service.StateDirectory);
                // The new language applies in a new copy, which waits for this one to close; the
                // answer is posted before the queued Close runs.
                Program.ScheduleRestart();
                BeginInvoke(new Action(Close));
                return locale;
            case "download":
                return await DownloadAsync(parameters.GetProperty("path").GetString()!);
            default:
                throw new NotSupportedException(method);
        }
    }

    /// <summary>
    /// Fetches a path of the service with the session token and saves a 200 answer in the user's
    /// Downloads folder under a name that is not taken yet.
    /// </summary>
    private async Task<DownloadResult> DownloadAsync(string path)
    {
        var baseUri = _service.BaseUri ?? throw new InvalidOperationException(AppLocalization.Get(
            "native-windows.main-form-cs.0b7e4d19c2a35f86", "The private service is unavailable."));
        var address = new Uri(baseUri, path);
        if (address.GetLeftPart(UriPartial.Authority) != baseUri.GetLeftPart(UriPartial.Authority))
            throw new ArgumentException(AppLocalization.Get(
                "native-windows.main-form-cs.4a91c6e2d7f03b58", "The download was rejected."), nameof(path));
        using var client = new HttpClient(new HttpClientHandler { AllowAutoRedirect = false, UseProxy = false });
        using var request = new HttpRequestMessage(HttpMethod.Get, address);
        request.Headers.Add("X-SyriVio-Session", _service.Token);
        using var response = await client.SendAsync(request, HttpCompletionOption.ResponseHeadersRead);
        var disposition = response.Content.Headers.ContentDisposition;
        var payload = new HttpPayload(
            (int)response.StatusCode,
            await BoundedTransfer.ReadBodyAsync(
                response.Content,
                MaximumDownloadBytes,
                () => new InvalidDataException(AppLocalization.Get(
                    "native-windows.main-form-cs.8e25f0b6a4c13d97", "The download is invalid."))),
            disposition?.FileNameStar ?? disposition?.FileName?.Trim('"'));
        if (payload.StatusCode != 200)
            throw new InvalidOperationException(AppLocalization.Get(
                "native-windows.main-form-cs.c7d3a05e81f96b24", "The download could not be completed."));
        var destination = HostUtilities.AvailableDestination(
            SHGetKnownFolderPath(DownloadsFolderId, 0, IntPtr.Zero),
            HostUtilities.SafeFilename(payload.SuggestedFilename, "SyriVio-export.syrivio"));
        await using (var file = new FileStream(destination, FileMode.CreateNew, FileAccess.Write))
        {
            await file.WriteAsync(payload.Body);
        }
        return new DownloadResult(Path.GetFileName(destination), destination);
    }

    [DllImport("shell32.dll", CharSet = CharSet.Unicode, ExactSpelling = true, PreserveSig = false)]
    [return: MarshalAs(UnmanagedType.LPWStr)]
    private static extern string SHGetKnownFolderPath([MarshalAs(UnmanagedType.LPStruct)] Guid id, uint flags, nint token);
}
