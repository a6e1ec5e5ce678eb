/*
 * Launches and supervises a local agent process that is reached over loopback. StartAsync records
 * the paths and a random token, then LaunchAsync starts the executable with a cleared environment,
 * sends the token on standard input and checks a one-line JSON readiness handshake before it
 * publishes the port, the shared token and the member session. A generation counter guarded by
 * _gate lets each launch, exit monitor and restart loop see that a Stop or a newer launch has
 * replaced it. When a child that owns the runtime exits unexpectedly, a restart loop relaunches it
 * on the same port, while a health loop keeps probing /health. Stop sends a product-release
 * request and then closes input and disposes the process.
 */
using System.Diagnostics;
using System.Globalization;
using System.Net.Http;
using System.Security.AccessControl;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using SyriVio.Common.Windows;

namespace SyriVio.Windows;

internal sealed partial class SwarmAgentController : IDisposable
{
	/// <summary>
	/// Caps the handshake line read from standard output, and also sets the size of the buffer that
	/// drains the output streams.
	/// </summary>
	const int MaximumHandshakeCharacters = 4096;
	/// <summary>
	/// Limits relaunch attempts; both StartAsync and a successful relaunch set the count back to
	/// zero.
	/// </summary>
	const int MaximumRestartAttempts = 5;

	/// <summary>
	/// Guards the mutable fields below; no await runs while it is held, so each lock block is short
	/// and synchronous.
	/// </summary>
	readonly object _gate;
	/// <summary>
	/// Serves both the health probes and the release request; proxies are bypassed so loopback
	/// calls go straight to the agent, and each probe is capped at two seconds.
	/// </summary>
	readonly HttpClient _healthClient;
	Process? _process;
	StreamWriter? _input;
	string? _executable;
	string? _database;
	string? _sharedRoot;
	string? _catalog;
	string? _catalogPublisher;
	string? _contentBindingManifest;
	/// <summary>
	/// Before a launch this holds a random value, built from 32 bytes, that is written to the
	/// child's standard input. After a valid handshake it holds the token read from the shared
	/// root. Empty means not started or stopped.
	/// </summary>
	string _token;
	string _releaseSession;
	int _port;
	/// <summary>
	/// Each launch and each Stop increments this; asynchronous work captures it and drops its
	/// result once the value no longer matches.
	/// </summary>
	int _generation;
	int _restartAttempts;
	bool _restartLoopRunning;
	bool _healthLoopRunning;
	/// <summary>
	/// Set from the handshake's Owner flag, which is only accepted when the reported process is
	/// this child. Only an owned child's exit triggers a restart.
	/// </summary>
	bool _ownsRuntime;
	bool _stopping;

	/// <summary>
	/// Called only after a relaunch on a fixed port succeeds, never after the first start.
	/// </summary>
	internal Action? RecoveryHandler { get; set; }

	public SwarmAgentController()
	{
		_gate = new object();
		_healthClient = new HttpClient(new SocketsHttpHandler
			{
				UseProxy = false
			})
			{
				Timeout = TimeSpan.FromSeconds(2)
			};
		_token = string.Empty;
		_releaseSession = string.Empty;
	}

	internal async Task<SwarmAgentConnection> StartAsync(
		string applicationRoot,
		string stateDirectory,
		CancellationToken cancellationToken)
	{
		lock (_gate)
		{
			// The token check also refuses a start that is still launching, because _process is
			// set only after the child has started.
			if (_process is not null || _token.Length != 0)
				throw new InvalidOperationException(AppLocalization.Get("native-windows.swarm-agent-controller-cs.6471304e9275520e", "The Swarm Agent is already running."));
			_stopping = false;
			_restartAttempts = 0;
			_restartLoopRunning = false;
		}
		var executable = Path.GetFullPath(Path.Combine(applicationRoot, "runtime", "syrivio-swarm-agent.exe"));
		if (!File.Exists(executable))
			throw new FileNotFoundException(AppLocalization.Get("native-windows.swarm-agent-controller-cs.928037109d4724c9", "SyriVio AI is missing its Swarm Agent."), executable);
		var sharedRoot = PrepareSharedRoot();
		var database = Path.Combine(sharedRoot, "state-v1", "agent-state.db");
		lock (_gate)
		{
			_executable = executable;
			_database = database;
			_sharedRoot = sharedRoot;
			_catalog = Path.Combine(stateDirectory, "catalog");
			_catalogPublisher = Path.Combine(
				applicationRoot,
				"runtime",
				"syrivio-service.exe");
			_contentBindingManifest = Path.Combine(
				applicationRoot,
				"runtime",
				"syrivio-ai-content-binding.json");
			_token = HostUtilities.Hex(
				RandomNumberGenerator.GetBytes(32));
		}
		try
		{
			return await LaunchAsync(null, cancellationToken).ConfigureAwait(false);
		}
		catch
		{
			// Stop clears the paths and the token, so a later StartAsync passes the
			// already-running check.
			Stop();
			throw;
		}
	}

