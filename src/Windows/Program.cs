/*
 * Entry point of the Windows desktop app. Main sends command-line verbs (device key, compute
 * broker) straight to console handlers. Otherwise a restarted copy first waits for its parent to
 * exit, and a normal launch tries to hand its join link or an "activate" request to a running copy
 * over a local named pipe. Start runs when no copy takes the hand-over or the link is malformed:
 * it brings up the service, then shows the window while a background loop serves the same pipe so
 * later launches reach it.
 */
using System.IO.Pipes;
using System.Diagnostics;
using System.Text.Json;
using SyriVio.Common.Windows;

namespace SyriVio.Windows;

internal static class Program
{
  /// <summary>
  /// The client in ForwardLeagueJoin and the server in RunLeaguePipeAsync must use this same name.
  /// </summary>
  private const string LeaguePipe = "ai.syrivio.local.league.v1";

  [STAThread]
  private static int Main(string[] arguments)
  {
    if (arguments is ["public-key" or "sign", ..]) return DeviceKeyService.Run(arguments);
    if (arguments is ["common-compute", ..]) return RunCommonCompute(arguments);
    // A restarted copy skips forwarding, since the still-running parent's pipe server could take
    // its "activate" and this copy would exit instead of replacing it.
    if (RestartParent(arguments) is int parentId) WaitForRestartParent(parentId);
    // A running copy that takes the link, or the plain "activate", leaves this copy nothing to do.
    else if (ForwardLeagueJoin(arguments)) return 0;
    return Start(arguments);
  }

  /// <summary>
  /// Starts the private service and shows the main window until it closes; kept apart from Main
  /// so that the commands and the hand-over above need no Windows Forms.
  /// </summary>
  private static int Start(string[] arguments)
  {
    // Must run before any message box or form is created below.
    ApplicationConfiguration.Initialize();
    ServiceController service;
    try
    {
      service = new ServiceController();
    }
    catch (Exception error)
    {
      MessageBox.Show(SafeStartupError(error), "SyriVio AI", MessageBoxButtons.OK, MessageBoxIcon.Error);
      return 1;
    }
    using (service)
    {
      AppLocalePreference.Apply(service.StateDirectory);
      try
      {
        // If startup runs past five minutes, the resulting OperationCanceledException shows the
        // "did not start in time" text from SafeStartupError.
        using var startup = new CancellationTokenSource(TimeSpan.FromMinutes(5));
        service.StartAsync(startup.Token).GetAwaiter().GetResult();
      }
      catch (Exception error)
      {
        MessageBox.Show(SafeStartupError(error), "SyriVio AI", MessageBoxButtons.OK, MessageBoxIcon.Error);
        return 1;
      }
      using var telemetry = new TelemetryClient(service.StateDirectory);
      using var form = new MainForm(service, telemetry);
      var join = LeagueJoinFromArguments(arguments);
      // A link given at launch is delivered directly, because no running copy accepted it.
      if (join != null) form.ReceiveLeagueJoin(join);
      using var closing = new CancellationTokenSource();
      // Cancelling on close ends the pipe loop's pending wait or read.
      form.FormClosed += (_, _) => closing.Cancel();
      // The pipe loop runs off the UI thread, so it reaches the form only through BeginInvoke.
      _ = Task.Run(() => RunLeaguePipeAsync(form, closing.Token));
      Application.Run(form);
    }
    return 0;
  }

