/*
 * Tests SwarmAgentController end to end, each test in a fresh temporary root with the agent
 * executable copied into app/runtime and a redirected data home holding the shared token and model
 * state. One test starts the agent, checks the connection values against the token file and the
 * connection document, then polls /health after Stop. Another kills the agent process and waits
 * for RecoveryHandler before probing the same port. The last starts from a folder without the
 * executable and expects FileNotFoundException.
 */
using System.Diagnostics;
using System.Reflection;

namespace SyriVio.Windows.Tests;

/// <summary>
/// Runs SwarmAgentController against the stand-in agent, laid out as
/// runtime/syrivio-swarm-agent.exe in a temporary application root.
/// </summary>
public sealed class SwarmAgentTests : IDisposable
{
    /// <summary>
    /// xUnit builds a new instance per test, so each test gets its own root, which Dispose deletes
    /// recursively.
    /// </summary>
    private readonly string _root = Directory.CreateTempSubdirectory("syrivio-swarm-").FullName;
    private readonly string _applicationRoot;
    private readonly string _sharedRoot;

    public SwarmAgentTests()
    {
        _applicationRoot = Path.Combine(_root, "app");
        var runtime = Directory.CreateDirectory(Path.Combine(_applicationRoot, "runtime")).FullName;
        // Only the bare file named syrivio-swarm-agent gets ".exe" appended, so the extensionless
        // build output sits at the expected path while companion files keep their names.
        foreach (var file in Directory.GetFiles(AppContext.BaseDirectory, "syrivio-swarm-agent*"))
        {
            var name = Path.GetFileName(file);
            File.Copy(file, Path.Combine(runtime, name == "syrivio-swarm-agent" ? name + ".exe" : name));
        }
        // LocalApplicationData on Linux.
        var localApplicationData = Directory.CreateDirectory(Path.Combine(_root, "local")).FullName;
        // Redirects where LocalApplicationData resolves, so _sharedRoot lies inside this test's
        // temporary folder.
        Environment.SetEnvironmentVariable("XDG_DATA_HOME", localApplicationData);
        _sharedRoot = Path.Combine(localApplicationData, "SyriVio", "Common T2T", "v1");
    }

    public void Dispose() => Directory.Delete(_root, true);

    private static async Task<bool> AnswersHealthAsync(int port)
    {
        // Yields true only for a success status; a refused connection maps to false.
        using var client = new HttpClient { Timeout = TimeSpan.FromSeconds(2) };
        try
        {
            using var response = await client.GetAsync($"http://127.0.0.1:{port}/health");
            return response.IsSuccessStatusCode;
        }
        catch (HttpRequestException)
        {
            return false;
        }
    }

    [Fact]
    public async Task StartCarriesTheSharedTokenAndStopReleasesTheAgent()
    {
        using var controller = new SwarmAgentController();
        var connection = await controller.StartAsync(_applicationRoot, Path.Combine(_root, "state"), CancellationToken.None);

        // The token file ends with a newline that SessionToken lacks, hence the appended "\n".
        Assert.Equal(File.ReadAllText(Path.Combine(_sharedRoot, "ipc-token")), connection.SessionToken + "\n");
        // 64 lowercase hex characters, the hex form of 32 bytes.
        Assert.Matches("^[0-9a-f]{64}$", connection.MemberSession);
        Assert.Equal($"http://127.0.0.1:{connection.Port}", connection.Endpoint);
        Assert.Equal(Path.Combine(_sharedRoot, "state-v1", "agent-state.models"), connection.ModelRoot);
        var document = SwarmAgentController.ConnectionDocument(connection);
        Assert.Contains($"\"session_token\":\"{connection.SessionToken}\"", document);
        Assert.Contains($"\"member_session\":\"{connection.MemberSession}\"", document);
        Assert.Contains($"\"endpoint\":\"http://127.0.0.1:{connection.Port}\"", document);
        Assert.True(await AnswersHealthAsync(connection.Port));

        // The stand-in ends only on a release that carries both sessions.
        controller.Stop();
        // Polls every 100 ms for up to 10 seconds, since the agent may take a moment to exit; the
        // final check fails the test if it still answers.
        var deadline = DateTime.UtcNow.AddSeconds(10);
        while (await AnswersHealthAsync(connection.Port) && DateTime.UtcNow < deadline)
            await Task.Delay(100);
        Assert.False(await AnswersHealthAsync(connection.Port));
    }

    [Fact]
    public async Task KilledAgentIsStartedAgainOnTheSamePort()
    {
        using var controller = new SwarmAgentController();
        var recovered = new TaskCompletionSource();
        controller.RecoveryHandler = () => recovered.TrySetResult();
        var connection = await controller.StartAsync(_applicationRoot, Path.Combine(_root, "state"), CancellationToken.None);
        // Reads the private _process field by reflection so the test can kill the running agent
        // directly.
        var agent = (Process)typeof(SwarmAgentController)
            .GetField("_process", BindingFlags.Instance | BindingFlags.NonPublic)!.GetValue(controller)!;
        agent.Kill();

        // WaitAsync throws TimeoutException if recovery is not signalled within 30 seconds.
        await recovered.Task.WaitAsync(TimeSpan.FromSeconds(30));
        Assert.True(await AnswersHealthAsync(connection.Port));
        controller.Stop();
    }

    [Fact]
    public async Task MissingExecutableIsReported()
    {
        using var controller = new SwarmAgentController();
        await Assert.ThrowsAsync<FileNotFoundException>(() =>
            controller.StartAsync(Path.Combine(_root, "elsewhere"), Path.Combine(_root, "state"), CancellationToken.None));
    }
}