	async Task<SwarmAgentConnection> LaunchAsync(int? requestedPort, CancellationToken cancellationToken)
	{
		string executable;
		string database;
		string sharedRoot;
		string catalog;
		string catalogPublisher;
		string contentBindingManifest;
		string token;
		int generation;
		// Copies the fields under the lock and claims a new generation, so a concurrent Stop or
		// newer launch can be detected at each later checkpoint.
		lock (_gate)
		{
			if (_stopping)
				throw new OperationCanceledException(AppLocalization.Get("native-windows.swarm-agent-controller-cs.1cafbebb6e7b4fb8", "The Swarm Agent is stopping."));
			executable = _executable ?? throw new InvalidOperationException(AppLocalization.Get("native-windows.swarm-agent-controller-cs.e82a830ec68e0468", "The Swarm Agent executable is unavailable."));
			database = _database ?? throw new InvalidOperationException(AppLocalization.Get("native-windows.swarm-agent-controller-cs.5db05a32a98a5a3c", "The Swarm Agent state is unavailable."));
			sharedRoot = _sharedRoot ?? throw new InvalidOperationException(AppLocalization.Get("native-windows.swarm-agent-controller-cs.687a0f7ad58c5748", "The shared Swarm Agent root is unavailable."));
			catalog = _catalog ?? throw new InvalidOperationException(AppLocalization.Get("native-windows.swarm-agent-controller-cs.1e5e31fc43bc7cbc", "The SyriVio AI catalog is unavailable."));
			catalogPublisher = _catalogPublisher ?? throw new InvalidOperationException(AppLocalization.Get("native-windows.swarm-agent-controller-cs.b28ebe79e68914a4", "The SyriVio AI catalog publisher is unavailable."));
			contentBindingManifest = _contentBindingManifest ?? throw new InvalidOperationException(AppLocalization.Get("native-windows.swarm-agent-controller-cs.2b46fe93867eab86", "The SyriVio AI content binding is unavailable."));
			token = _token;
			generation = ++_generation;
		}
		var starter = new ProcessStartInfo
		{
			FileName = executable,
			UseShellExecute = false,
			RedirectStandardInput = true,
			RedirectStandardOutput = true,
			RedirectStandardError = true,
			CreateNoWindow = true,
			WorkingDirectory = Path.GetDirectoryName(Path.GetDirectoryName(executable))
				?? throw new InvalidOperationException(AppLocalization.Get("native-windows.swarm-agent-controller-cs.45d598fa3b752a80", "The Swarm Agent installation root is unavailable.")),
		};
		starter.ArgumentList.Add("--state-database");
		starter.ArgumentList.Add(database);
		starter.ArgumentList.Add("--shared-root");
		starter.ArgumentList.Add(sharedRoot);
		starter.ArgumentList.Add("--catalog");
		starter.ArgumentList.Add(catalog);
		starter.ArgumentList.Add("--catalog-publisher");
		starter.ArgumentList.Add(catalogPublisher);
		starter.ArgumentList.Add("--content-binding-manifest");
		starter.ArgumentList.Add(contentBindingManifest);
		starter.ArgumentList.Add("--app-version");
		starter.ArgumentList.Add(HostUtilities.CurrentVersion);
		starter.ArgumentList.Add("--app-build");
		starter.ArgumentList.Add(HostUtilities.CurrentBuild.ToString(CultureInfo.InvariantCulture));
		starter.ArgumentList.Add("--product-namespace");
		starter.ArgumentList.Add("ai");
		// Relaunches pass the previous port so the endpoint stays the same; the first start passes
		// none and takes the port from the handshake.
		if (requestedPort is int fixedPort)
		{
			starter.ArgumentList.Add("--port");
			starter.ArgumentList.Add(fixedPort.ToString(CultureInfo.InvariantCulture));
		}
		var systemRoot = Environment.GetFolderPath(Environment.SpecialFolder.Windows);
		// Clearing removes every inherited variable, so the child sees only the three set below.
		starter.Environment.Clear();
		starter.Environment["PATH"] = Path.Combine(systemRoot, "System32");
		starter.Environment["SystemRoot"] = systemRoot;
		starter.Environment["LOCALAPPDATA"] = LocalApplicationDataRoot();
		var process = new Process
		{
			StartInfo = starter,
			EnableRaisingEvents = true
		};
		StreamWriter? input = null;
		try
		{
			if (!process.Start())
				throw new InvalidOperationException(AppLocalization.Get("native-windows.swarm-agent-controller-cs.783ca918cd9dbdbd", "The Swarm Agent could not be started."));
			input = process.StandardInput;
			input.NewLine = "\n";
			lock (_gate)
			{
				// Publishes the process only if no Stop or newer launch happened while it started;
				// otherwise the catch terminates it.
				if (_stopping || generation != _generation)
					throw new OperationCanceledException(AppLocalization.Get("native-windows.swarm-agent-controller-cs.3b2abe6fdad0f8ec", "The Swarm Agent launch was superseded."));
				_process = process;
				_input = input;
			}
			// Standard error is read continuously so the child is not blocked by a full pipe.
			_ = DrainAsync(process.StandardError);
			await input.WriteLineAsync(token).ConfigureAwait(false);
			await input.FlushAsync(cancellationToken).ConfigureAwait(false);
			// The read itself gets no token; WaitAsync abandons it after five seconds or on
			// cancellation, and the catch then terminates the child.
			var ready = await ReadHandshakeLineAsync(
				process.StandardOutput,
				CancellationToken.None)
				.WaitAsync(TimeSpan.FromSeconds(5), cancellationToken)
				.ConfigureAwait(false);
			var handshake = JsonSerializer.Deserialize<SwarmAgentHandshake>(
				ready,
				HostUtilities.Json);
			// Accepts only an exact match: loopback host, a port from 1 to 65535, a launcher id
			// equal to this child's id, Owner true exactly when the reported process is this
			// child, and a 64-character lowercase hex member session. On a relaunch the requested
			// port is also required, but only when this child owns the runtime.
			if (handshake is null
				|| handshake.Format != "syrivio-swarm-agent-ready"
				|| handshake.Version != 2
				|| handshake.Protocol != 2
				|| handshake.Host != "127.0.0.1"
				|| handshake.Port is <= 0 or > 65535
				|| handshake.ProcessId <= 0
				|| handshake.LauncherProcessId != process.Id
				|| handshake.Owner != (handshake.ProcessId == process.Id)
				|| handshake.MemberSession.Length != 64
				|| handshake.MemberSession.Any(character =>
					(character < '0' || character > '9')
					&& (character < 'a' || character > 'f'))
				|| requestedPort is int expectedPort
					&& handshake.Owner
					&& handshake.Port != expectedPort)
			{
				throw new InvalidDataException(AppLocalization.Get("native-windows.swarm-agent-controller-cs.094d8c6c77e5357b", "The Swarm Agent returned an invalid readiness handshake."));
			}
			lock (_gate)
			{
				// Checked again because the handshake await gave Stop or another launch time to
				// run.
				if (_stopping
					|| generation != _generation
					|| !ReferenceEquals(_process, process))
				{
					throw new OperationCanceledException(AppLocalization.Get("native-windows.swarm-agent-controller-cs.80bf304ff14c0111", "The Swarm Agent launch was superseded."));
				}
				_port = handshake.Port;
				// The shared file's token replaces the launch token. If the file is invalid, the
				// exception reaches the catch and the child is terminated.
				_token = ReadSharedToken(sharedRoot);
				_releaseSession = handshake.MemberSession;
				_ownsRuntime = handshake.Owner;
			}
			// Standard output is drained only after the handshake, which must read it first.
			_ = DrainAsync(process.StandardOutput);
			_ = MonitorExitAsync(process, generation);
			StartHealthLoop();
			var connection = new SwarmAgentConnection(
				$"http://127.0.0.1:{handshake.Port}",
				_token,
				handshake.MemberSession,
				handshake.Port,
				Path.Combine(sharedRoot, "state-v1", "agent-state.models"));
			if (requestedPort is not null)
				RecoveryHandler?.Invoke();
			return connection;
		}
		catch
		{
			// Clears the fields only if they still hold this process, because a newer launch may
			// already have replaced them.
			lock (_gate)
			{
				if (ReferenceEquals(_process, process))
				{
					_process = null;
					_input = null;
				}
			}
			TerminateProcess(process, input);
			throw;
		}
	}