  /// <summary>
  /// The compute broker entry for the Swarm Agent: "registration &lt;installation-id&gt;" or
  /// "admission &lt;installation-id&gt; &lt;body-sha256&gt; &lt;timestamp&gt; &lt;nonce&gt;", each answered
  /// with one JSON line. As with the device signer, any failure gives exit code 1 and one generic
  /// line.
  /// </summary>
  private static int RunCommonCompute(string[] arguments)
  {
    try
    {
      // A refused caller throws here and, like every other failure, reaches the generic catch
      // below.
      CommonComputeProductBridge.AuthorizeCaller();
      // Registration needs exactly three elements and admission exactly six; any other shape
      // throws.
      object answer = arguments switch
      {
        [_, "registration", var installationId] => CommonComputeProductBridge.Registration(installationId),
        [_, "admission", var installationId, var bodySha256, var timestamp, var nonce] =>
          new { signature = CommonComputeProductBridge.SignAdmission(installationId, bodySha256, timestamp, nonce) },
        _ => throw new ArgumentException("common_compute_request_invalid"),
      };
      Console.Out.WriteLine(JsonSerializer.Serialize(answer, HostUtilities.Json));
      return 0;
    }
    catch
    {
      Console.Error.WriteLine(AppLocalization.Get("native-windows.program-cs.6f1c0f2a9b3e7d45", "compute broker rejected request"));
      return 1;
    }
  }

  private static LeagueJoin? LeagueJoinFromArguments(IEnumerable<string> arguments)
  {
    // Only the first argument carrying the scheme is examined.
    var value = arguments.FirstOrDefault(value =>
      value.StartsWith("syrivio://", StringComparison.OrdinalIgnoreCase)
    );
    if (value == null || !Uri.TryCreate(value, UriKind.Absolute, out var uri)) return null;
    if (uri.Scheme != "syrivio" || uri.Host != "league" || uri.AbsolutePath != "/join")
      return null;

    var values = ParseQuery(uri.Query);
    values.TryGetValue("challenge_id", out var id);
    values.TryGetValue("challenge", out var challenge);
    values.TryGetValue("period", out var period);
    // A missing challenge_id leaves id null, which TryParseExact rejects; the challenge must be 32
    // to 128 ASCII letters, digits, '-' or '_'.
    if (
      !Guid.TryParseExact(id, "D", out var challengeId)
      || challenge == null
      || challenge.Length < 32
      || challenge.Length > 128
      || !challenge.All(character => char.IsAsciiLetterOrDigit(character) || character == '-' || character == '_')
      || !ValidLeaguePeriod(period)
    ) return null;
    // Re-formatting gives the id in lowercase hyphenated form whatever case the link used.
    return new LeagueJoin(challengeId.ToString("D"), challenge, period!);
  }

  /// <summary>
  /// Empty segments such as "a=1&amp;&amp;b=2" are skipped, but a pair without '=', a bad escape or
  /// a repeated key empties the whole result, so the link then fails validation.
  /// </summary>
  private static Dictionary<string, string> ParseQuery(string query)
  {
    var values = new Dictionary<string, string>(StringComparer.Ordinal);
    foreach (var pair in query.TrimStart('?').Split('&', StringSplitOptions.RemoveEmptyEntries))
    {
      var parts = pair.Split('=', 2);
      if (parts.Length != 2) return [];
      try
      {
        if (!values.TryAdd(Uri.UnescapeDataString(parts[0]), Uri.UnescapeDataString(parts[1])))
          return [];
      }
      catch (UriFormatException)
      {
        return [];
      }
    }
    return values;
  }

  /// <summary>
  /// Accepts 'D' or 'W', '-', eight digits, 'T', six digits and 'Z', 18 characters in all; digits
  /// are checked only as digits, not as a real time.
  /// </summary>
  private static bool ValidLeaguePeriod(string? value)
  {
    if (value is not { Length: 18 } || value[0] is not ('D' or 'W') || value[1] != '-' ||
        value[10] != 'T' || value[17] != 'Z') return false;
    return value[2..10].All(char.IsAsciiDigit) && value[11..17].All(char.IsAsciiDigit);
  }

