using System.IO.Pipes;
using System.Diagnostics;

namespace SyriVio.Windows;

internal static class Program
{
  private const string LeaguePipe = "ai.syrivio.local.league.v1";

  private static LeagueJoin? LeagueJoinFromArguments(IEnumerable<string> arguments)
  {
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
    if (
      !Guid.TryParseExact(id, "D", out var challengeId)
      || challenge == null
      || challenge.Length < 32
      || challenge.Length > 128
      || !challenge.All(character => char.IsAsciiLetterOrDigit(character) || character == '-' || character == '_')
      || !ValidLeaguePeriod(period)
    ) return null;
    // The id is re-formatted in "D" form so the value passed on is normalized.
    return new LeagueJoin(challengeId.ToString("D"), challenge, period!);
  }

  private static Dictionary<string, string> ParseQuery(string query)
  {
    var values = new Dictionary<string, string>(StringComparer.Ordinal);
    foreach (var pair in query.TrimStart('?').Split('&', StringSplitOptions.RemoveEmptyEntries))
    {
      var parts = pair.Split('=', 2);
      // Any pair without '=', a duplicate key or a bad escape discards the whole query, so the
      // caller finds no fields and rejects the link.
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

  private static bool ValidLeaguePeriod(string? value)
  {
    // Period is exactly 18 chars: 'D' or 'W', '-', eight digits, 'T', six digits, 'Z'; only
    // character classes are checked, not calendar values.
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
    // A link that fails validation is not forwarded, so the running copy never sees a malformed
    // invitation from this path.
    if (link != null && join == null) return false;

    var message = link ?? "activate";
    try
    {
      using var pipe = new NamedPipeClientStream(
        ".",
        LeaguePipe,
        PipeDirection.Out,
        PipeOptions.Asynchronous
      );
      // Connect waits at most 1500 ms; a timeout or IO failure returns false rather than throwing.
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
    while (!cancellationToken.IsCancellationRequested)
    {
      // One server instance at a time; each iteration creates a fresh pipe, so a second launch
      // waits until the previous client is handled.
      await using var server = new NamedPipeServerStream(
        LeaguePipe,
        PipeDirection.In,
        1,
        PipeTransmissionMode.Byte,
        PipeOptions.Asynchronous
      );
      await server.WaitForConnectionAsync(cancellationToken);

      using var reader = new StreamReader(server);
      var arguments = await reader.ReadLineAsync(cancellationToken);
      // Lines over 2048 characters are dropped unparsed, and the loop keeps listening for the next
      // client.
      if (arguments == null || arguments.Length > 2048) continue;
      if (arguments == "activate" && !form.IsDisposed)
      {
        form.BeginInvoke(new Action(form.ShowFromBackground));
        continue;
      }

      // The running copy re-validates the link itself rather than relying on the sender's check.
      var join = LeagueJoinFromArguments(new[] { arguments });
      // BeginInvoke marshals onto the UI thread because this loop runs off it; the IsDisposed
      // check avoids posting to a closed form.
      if (join != null && !form.IsDisposed) form.BeginInvoke(new Action(() => form.ReceiveLeagueJoin(join)));
    }
  }

  private static string SafeStartupError(Exception error) =>
    error is FileNotFoundException or InvalidDataException or InvalidOperationException ? error.Message :
    error is OperationCanceledException ? AppLocalization.Get("native-windows.program-cs.cb567d7da8330402", "The private service did not start in time.") :
    AppLocalization.Get("native-windows.program-cs.bd6756f5cd52cde9", "The desktop application is incomplete or unavailable.");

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
    // Accepts exactly "--restart-after <pid>" with a positive pid that is not this process.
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
      // Waits up to 30 seconds; a parent that has already exited makes GetProcessById throw, which
      // is ignored.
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