	/// <summary>
	/// The InvalidOperationException from WaitForExitAsync is ignored so cleanup still runs. Only
	/// the current generation's process clears the shared fields and may schedule a restart; a
	/// stale monitor just disposes its own process.
	/// </summary>
	async Task MonitorExitAsync(Process process, int generation)
	{
		try
		{
			await process.WaitForExitAsync().ConfigureAwait(false);
		}
		catch (InvalidOperationException)
		{
		}
		StreamWriter? input = null;
		var restart = false;
		lock (_gate)
		{
			if (generation == _generation && ReferenceEquals(_process, process))
			{
				input = _input;
				_process = null;
				_input = null;
				restart = !_stopping && _ownsRuntime;
				_ownsRuntime = false;
			}
		}
		input?.Dispose();
		process.Dispose();
		if (restart)
			ScheduleRestart();
	}

	void ScheduleRestart()
	{
		// Schedules nothing during a stop, while a restart loop already runs, when no port is
		// known, or after the attempt limit.
		lock (_gate)
		{
			if (_stopping
				|| _restartLoopRunning
				|| _port <= 0
				|| _restartAttempts >= MaximumRestartAttempts)
			{
				return;
			}
			_restartLoopRunning = true;
		}
		_ = Task.Run(RestartLoopAsync);
	}