  private static bool ForwardLeagueJoin(IEnumerable<string> arguments)
  {
    var join = LeagueJoinFromArguments(arguments);
    var link = arguments.FirstOrDefault(value =>
      value.StartsWith("syrivio://", StringComparison.OrdinalIgnoreCase)
    );
    // A malformed link is not forwarded; this copy starts and the same check drops the link.
    if (link != null && join == null) return false;

    // Without a link, "activate" asks the running copy to show its window.
    var message = link ?? "activate";
    try
    {
      using var pipe = new NamedPipeClientStream(
        ".",
        LeaguePipe,
        PipeDirection.Out,
        PipeOptions.Asynchronous
      );
      // If no server answers within 1.5 seconds, the timeout returns false and this copy starts
      // itself.
      pipe.Connect(1500);
      using var writer = new StreamWriter(pipe) { AutoFlush = true };
      writer.WriteLine(message);
      return true;
    }
    catch (IOException)
    {
      return false;
    }
    catch (TimeoutException)
    {
      return false;
    }
  }

  private static async Task RunLeaguePipeAsync(
    MainForm form,
    CancellationToken cancellationToken
  )
  {
    // Each pass creates a one-instance server, reads one line and disposes it, so clients are
    // served one at a time.
    while (!cancellationToken.IsCancellationRequested)
    {
      await using var server = new NamedPipeServerStream(
        LeaguePipe,
        PipeDirection.In,
        1,
        PipeTransmissionMode.Byte,
        PipeOptions.Asynchronous
      );
      // Cancellation throws here, which ends the loop and the task.
      await server.WaitForConnectionAsync(cancellationToken);

      using var reader = new StreamReader(server);
      var arguments = await reader.ReadLineAsync(cancellationToken);
      // An empty connection or a line over 2048 characters is ignored and the server is recreated.
      if (arguments == null || arguments.Length > 2048) continue;
      if (arguments == "activate" && !form.IsDisposed)
      {
        form.BeginInvoke(new Action(form.ShowFromBackground));
        continue;
      }

      // The line is wrapped as an argument list so it passes the same validation as launch
      // arguments.
      var join = LeagueJoinFromArguments(new[] { arguments });
      if (join != null && !form.IsDisposed) form.BeginInvoke(new Action(() => form.ReceiveLeagueJoin(join)));
    }
  }

  /// <summary>
  /// Only these three exception types show their own message; everything else gets fixed text.
  /// </summary>
  private static string SafeStartupError(Exception error) =>
    error is FileNotFoundException or InvalidDataException or InvalidOperationException ? error.Message :
    error is OperationCanceledException ? AppLocalization.Get("native-windows.program-cs.cb567d7da8330402", "The private service did not start in time.") :
    AppLocalization.Get("native-windows.program-cs.bd6756f5cd52cde9", "The desktop application is incomplete or unavailable.");

  /// <summary>
  /// The new copy receives "--restart-after &lt;pid&gt;", which Main sends to WaitForRestartParent
  /// before normal startup.
  /// </summary>
  internal static void ScheduleRestart()
  {
    var path = Environment.ProcessPath ?? throw new InvalidOperationException(AppLocalization.Get("native-windows.program-cs.e23992511c0977b3", "SyriVio AI could not restart automatically."));
    using var process = Process.Start(new ProcessStartInfo
    {
      FileName = path,
      Arguments = $"--restart-after {Environment.ProcessId}",
      UseShellExecute = true,
    });
    if (process == null)
      throw new InvalidOperationException(AppLocalization.Get("native-windows.program-cs.e540a6467030e114", "SyriVio AI could not restart automatically."));
  }

  private static int? RestartParent(IReadOnlyList<string> arguments)
  {
    // Only the exact two-argument form is accepted, and the own id is rejected so a copy never
    // waits on itself.
    if (
      arguments.Count != 2
      || arguments[0] != "--restart-after"
      || !int.TryParse(arguments[1], out var parentId)
      || parentId <= 0
      || parentId == Environment.ProcessId
    )
      return null;
    return parentId;
  }

  private static void WaitForRestartParent(int processId)
  {
    try
    {
      using var parent = Process.GetProcessById(processId);
      // Waits at most 30 seconds and then continues to Start either way; a parent that cannot be
      // found or queried counts as already gone.
      parent.WaitForExit(30_000);
    }
    catch (ArgumentException)
    {
    }
    catch (InvalidOperationException)
    {
    }
  }
}
