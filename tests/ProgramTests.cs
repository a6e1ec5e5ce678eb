using System.IO.Pipes;
using System.Reflection;

namespace SyriVio.Windows.Tests;

public class ProgramTests
{
    private const string Challenge = "abcdefghijklmnopqrstuvwxyz012345-_";
    private const string Link =
        "syrivio://league/join?challenge_id=0f8fad5b-d9cb-469f-a165-70867728950e&challenge=" + Challenge + "&period=D-20261214T000000Z";

    private static object? Call(string name, object arguments) =>
        typeof(Program).GetMethod(name, BindingFlags.Static | BindingFlags.NonPublic)!.Invoke(null, [arguments]);

    private static NamedPipeServerStream Listen() =>
        new("ai.syrivio.local.league.v1", PipeDirection.In, 1, PipeTransmissionMode.Byte, PipeOptions.Asynchronous);

    [Fact]
    public async Task SecondLaunchHandsTheLinkToTheRunningCopy()
    {
        await using var server = Listen();
        var connected = server.WaitForConnectionAsync();
        var exitCode = typeof(Program).Assembly.EntryPoint!.Invoke(null, [new[] { Link }]);
        Assert.Equal(0, exitCode);
        await connected.WaitAsync(TimeSpan.FromSeconds(5));
        using var reader = new StreamReader(server);
        Assert.Equal(Link, await reader.ReadLineAsync());
    }

    [Theory]
    [InlineData("syrivio://league/join?challenge_id=0f8fad5b-d9cb-469f-a165-70867728950e&challenge=short&period=D-20261214T000000Z")]
    [InlineData("syrivio://league/join?challenge_id=0f8fad5b-d9cb-469f-a165-70867728950e&challenge=" + Challenge + "&period=M-20261214T000000Z")]
    [InlineData(Link + "&period=D-20261214T000000Z")]
    public async Task MalformedLinkIsNotForwarded(string link)
    {
        await using var server = Listen();
        var connected = server.WaitForConnectionAsync();
        Assert.Equal(false, Call("ForwardLeagueJoin", new[] { link }));
        await Task.Delay(200);
        Assert.False(connected.IsCompleted);
    }

    [Fact]
    public void RestartParentAcceptsOnlyAnotherProcess()
    {
        Assert.Equal(4242, Call("RestartParent", new[] { "--restart-after", "4242" }));
        Assert.Null(Call("RestartParent", new[] { "--restart-after", Environment.ProcessId.ToString() }));
        Assert.Null(Call("RestartParent", new[] { "--restart-after", "4242", "extra" }));
        Assert.Null(Call("RestartParent", new[] { "--restart-after", "0" }));
    }
}