	async Task RestartLoopAsync()
	{
		while (true)
		{
			int attempt;
			int port;
			int generation;
			lock (_gate)
			{
				if (_stopping || _port <= 0 || _restartAttempts >= MaximumRestartAttempts)
				{
					_restartLoopRunning = false;
					return;
				}
				attempt = ++_restartAttempts;
				port = _port;
				generation = _generation;
			}
			// Backoff by attempt: the first waits one second, the second two, the third to fifth
			// three each.
			await Task.Delay(TimeSpan.FromSeconds(Math.Min(attempt, 3)))
				.ConfigureAwait(false);
			lock (_gate)
			{
				// A Stop, even one followed by a new start, changes the generation.
				if (_stopping || generation != _generation)
				{
					_restartLoopRunning = false;
					return;
				}
			}
			try
			{
				// A failed relaunch is swallowed and the loop tries again until the attempt limit
				// stops it; a success resets the count.
				await LaunchAsync(port, CancellationToken.None).ConfigureAwait(false);
				lock (_gate)
				{
					_restartLoopRunning = false;
					_restartAttempts = 0;
				}
				return;
			}
			catch
			{
			}
		}
	}

	void StartHealthLoop()
	{
		lock (_gate)
		{
			if (_stopping || _healthLoopRunning)
				return;
			_healthLoopRunning = true;
		}
		_ = Task.Run(HealthLoopAsync);
	}

	/// <summary>
	/// Sends a GET every probe interval while a port is set; results and errors are ignored. The
	/// loop ends once Stop sets _stopping or zeroes the port.
	/// </summary>
	async Task HealthLoopAsync()
	{
		while (true)
		{
			int port;
			lock (_gate)
			{
				if (_stopping || _port <= 0)
				{
					_healthLoopRunning = false;
					return;
				}
				port = _port;
			}
			try
			{
				using var probe = new HttpRequestMessage(HttpMethod.Get,
					$"http://127.0.0.1:{port}/health");
				using var response = await _healthClient.SendAsync(
					probe,
					HttpCompletionOption.ResponseHeadersRead)
					.ConfigureAwait(false);
			}
			catch
			{
			}
			await Task.Delay(TimeSpan.FromMilliseconds(
					ProductStateHealthPolicy.ProbeIntervalMilliseconds))
				.ConfigureAwait(false);
		}
	}

	internal static string ConnectionDocument(SwarmAgentConnection? connection)
	{
		// With no connection this returns the unavailable document at version 1. Otherwise it
		// returns version 2 with the endpoint, session token and member session, with keys written
		// in alphabetical order.
		return connection is null
			? "{\"available\":false,\"format\":\"syrivio-swarm-connection\",\"version\":1}"
			: "{\"app_build\":" + HostUtilities.CurrentBuild.ToString(CultureInfo.InvariantCulture) + ",\"app_version\":\"" + HostUtilities.CurrentVersion +
				"\",\"available\":true,\"channel\":\"lite\",\"endpoint\":\"http://127.0.0.1:" +
				connection.Port.ToString(CultureInfo.InvariantCulture) +
				"\",\"format\":\"syrivio-swarm-connection\",\"member_session\":\"" +
				connection.MemberSession +
				"\",\"platform\":\"windows-x64\",\"product\":\"ai\",\"protocol\":2,\"session_token\":\"" + connection.SessionToken +
				"\",\"version\":2}";
	}

	static string LocalApplicationDataRoot()
	{
		var root = Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData);
		// An empty result means the folder could not be resolved, so the check and the child's
		// LOCALAPPDATA would be meaningless.
		if (root.Length == 0)
			throw new InvalidOperationException(AppLocalization.Get("native-windows.swarm-agent-controller-cs.2aae89b389bb3e99", "The shared Swarm Agent root is unavailable."));
		RejectReparsePoint(root);
		return root;
	}

	static string PrepareSharedRoot()
	{
		// The directory is not created here; the reparse check applies only when it already
		// exists.
		var root = Path.Combine(LocalApplicationDataRoot(), "SyriVio", "Common T2T", "v1");
		if (Directory.Exists(root))
			RejectReparsePoint(root);
		return root;
	}

	static string ReadSharedToken(string root)
	{
		var document = PrivateState.ReadText(
			Path.Combine(root, "ipc-token"),
			65,
			createIfMissing: false);
		// Requires exactly 65 characters: 64 lowercase hex characters followed by "\n". The
		// returned token drops the newline.
		if (document.Length != 65
			|| document[64] != '\n'
			|| document[..64].Any(character =>
				!char.IsAsciiDigit(character)
				&& (character < 'a' || character > 'f')))
		{
			throw new InvalidDataException(AppLocalization.Get("native-windows.swarm-agent-controller-cs.3a8c87912d906f4d", "The shared Swarm Agent token is invalid."));
		}
		return document[..64];
	}

	static void RejectReparsePoint(string path)
	{
		if ((File.GetAttributes(path) & FileAttributes.ReparsePoint) != 0)
			throw new UnauthorizedAccessException(AppLocalization.Get("native-windows.swarm-agent-controller-cs.063e62a2cb4ff0d8", "The Swarm Agent state path is unsafe."));
	}

	static async Task<string> ReadHandshakeLineAsync(StreamReader reader, CancellationToken cancellationToken)
	{
		var line = new StringBuilder(512);
		var character = new char[1];
		// Reads one character at a time so it stops exactly at the first newline and leaves the
		// rest in the reader for DrainAsync. It throws after 4097 characters without a newline or
		// if the stream ends first; a trailing '\r' would stay in the line.
		while (line.Length <= MaximumHandshakeCharacters
			&& await reader.ReadAsync(character, cancellationToken)
				.ConfigureAwait(false) != 0)
		{
			if (character[0] == '\n')
				return line.ToString();

			line.Append(character[0]);
		}
		throw new InvalidDataException(AppLocalization.Get("native-windows.swarm-agent-controller-cs.18a82eed9fb2eb18", "The Swarm Agent returned an invalid readiness handshake."));
	}

	static async Task DrainAsync(StreamReader reader)
	{
		try
		{
			var scratch = new char[MaximumHandshakeCharacters];
			// Discards everything until end of stream. Errors from a stream closed during disposal
			// are swallowed.
			while (await reader.ReadAsync(scratch).ConfigureAwait(false) > 0)
			{
			}
		}
		catch (Exception exception) when (exception is IOException or InvalidOperationException)
		{
		}
	}

	/// <summary>
	/// Closes input and disposes the handle without waiting for the process or killing it; Stop
	/// uses this path.
	/// </summary>
	static void DetachProcess(Process? process, StreamWriter? input)
	{
		try
		{
			input?.Close();
		}
		catch (ObjectDisposedException)
		{
		}
		process?.Dispose();
	}

	/// <summary>
	/// After input is closed the child gets three seconds to exit, then its whole process tree is
	/// killed with a further two-second wait.
	/// </summary>
	static void TerminateProcess(Process? process, StreamWriter? input)
	{
		try
		{
			input?.Close();
		}
		catch (ObjectDisposedException)
		{
		}
		if (process is not null)
		{
			try
			{
				if (!process.HasExited && !process.WaitForExit(3000))
				{
					process.Kill(entireProcessTree: true);
					process.WaitForExit(2000);
				}
			}
			catch (InvalidOperationException)
			{
			}
		}
		process?.Dispose();
	}
	internal void Stop()
	{
		Process? process;
		StreamWriter? input;
		int port;
		string token;
		string releaseSession;
		// Marks stopping and increments the generation, so in-flight launches, monitors and
		// restart loops drop their work, then clears all state. The blocking release call and the
		// detach run after the lock is released.
		lock (_gate)
		{
			_stopping = true;
			_generation++;
			process = _process;
			input = _input;
			port = _port;
			token = _token;
			releaseSession = _releaseSession;
			_process = null;
			_input = null;
			_executable = null;
			_database = null;
			_sharedRoot = null;
			_catalog = null;
			_catalogPublisher = null;
			_contentBindingManifest = null;
			_token = string.Empty;
			_releaseSession = string.Empty;
			_port = 0;
			// Resetting these flags lets a later StartAsync start new loops.
			_restartLoopRunning = false;
			_healthLoopRunning = false;
			_ownsRuntime = false;
		}
		ReleaseProduct(port, token, releaseSession);
		DetachProcess(process, input);
	}

	void ReleaseProduct(int port, string token, string releaseSession)
	{
		// Skipped when no port, token or member session is known, such as after a failed start or
		// a second Stop.
		if (port <= 0 || token.Length == 0 || releaseSession.Length == 0)
			return;
		try
		{
			using var request = new HttpRequestMessage(
				HttpMethod.Post,
				$"http://127.0.0.1:{port}/swarm/v2/products/release");
			request.Headers.Add("X-SyriVio-Swarm-Session", token);
			request.Headers.Add("X-SyriVio-Member-Session", releaseSession);
			request.Content = new ByteArrayContent(
				Encoding.UTF8.GetBytes(
					"{\"format\":\"syrivio-swarm-product-release\",\"product\":\"ai\",\"version\":1}\n"));
			request.Content.Headers.ContentType = new("application/json");
			using var timeout = new CancellationTokenSource(TimeSpan.FromSeconds(2));
			// A synchronous send capped at two seconds. The response status is not inspected, and
			// transport failures or timeouts are ignored.
			using var response = _healthClient.Send(
				request,
				HttpCompletionOption.ResponseHeadersRead,
				timeout.Token);
		}
		catch (Exception exception) when (
			exception is HttpRequestException
			or IOException
			or OperationCanceledException)
		{
		}
	}

	public void Dispose()
	{
		// Stop runs before the client is disposed, because the release request is sent through
		// _healthClient.
		Stop();
		_healthClient.Dispose();
		GC.SuppressFinalize(this);
	}
}
