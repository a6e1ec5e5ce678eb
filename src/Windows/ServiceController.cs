/*
 * Launches and supervises a local helper service process, and talks to a remote licensing service
 * on its behalf. StartAsync makes up to two calls to StartAttemptAsync. Each attempt starts the
 * swarm agent and launches the service executable with a trimmed environment. It passes a fresh
 * session token over standard input, reads a JSON handshake that names a loopback port, then polls
 * the health and overview endpoints until the service is usable. Later local requests reuse Token
 * and BaseUri, while trial, referral and prize claims go to the licensing service signed by
 * InstallationProofHeaders and end in StoreLicenseDocumentAsync. Stop clears all process state; it
 * runs after any failed attempt and from Dispose.
 */
using System.Buffers.Binary;
using System.Diagnostics;
using System.Globalization;
using System.Net;
using System.Net.Http.Headers;
using System.Net.Http.Json;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using SyriVio.Common.Windows;
using Application = System.Windows.Forms.Application;

namespace SyriVio.Windows;

internal sealed partial class ServiceController : IDisposable {
	/// <summary>
	/// A handshake timeout on the first attempt starts one retry. A timeout on the second attempt
	/// propagates to the caller.
	/// </summary>
	private const int MaximumStartupAttempts = 2;
	private const string BuildPublishedAt = "2026-11-11T18:34:05Z";
	/// <summary>
	/// Bounds the wait for the service's first line on standard output, measured from when the read
	/// begins.
	/// </summary>
	private static readonly TimeSpan ServiceHandshakeTimeout = TimeSpan.FromSeconds(120);
	private static readonly Uri LicensingBaseUri = new("https://licensing.product.example/");
	/// <summary>
	/// Passed as the additional entropy to ProtectedData in both SaveActivationCodeAsync and
	/// PendingActivationCode. Changing it makes any stored activation code unreadable, and
	/// PendingActivationCode then returns null.
	/// </summary>
	private static readonly byte[] ActivationEntropy = HostUtilities.Utf8("syrivio-windows-activation-v1");

	/// <summary>
	/// Adds the product identity headers only to HTTPS requests for the licensing host on its
	/// default port with no user info. Any other destination leaves the request untouched.
	/// </summary>
	internal static void ApplyProductServiceIdentity(HttpRequestMessage request) {
		Uri? destination = request.RequestUri;
		if (destination is null
			|| destination.Scheme != Uri.UriSchemeHttps
			|| destination.IdnHost != LicensingBaseUri.IdnHost
			|| !destination.IsDefaultPort
			|| destination.UserInfo.Length != 0)
			return;
		// Each header is removed before it is added, so calling this twice on the same request
		// leaves one copy of each header rather than two.
		request.Headers.Remove("X-SyriVio-Product-Namespace");
		request.Headers.Add("X-SyriVio-Product-Namespace", "ai");
		request.Headers.Remove("X-SyriVio-Product-Audience");
		request.Headers.Add("X-SyriVio-Product-Audience", "syrivio-ai");
		request.Headers.Remove("X-SyriVio-Component-Version");
		request.Headers.Add("X-SyriVio-Component-Version", "1.0.0");
	}

	private readonly HttpClient localClient = new(new HttpClientHandler {
		AllowAutoRedirect = false,
		UseProxy = false,
		CheckCertificateRevocationList = true
	});
	/// <summary>
	/// Carries every licensing call. It has the same handler settings as the local client but is
	/// kept as a separate instance.
	/// </summary>
	private readonly HttpClient _internetClient = new(new HttpClientHandler {
		AllowAutoRedirect = false,
		UseProxy = false,
		CheckCertificateRevocationList = true
	});
	/// <summary>
	/// process and job are written under processGate in StartAttemptAsync and cleared under it in
	/// Stop.
	/// </summary>
	private Process? process;
	private ProcessJob? job;
	private readonly object processGate = new();
	/// <summary>
	/// Keeps the standard-error drain task started for the current process. The standard-output
	/// drain is not kept.
	/// </summary>
	private Task? errorDrain;
	private readonly SwarmAgentController swarm = new();

	/// <summary>
	/// A new value is set on every start attempt and cleared by Stop. Local requests send it as
	/// X-SyriVio-Session.
	/// </summary>
	internal string Token { get; private set; } = string.Empty;
	/// <summary>
	/// Set from the handshake port and cleared by Stop. RegisterFolderAsync and the shutdown
	/// request treat null as "no running service".
	/// </summary>
	internal Uri? BaseUri { get; private set; }
	/// <summary>
	/// Set during start and not cleared by Stop. Denial records, proof signatures and request
	/// bodies all depend on it, so calls made before a start use an empty value.
	/// </summary>
	internal string InstallationId { get; private set; } = string.Empty;
	/// <summary>
	/// Resolved once at construction. The constructor therefore throws when the local application
	/// data folder is unavailable.
	/// </summary>
	internal string StateDirectory { get; } = CreateStateDirectory();

	/// <summary>
	/// Records a trial denial only for a body of 1 to 4096 bytes that is a JSON object with exactly
	/// one string property "error". The error must be one of the two recognised codes; any other
	/// body is ignored without error.
	/// </summary>
	private async Task RememberTrialDenialAsync(byte[] response) {
		if (response.Length is 0 or > 4096)
			return;
		string? error;
		try {
			using JsonDocument document = JsonDocument.Parse(response);
			JsonElement root = document.RootElement;
			if (root.ValueKind != JsonValueKind.Object
				|| root.EnumerateObject().Count() != 1
				|| !root.TryGetProperty("error", out JsonElement errorValue)
				|| errorValue.ValueKind != JsonValueKind.String)
				return;
			error = errorValue.GetString();
		}
		catch (JsonException) { return; }
		if (error is not ("trial_already_used" or "trial_not_available")) return;
		// Writes three properties, which is the exact count TrialPreviouslyDenied requires when it
		// reads the record back.
		byte[] value = JsonSerializer.SerializeToUtf8Bytes(new {
			format = "syrivio-ai-trial-denial-v1",
			installation_id = InstallationId,
			error
		});
		await HostUtilities.AtomicWriteAsync(Path.Combine(StateDirectory, "trial-denial.v1.json"), value)
			.ConfigureAwait(false);
	}
	/// <summary>
	/// True only for the record RememberTrialDenialAsync writes for this installation. A missing,
	/// unreadable or malformed record counts as no denial.
	/// </summary>
	internal bool TrialPreviouslyDenied() {
		try {
			using JsonDocument document = JsonDocument.Parse(
				PrivateState.ReadBytes(Path.Combine(StateDirectory, "trial-denial.v1.json"), 4096, true));
			JsonElement root = document.RootElement;
			// EnumerateObject on a root that is not an object throws InvalidOperationException,
			// and GetProperty on a missing name throws KeyNotFoundException. Both are caught below
			// and give false.
			return root.EnumerateObject().Count() == 3
				&& root.GetProperty("format").GetString() == "syrivio-ai-trial-denial-v1"
				&& root.GetProperty("installation_id").GetString() == InstallationId
				&& root.GetProperty("error").GetString() is "trial_already_used" or "trial_not_available";
		}
		catch (Exception error) when (error is IOException or UnauthorizedAccessException or JsonException
			or InvalidOperationException or KeyNotFoundException) { return false; }
	}
	/// <summary>
	/// A trial can start only when no denial record exists and either no license file exists or the
	/// stored license has the one accepted key_id.
	/// </summary>
	internal bool TrialAutoStartEligible {
		get {
			if (TrialPreviouslyDenied()) return false;
			// The same file name is passed to the service as --license-file and is written by
			// StoreLicenseDocumentAsync.
			string path = Path.Combine(StateDirectory, "license.tensorlicense");
			try {
				byte[] response = PrivateState.ReadBytes(path, 65_536, true);
				if (response.Length == 0 || response.Length > 65_536) return false;
				using JsonDocument document = JsonDocument.Parse(response);
				return document.RootElement.TryGetProperty("key_id", out JsonElement keyId)
					&& keyId.GetString() == "ta-license-test-rsa-2026-01";
			}
			catch (FileNotFoundException) { return true; }
			catch (Exception error) when (error is IOException or UnauthorizedAccessException or JsonException) { return false; }
		}
	}
	/// <summary>
	/// A missing marker means not installed. A marker with any content other than "installed\n"
	/// throws instead of returning false.
	/// </summary>
	internal bool LeaguePrizeInstalled {
		get {
			try {
				string text = PrivateState.ReadText(
					Path.Combine(StateDirectory, "league-prize-installed"),
					64,
					true);
				if (text != "installed\n")
					throw new PrivateStateCorruptException(
						);
				return true;
			}
			catch (FileNotFoundException) {
				return false;
			}
		}
	}

	/// <summary>
	/// Write-only pass-through, so the handler lives on the swarm controller.
	/// </summary>
	internal Action? SwarmRecoveryHandler
		{ set => swarm.RecoveryHandler = value; }

	/// <summary>
	/// Only one service may be tracked at a time. Stop, which runs after every failed attempt,
	/// clears process so a later call can start again.
	/// </summary>
	internal async Task<Uri> StartAsync(CancellationToken cancellationToken) {
		if (process is not null)
			throw new InvalidOperationException(
				AppLocalization.Get(
					"native-windows.service-controller-cs.c3a3607b49a2f8bd",
					"The private service is already running."));
		for (
			int attempt = 1;
			attempt <= MaximumStartupAttempts;
			++attempt) {
			try {
				return await StartAttemptAsync(cancellationToken)
					.ConfigureAwait(false);
			}
			catch (TimeoutException) when (
				attempt
				< MaximumStartupAttempts
				&& !cancellationToken
					.IsCancellationRequested) {
				StartupTrace.Record(
					StateDirectory,
					"service_handshake_retry_started");
			}
		}
		throw new InvalidOperationException(
			AppLocalization.Get(
				"native-windows.service-controller-cs.d2de65837983f8ba",
				"The private service did not start.")
		);
	}

	private async Task<Uri> StartAttemptAsync(
		CancellationToken cancellationToken) {
		Stopwatch elapsed = Stopwatch.StartNew();
		string root = Path.GetFullPath(
			AppContext.BaseDirectory
		);
		string executable = Path.Combine(
			root,
			"runtime",
			"syrivio-service.exe"
		);
		string uiRoot = Path.Combine(root, "ui");
		// The service executable and ui/index.html are both checked before anything is launched,
		// so a damaged install fails before the token or swarm agent is created.
		if (!File.Exists(executable))
			throw new FileNotFoundException(
				AppLocalization.Get(
					"native-windows.service-controller-cs.4c670e53149695a9",
					"SyriVio AI is missing the desktop service."),
				executable
			);
		if (!File.Exists(Path.Combine(uiRoot, "index.html")))
			throw new FileNotFoundException(
				AppLocalization.Get(
					"native-windows.service-controller-cs.ab5f17dc5333f6af",
					"SyriVio AI is missing the desktop interface."),
				uiRoot
			);
		string ownExecutable = Path.GetFullPath(
			Environment.ProcessPath
			?? throw new InvalidOperationException(
				AppLocalization.Get(
					"native-windows.service-controller-cs.e7946836c5810677",
					"The native host path is unavailable.")
			)
		);
		// A new random token for every attempt. A retry never reuses the token handed to a failed
		// process.
		Token = HostUtilities.Hex(
			RandomNumberGenerator.GetBytes(32)
		);
		string installationId =
			await InstallationIdentifierAsync()
				.ConfigureAwait(false);
		InstallationId = installationId;
		SwarmAgentConnection? swarmConnection = null;
		// A swarm failure other than cancellation by this token is absorbed. The service then
		// starts with a null connection and without SYRIVIO_SWARM_MODEL_ROOT.
		try {
			swarmConnection = await swarm.StartAsync(
				root,
				StateDirectory,
				cancellationToken).ConfigureAwait(false);
		} catch (Exception error) when (error is not OperationCanceledException || !cancellationToken.IsCancellationRequested) {
			swarm.Stop();
		}
		ProcessStartInfo start = new() {
			FileName = executable,
			UseShellExecute = false,
			RedirectStandardInput = true,
			RedirectStandardOutput = true,
			RedirectStandardError = true,
			CreateNoWindow = true,
			WorkingDirectory = root
		};
		start.ArgumentList.Add("--catalog");
		start.ArgumentList.Add(
			Path.Combine(StateDirectory, "catalog"));
		start.ArgumentList.Add("--database");
		start.ArgumentList.Add(
			Path.Combine(StateDirectory, "console.db"));
		start.ArgumentList.Add("--ui-root");
		start.ArgumentList.Add(uiRoot);
		start.ArgumentList.Add("--license-file");
		start.ArgumentList.Add(
			Path.Combine(StateDirectory, "license.tensorlicense"));
		start.ArgumentList.Add("--installation-id");
		start.ArgumentList.Add(InstallationId);
		start.ArgumentList.Add("--device-signer");
		// Passes this host's own executable path as the signer, so the service can call back into
		// this program.
		start.ArgumentList.Add(ownExecutable);
		start.ArgumentList.Add("--build-published-at");
		start.ArgumentList.Add(BuildPublishedAt);
		ConfigureServiceEnvironment(
			start,
			swarmConnection);
		Process started = new() {
			StartInfo = start,
			EnableRaisingEvents = true
		};
		// Any failure from here on, including the handshake timeout, runs Stop before rethrowing.
		// This kills the child and clears the token and address, and the timeout still reaches
		// StartAsync's retry filter.
		try {
			if (!started.Start())
				throw new InvalidOperationException(
					AppLocalization.Get(
						"native-windows.service-controller-cs.889c98116a2a9268",
						"SyriVio AI could not start its private service."));
			// Stored under the lock so that a concurrent Stop sees either no process or both the
			// process and its job.
			lock (processGate) {
				process = started;
				job = new ProcessJob(started);
			}
			StartupTrace.Record(
				StateDirectory,
				"service_process_started",
				elapsed.Elapsed);
			// The service reads two lines from standard input: the token, then the swarm
			// connection document. Closing the stream afterwards signals that no more input
			// follows.
			await started.StandardInput.WriteLineAsync(Token)
				.ConfigureAwait(false);
			await started.StandardInput.WriteLineAsync(SwarmAgentController.ConnectionDocument(swarmConnection))
				.ConfigureAwait(false);
			started.StandardInput.Close();
			// Standard error is read continuously from this point so its output never goes unread
			// during the handshake and later.
			errorDrain = DrainAsync(started.StandardError);
			// The read is abandoned after 120 seconds with a TimeoutException, or at cancellation.
			// A line longer than 16,384 characters is rejected even if it is valid JSON.
			string? handshake = await started.StandardOutput.ReadLineAsync()
				.WaitAsync(ServiceHandshakeTimeout, cancellationToken)
				.ConfigureAwait(false);
			if (handshake is null || handshake.Length > 16_384)
				throw new
					 InvalidDataException(
						AppLocalization.Get(
							"native-windows.service-controller-cs.8d5d456b78ac92b7",
							"The private service returned an invalid handshake."));
			ServiceHandshake? value = JsonSerializer.Deserialize<ServiceHandshake>(
				handshake,
				HostUtilities.Json);
			if (value is null
				|| value.Format != "syrivio-desktop-service"
				|| value.Version != 1
				|| value.Host != "127.0.0.1"
				|| value.Port is <= 0 or > 65535
				|| value.ProcessId != started.Id)
				throw new
					 InvalidDataException(
						AppLocalization.Get(
							"native-windows.service-controller-cs.b5333c7072b3e053",
							"The private service returned an invalid handshake."));
			StartupTrace.Record(
				StateDirectory,
				"service_handshake_ready",
				elapsed.Elapsed);
			// Once the handshake is read, the rest of standard output is consumed and discarded.
			_ = DrainAsync(started.StandardOutput);
			BaseUri = new Uri(
				"http://127.0.0.1:" + value.Port + "/");
			// The health check comes first, then the overview poll. Each has its own budget of up
			// to 80 tries.
			await WaitUntilReadyAsync(
					started,
					cancellationToken)
				.ConfigureAwait(false);
			await WaitUntilInitialStateReadyAsync(
					started,
					cancellationToken)
				.ConfigureAwait(false);
			StartupTrace.Record(
				StateDirectory,
				"service_initial_state_ready",
				elapsed.Elapsed);
			return BaseUri;
		}
		catch {
			Stop();
			throw;
		}
	}

	/// <summary>
	/// Asks the running service to authorize a folder. It needs BaseUri and sends the session
	/// token, and accepts a response body of 1 to 16,384 bytes that deserializes to a non-null
	/// FolderSelection.
	/// </summary>
	internal async Task<FolderSelection> RegisterFolderAsync(string folder, CancellationToken cancellationToken) {
		Uri baseUri = BaseUri ?? throw new InvalidOperationException(
			AppLocalization.Get(
				"native-windows.service-controller-cs.db5fe23edc3ad2a7",
				"The private service is unavailable."));
		using HttpRequestMessage request = new(
			HttpMethod.Post,
			new Uri(baseUri, "api/v1/native/folder-selections")) {
				Content = JsonContent.Create(
					new { folder },
					options: HostUtilities.Json)
			};
		request.Headers.Add(
			"X-SyriVio-Native",
			"syrivio-native-v1");
		request.Headers.Add(
			"X-SyriVio-Session",
			Token);
		using HttpResponseMessage response = await localClient.SendAsync(
				request,
				HttpCompletionOption.ResponseHeadersRead,
				cancellationToken
			)
			.ConfigureAwait(false);
		if (!response.IsSuccessStatusCode)
			throw new InvalidOperationException(
				AppLocalization.Get(
					"native-windows.service-controller-cs.f8c954d2a865d576",
					"The selected folder could not be authorized.")
			);
		byte[] responseBytes = await response.Content
			.ReadAsByteArrayAsync(cancellationToken)
			.ConfigureAwait(false);
		if (responseBytes.Length == 0 || responseBytes.Length > 16_384)
			throw new InvalidDataException(
				AppLocalization.Get(
					"native-windows.service-controller-cs.2306683994bf6b5d",
					"The selected folder could not be authorized.")
			);
		FolderSelection? value = JsonSerializer.Deserialize<FolderSelection>(
			responseBytes,
			HostUtilities.Json);
		return value ?? throw new InvalidDataException(
			AppLocalization.Get(
				"native-windows.service-controller-cs.a05e34dd7b04ff5f",
				"The selected folder could not be authorized."));
	}

	/// <summary>
	/// Takes the key from DeviceKeyService for the current InstallationId. The format, schema 1,
	/// key and fingerprint encodings, and an assurance of "tpm" or "cng" must all match before it
	/// is used.
	/// </summary>
	internal DeviceKeyRegistration DeviceKeyRegistration() {
		DeviceKeyRegistration registration =
			DeviceKeyService.Registration(InstallationId);
		if (registration.Format != "syrivio-installation-key"
			|| registration.Schema != 1
			|| !HostUtilities.ValidBase64Url(registration.PublicKey, 87)
			|| !HostUtilities.ValidSha256(registration.Fingerprint)
			|| registration.Assurance is not ("tpm" or "cng")) {
			throw
				new CryptographicException(
					AppLocalization.Get(
						"native-windows.service-controller-cs.c33b4c5bfc03e7f9",
						"This computer could not create its installation security key."));
		}
		return registration;
	}

	/// <summary>
	/// Claims a trial license from the licensing service, signed with the device key, and stores it
	/// on success.
	/// </summary>
	internal async Task ClaimTrialAsync(
		CancellationToken cancellationToken) {
		// The precheck message depends on the reason: an earlier denial record, or a license that
		// already exists.
		if (!TrialAutoStartEligible) {
			throw
				new InvalidOperationException(
					TrialPreviouslyDenied()
						? AppLocalization.Get(
							"native-linux.syrivio-linux-c.3c6e4fc668386b52",
							"This computer has already used its free trial.")
						: AppLocalization.Get(
							"native-windows.service-controller-cs.588b62f6232eaa61",
							"This installation already has a local license and cannot start another free trial."));
		}
		DeviceKeyRegistration registration =
			DeviceKeyRegistration();
		byte[] body = JsonSerializer.SerializeToUtf8Bytes(
			new {
				installation_id = InstallationId,
				device_key = new {
					public_key = registration.PublicKey,
					fingerprint = registration.Fingerprint,
					assurance = registration.Assurance
				}
			},
			HostUtilities.Json);
		using HttpRequestMessage request = new(
			HttpMethod.Post,
			new Uri(
				LicensingBaseUri,
				"/v1/trials/claim".TrimStart('/'
				)
			)
		) {
			Content = new ByteArrayContent(body)
		};
		request.Content.Headers.ContentType = new MediaTypeHeaderValue(
			"application/json");
		request.Headers.Accept.ParseAdd(
			"application/vnd.syrivio.license+json");
		request.Headers.Add(
			"Origin",
			"https://product.example");
		// The signed path keeps its leading slash, while the URI is built from the trimmed path.
		// The relative part therefore resolves under the base address, and the signature covers
		// "/v1/trials/claim".
		foreach (KeyValuePair<string, string> proofHeader in
			InstallationProofHeaders(
				"/v1/trials/claim",
				body)
			)
			request.Headers.Add(proofHeader.Key, proofHeader.Value);
		ApplyProductServiceIdentity(request);
		using HttpResponseMessage response = await _internetClient.SendAsync(
				request,
				HttpCompletionOption.ResponseContentRead,
				cancellationToken
			)
			.ConfigureAwait(false);
		// On 409 the body is recorded before the message is chosen. A fresh denial then already
		// gives the "already used" message, and any other 409 body gives the generic one.
		if (response.StatusCode != HttpStatusCode.OK) {
			if (response.StatusCode == HttpStatusCode.Conflict) {
				byte[] denial = await response.Content.ReadAsByteArrayAsync(cancellationToken)
					.ConfigureAwait(false);
				await RememberTrialDenialAsync(denial).ConfigureAwait(false);
			}
			string message =
				response.StatusCode
					== HttpStatusCode.Conflict
					&& TrialPreviouslyDenied()
						? AppLocalization.Get(
							"native-linux.syrivio-linux-c.3c6e4fc668386b52",
							"This computer has already used its free trial.")
						: response.StatusCode
							== HttpStatusCode.TooManyRequests
				? AppLocalization.Get(
					"native-linux.syrivio-linux-c.f1e604215ac1a620",
					"Too many trial requests. Wait a minute and try again.")
				: AppLocalization.Get(
					"native-linux.syrivio-linux-c.1bd2a01e54283a77",
					"The free trial service is temporarily unavailable.");
			throw new InvalidOperationException(message);
		}
		// Rejects a declared length above 64 KiB before reading. When no length is declared, the
		// check passes and StoreLicenseDocumentAsync checks the bytes actually received.
		if (response.Content.Headers.ContentLength is > 65_536)
			throw new InvalidDataException(
				AppLocalization.Get(
					"native-windows.service-controller-cs.b27d2ce35ecd651e",
					"The licensing service returned an invalid license."));
		byte[] license = await response.Content
			.ReadAsByteArrayAsync(cancellationToken)
			.ConfigureAwait(false);
		await StoreLicenseDocumentAsync(
				license,
				cancellationToken)
			.ConfigureAwait(false);
	}

	/// <summary>
	/// Asks the licensing service to apply referral rewards, then stores the license it returns.
	/// 409 means no new reward, 429 means rate limited, and any other non-OK status gives a fixed
	/// message.
	/// </summary>
	internal async Task RedeemReferralRewardsAsync(
		CancellationToken cancellationToken) {
		byte[] body = JsonSerializer.SerializeToUtf8Bytes(
			new { installation_id = InstallationId },
			HostUtilities.Json);
		using HttpRequestMessage request = new(
			HttpMethod.Post,
			new Uri(
				LicensingBaseUri,
				"/v1/referrals/redeem".TrimStart('/'))) {
			Content = new ByteArrayContent(body)
		};
		request.Content.Headers.ContentType = new MediaTypeHeaderValue(
			"application/json");
		request.Headers.Accept.ParseAdd(
			"application/vnd.syrivio.license+json");
		request.Headers.Add(
			"Origin",
			"https://product.example");
		foreach (KeyValuePair<string, string> proofHeader in
			InstallationProofHeaders(
				"/v1/referrals/redeem",
				body))
			request.Headers.Add(
				proofHeader.Key,
				proofHeader.Value);
		ApplyProductServiceIdentity(request);
		using HttpResponseMessage response = await _internetClient.SendAsync(
				request,
				HttpCompletionOption.ResponseContentRead,
				cancellationToken)
			.ConfigureAwait(false);
		if (response.StatusCode != HttpStatusCode.OK) {
			string message =
				response.StatusCode
				switch {
					HttpStatusCode.Conflict =>
						AppLocalization.Get(
							"native-windows.service-controller-cs.d684c09a89150987",
							"There is no new referral Pro reward to apply yet."
						),
					HttpStatusCode.TooManyRequests =>
						AppLocalization.Get(
							"native-windows.service-controller-cs.d28769831e8300bf",
							"Too many reward requests. Wait a minute and try again."
						),
					_ => "Referral rewards are temporarily unavailable."
				};
			throw new InvalidOperationException(message);
		}
		if (response.Content.Headers.ContentLength is > 65_536)
			throw new InvalidDataException(
				AppLocalization.Get(
					"native-windows.service-controller-cs.3bd2bdb68f41928e",
					"The licensing service returned an invalid license."));
		byte[] license = await response.Content
			.ReadAsByteArrayAsync(cancellationToken)
			.ConfigureAwait(false);
		await StoreLicenseDocumentAsync(
				license,
				cancellationToken)
			.ConfigureAwait(false);
	}

	/// <summary>
	/// Builds signed proof headers for a POST to one of the listed licensing paths. Any other path
	/// throws before the device key is used.
	/// </summary>
	internal IReadOnlyDictionary<string, string>
		InstallationProofHeaders(
			string path,
			ReadOnlySpan<byte> body) {
		if (path is not ("/v1/trials/claim"
			or "/v1/league/submissions"
			or "/v1/league/heartbeats"
			or "/v1/league/prizes/claim"
			or "/v1/referrals/redeem"
			or "/v1/protected-storage/status"
			or "/v1/protected-storage/cancel"
			or "/v1/protected-storage/checkout"
			or "/v1/protected-storage/change-plan"
			or "/v1/protected-storage/custody/prepare"
			or "/v1/protected-storage/custody/restore"
			or "/v1/protected-storage/custody/release"
			or "/v1/protected-storage/custody/commit"
			or "/v1/feedback")) {
			throw new ArgumentException(
				AppLocalization.Get(
					"native-windows.service-controller-cs.6189ef12624a6a35",
					"The proof request was rejected."), nameof(path));
		}
		// The body digest goes both into a header and into the signed data, so the signature also
		// covers the body.
		string digest =
			HostUtilities.Hex(SHA256.HashData(body));
		// Unix seconds formatted in the invariant culture, so the text never depends on the user's
		// locale.
		string timestamp =
			DateTimeOffset.UtcNow.ToUnixTimeSeconds()
				.ToString(
					CultureInfo.InvariantCulture);
		// 32 fresh random bytes per call give each request its own nonce, even when the same body
		// is sent twice in the same second.
		string nonce = HostUtilities.Base64Url(
			RandomNumberGenerator.GetBytes(32));
		string signature =
			DeviceKeyService.Sign(
				InstallationId,
				"POST",
				path,
				digest,
				timestamp,
				nonce);
		// Accepts only a signature of exactly 86 base64url characters. Any other output from
		// DeviceKeyService throws instead of being sent.
		if (!HostUtilities.ValidBase64Url(signature, 86))
			throw new CryptographicException(
				AppLocalization.Get(
					"native-windows.service-controller-cs.12548a564ead4a7e",
					"This computer could not prove its trial installation identity."));
		// Ordinal keys, added straight onto the request by the callers.
		return new Dictionary<string, string>
			(StringComparer.Ordinal) {
				["X-SyriVio-Body-SHA256"] = digest,
				["X-SyriVio-Proof-Timestamp"] = timestamp,
				["X-SyriVio-Proof-Nonce"] = nonce,
				["X-SyriVio-Proof-Signature"] = signature
			};
	}

	/// <summary>
	/// Only the envelope is checked here: a JSON object with format "syrivio-license", schema 1
	/// and non-empty string key_id, payload and signature. Malformed JSON or wrongly typed format
	/// or schema values throw from the JSON API.
	/// </summary>
	internal async Task StoreLicenseDocumentAsync(
		ReadOnlyMemory<byte> data,
		CancellationToken cancellationToken) {
		// Rejects an empty document or one over 64 KiB before parsing.
		if (data.IsEmpty || data.Length > 65_536)
			throw new InvalidDataException(
				AppLocalization.Get(
					"native-windows.service-controller-cs.215ecfe95008b4d4",
					"The licensing service returned an invalid license."));
		using JsonDocument document = JsonDocument.Parse(data);
		JsonElement root = document.RootElement;
		if (root.ValueKind != JsonValueKind.Object
			|| !root.TryGetProperty("format", out JsonElement format)
			|| format.GetString() != "syrivio-license"
			|| !root.TryGetProperty("schema", out JsonElement schema)
			|| schema.GetInt32() != 1
			|| !StringProperty(root, "key_id")
			|| !StringProperty(root, "payload")
			|| !StringProperty(root, "signature"))
			throw new InvalidDataException(
				AppLocalization.Get(
					"native-windows.service-controller-cs.d8a8b362fa1e860e",
					"The licensing service returned an invalid license."));
		// The license is replaced with an atomic write, so readers of license.tensorlicense never
		// see a partial document.
		await HostUtilities.AtomicWriteAsync(
				Path.Combine(
					StateDirectory,
					"license.tensorlicense"),
				data)
			.ConfigureAwait(false);
		// Cancellation is checked only after the write. A cancel at this point still leaves the
		// new license stored.
		cancellationToken.ThrowIfCancellationRequested();
	}

	/// <summary>
	/// Claims the league prize at most once per marker file. A non-OK or oversized response returns
	/// without error and without writing anything.
	/// </summary>
	internal async Task ClaimLeaguePrizeAsync(
		CancellationToken cancellationToken) {
		if (LeaguePrizeInstalled)
			return;
		byte[] body = JsonSerializer.SerializeToUtf8Bytes(
			new {
				schema = 1,
				installation_id = InstallationId
			},
			HostUtilities.Json);
		using HttpRequestMessage request = new(
			HttpMethod.Post,
			new Uri(
				LicensingBaseUri,
				"/v1/league/prizes/claim".TrimStart('/'
				)
			)
		) {
			Content = new ByteArrayContent(body)
		};
		request.Content.Headers.ContentType = new MediaTypeHeaderValue(
			"application/json");
		request.Headers.Accept.ParseAdd(
			"application/vnd.syrivio.license+json");
		foreach (KeyValuePair<string, string> proofHeader in
			InstallationProofHeaders(
				"/v1/league/prizes/claim",
				body))
			request.Headers.Add(proofHeader.Key, proofHeader.Value);
		ApplyProductServiceIdentity(request);
		using HttpResponseMessage response = await _internetClient.SendAsync(
				request,
				HttpCompletionOption.ResponseContentRead,
				cancellationToken
			)
			.ConfigureAwait(false);
		if (response.StatusCode != HttpStatusCode.OK)
			return;
		if (response.Content.Headers.ContentLength
			is > 65_536)
			return;
		byte[] license = await response.Content
			.ReadAsByteArrayAsync(cancellationToken)
			.ConfigureAwait(false);
		await StoreLicenseDocumentAsync(
				license,
				cancellationToken)
			.ConfigureAwait(false);
		// The marker is written only after the license is stored. If storing throws, no marker
		// exists and a later call tries the claim again.
		await HostUtilities.AtomicWriteAsync(
				Path.Combine(
					StateDirectory,
					"league-prize-installed"),
				HostUtilities.Utf8(
					"installed\n"))
			.ConfigureAwait(false);
	}

	/// <summary>
	/// Validates the code, then stores it encrypted for the current Windows user with
	/// ActivationEntropy. The encrypted buffer is zeroed after the write, whether or not the write
	/// succeeds.
	/// </summary>
	internal async Task SaveActivationCodeAsync(
		string code) {
		if (!HostUtilities.ValidActivationCode(code))
			throw new ArgumentException(
				AppLocalization.Get(
					"native-windows.service-controller-cs.ef0f345f726c2992",
					"The activation code is invalid."), nameof(code));
		byte[] protected_value = ProtectedData.Protect(
			HostUtilities.Utf8(code),
			ActivationEntropy,
			DataProtectionScope.CurrentUser);
		try {
			await HostUtilities.AtomicWriteAsync(
					Path.Combine(
						StateDirectory,
						"activation-code.dat"),
					protected_value)
				.ConfigureAwait(false);
		} finally {
			CryptographicOperations.ZeroMemory(
				protected_value);
		}
	}

	/// <summary>
	/// Returns the stored code only if it decrypts for this user and still passes validation. A
	/// missing, empty, unreadable or undecryptable file gives null.
	/// </summary>
	internal string? PendingActivationCode() {
		try {
			byte[] protected_value =
				PrivateState.ReadBytes(Path.Combine(
						StateDirectory,
						"activation-code.dat"),
					4096,
					true);
			// Both the encrypted and the decrypted byte arrays are zeroed on every path out of
			// this block.
			try {
				if (protected_value.Length == 0)
					return null;
				byte[] bytes = ProtectedData.Unprotect(
					protected_value,
					ActivationEntropy,
					DataProtectionScope.CurrentUser);
				try {
					string value =
						Encoding.UTF8.GetString(bytes);
					return HostUtilities.ValidActivationCode(
						value)
						? value
						: null;
				} finally {
					CryptographicOperations.ZeroMemory(
						bytes);
				}
			} finally {
				CryptographicOperations.ZeroMemory(
					protected_value);
			}
		} catch (Exception error) when (
			error is IOException
			or UnauthorizedAccessException
			or CryptographicException
		) {
			return null;
		}
	}

	/// <summary>
	/// True after a successful removal. IO and access errors return false instead of throwing.
	/// </summary>
	internal bool DeleteActivationCode() {
		try {
			PrivateState.Remove(Path.Combine(
					StateDirectory,
					"activation-code.dat"),
				true);
			return true;
		} catch (Exception error) when (
			error is IOException
			or UnauthorizedAccessException
		) {
			return false;
		}
	}

	/// <summary>
	/// Under the lock, a graceful shutdown request is sent first. After 70 seconds, or at once when
	/// no handshake gave an address to send it to, the process tree is killed and given 2 more
	/// seconds. The finally block always resets the process, job, swarm,
	/// token and base address, even if the process had never started.
	/// </summary>
	internal void Stop() {
		lock (processGate)
			try {
				if (process is not null && !process.HasExited) {
					RequestNativeShutdown();
					// When BaseUri is null no shutdown request could have been sent, so a zero
					// wait sends the process straight to the kill.
					if (!process.WaitForExit(BaseUri is null ? 0 : 70_000)) {
						process.Kill(true);
						process.WaitForExit(2_000);
					}
				}
			} catch (InvalidOperationException) {
			} finally {
				job?.Dispose();
				process?.Dispose();
				swarm.Stop();
				job = null;
				process = null;
				Token = string.Empty;
				BaseUri = null;
			}
	}

	/// <summary>
	/// Asks the service to shut itself down. Without an address or token there is nothing to send.
	/// </summary>
	private void RequestNativeShutdown() {
		if (BaseUri is null || string.IsNullOrEmpty(Token))
			return;
		// A synchronous send limited to 2 seconds. The response is ignored, and connection, IO and
		// timeout errors are absorbed so that Stop always goes on to wait or kill.
		try {
			using HttpRequestMessage request = new(
				HttpMethod.Post,
				new Uri(BaseUri, "/api/v1/native/shutdown"));
			request.Headers.Add(
				"X-SyriVio-Session",
				Token);
			request.Headers.Add(
				"X-SyriVio-Native",
				"syrivio-native-v1");
			using CancellationTokenSource timeout = new(
				TimeSpan.FromSeconds(2));
			using HttpResponseMessage response = localClient.Send(
				request,
				HttpCompletionOption.ResponseHeadersRead,
				timeout.Token);
		} catch (Exception error) when (
			error is HttpRequestException or IOException
			or OperationCanceledException
		) {
		}
	}

	/// <summary>
	/// Stop runs first, so the shutdown request can still use localClient and swarm.Stop comes
	/// before swarm.Dispose.
	/// </summary>
	public void Dispose() {
		Stop();
		swarm.Dispose();
		localClient.Dispose();
		_internetClient.Dispose();
	}
	private Task<string> InstallationIdentifierAsync() { return PrivateState.InstallationIdentifierAsync(StateDirectory, true); }

	/// <summary>
	/// Polls api/v1/health up to 80 times with 50 ms pauses, which adds at least 4 seconds of
	/// waiting. A timed-out request or a refused connection counts as one failed try.
	/// </summary>
	private async Task WaitUntilReadyAsync(
		Process process,
		CancellationToken cancellationToken) {
		for (
			int attempt = 0;
			attempt < 80;
			++attempt) {
			cancellationToken.ThrowIfCancellationRequested();
			// If the child has exited, the loop stops early and the method throws "did not become
			// ready" rather than polling a dead port.
			if (process.HasExited)
				break;
			try {
				using HttpRequestMessage request =
					new(
						HttpMethod.Get,
						new Uri(BaseUri!, "api/v1/health"));
				request.Headers.Add(
					"X-SyriVio-Session",
					Token);
				using HttpResponseMessage response =
					await localClient.SendAsync(
						request,
						cancellationToken
					)
						.ConfigureAwait(false);
				if (response.IsSuccessStatusCode)
					return;
			} catch (HttpRequestException) {
			} catch (TaskCanceledException)
				when (!cancellationToken
					.IsCancellationRequested) {
			}
			await Task.Delay(50, cancellationToken)
				.ConfigureAwait(false);
		}
		throw new InvalidOperationException(
			AppLocalization.Get(
				"native-windows.service-controller-cs.7c45e2cbcd007621",
				"The private service did not become ready."));
	}

	/// <summary>
	/// Polls api/v1/overview until license.tier is "viewer", "trial", "pro" or "business", using
	/// the same 80 × 50 ms budget. It records which kind of state came up.
	/// </summary>
	private async Task WaitUntilInitialStateReadyAsync(
		Process process,
		CancellationToken cancellationToken) {
		JsonElement initialTier = default;
		for (
			int attempt = 0;
			attempt < 80;
			++attempt) {
			cancellationToken.ThrowIfCancellationRequested();
			if (process.HasExited)
				break;
			try {
				using HttpRequestMessage request =
					new(
						HttpMethod.Get,
						new Uri(BaseUri!,
							"api/v1/overview"));
				request.Headers.Add(
					"X-SyriVio-Session",
					Token);
				using HttpResponseMessage response =
					await localClient.SendAsync(
						request,
						HttpCompletionOption
							.ResponseHeadersRead,
						cancellationToken
					)
						.ConfigureAwait(false);
				if (response.IsSuccessStatusCode) {
					byte[] bytes =
						await response.Content
							.ReadAsByteArrayAsync(
								cancellationToken
							)
							.ConfigureAwait(
								false);
					// A body that is empty or larger than 64 KiB, or that lacks a recognised tier,
					// counts as not ready yet, and the poll continues.
					if (bytes.Length > 0
						&& bytes.Length
						<= 65_536) {
						using JsonDocument
						document =
							JsonDocument
								.Parse(
									bytes);
						if (document
							.RootElement
							.TryGetProperty(
								"license",
								out JsonElement
								license)
						&& license
							.TryGetProperty(
								"tier",
								out
								initialTier)
						&& initialTier
							.GetString()
						is
						"viewer"
						or "trial"
						or "pro"
						or "business") {
							StartupTrace.Record(
								StateDirectory,
								initialTier
									.GetString()
								== "viewer"
									? "overview_viewer_ready"
									: "overview_licensed_ready");
							return;
						}
					}
				}
			}
			catch (HttpRequestException) {
			} catch (JsonException) {
			} catch (TaskCanceledException)
				when (!cancellationToken
					.IsCancellationRequested) {
			}
			await Task.Delay(50, cancellationToken)
				.ConfigureAwait(false);
		}
		throw new InvalidOperationException(
			AppLocalization.Get(
				"native-windows.service-controller-cs.c6d6246ad89fa65f",
				"The private service did not expose its initial state.")
		);
	}

	/// <summary>
	/// The child starts from an empty environment. Only SystemRoot, WINDIR, TEMP, TMP, LANG and
	/// LC_ALL are copied, and only when they are non-empty.
	/// </summary>
	private static void ConfigureServiceEnvironment(
		ProcessStartInfo start,
		SwarmAgentConnection? swarmConnection) {
		System.Collections.IDictionary current =
			Environment.GetEnvironmentVariables();
		start.Environment.Clear();
		foreach (
			string name
			in new[] {
				"SystemRoot",
				"WINDIR",
				"TEMP",
				"TMP",
				"LANG",
				"LC_ALL"
			}) {
			if (current[name] is string value
				&& !string.IsNullOrEmpty(value))
				start.Environment[name] = value;
		}
		string windows =
			Environment.GetFolderPath(
				Environment.SpecialFolder.Windows);
		// PATH is limited to the Windows System32 folder, so the service cannot pick up tools from
		// the user's PATH.
		start.Environment["PATH"] = Path.Combine(
			windows,
			"System32");
		// The method is static, so it rebuilds the state directory path instead of reading
		// StateDirectory, and the model cache lands under it.
		start.Environment["HF_HOME"] = Path.Combine(
			CreateStateDirectory(),
			"huggingface");
		string? profile =
			Environment.GetFolderPath(
				Environment.SpecialFolder.UserProfile);
		if (!string.IsNullOrEmpty(profile))
			start.Environment["USERPROFILE"] = profile;
		// The model folder goes under the user profile when one exists, and under the state
		// directory otherwise.
		start.Environment[
			"SYRIVIO_LMSTUDIO_MODELS"
		] = !string.IsNullOrEmpty(profile)
			? Path.Combine(profile, ".lmstudio", "models")
			: Path.Combine(CreateStateDirectory(), "lmstudio-models");
		if (swarmConnection is not null)
			start.Environment[
				"SYRIVIO_SWARM_MODEL_ROOT"
			] = swarmConnection.ModelRoot;
		// Turns off Python user site-packages and turns on Python UTF-8 mode for any interpreter
		// the service runs.
		start.Environment[
			"PYTHONNOUSERSITE"
		] = "1";
		start.Environment[
			"PYTHONUTF8"
		] = "1";
	}

	/// <summary>
	/// Builds the path under the local application data folder and hands it to
	/// PrivateState.PrepareDirectory. It throws when that base folder cannot be resolved.
	/// </summary>
	private static string CreateStateDirectory() {
		string baseDirectory =
			Environment.GetFolderPath(
				Environment.SpecialFolder.LocalApplicationData
			);
		if (string.IsNullOrEmpty(baseDirectory))
			throw new InvalidOperationException(
				AppLocalization.Get(
					"native-windows.service-controller-cs.a55b4c87b8f32344",
					"The local application data directory is unavailable.")
			);
		return PrivateState.PrepareDirectory(
			Path.Combine(
				baseDirectory,
				"ai.syrivio.local"
			),
			true
		);
	}

	/// <summary>
	/// True only for a property that exists, is a JSON string, and is not empty.
	/// </summary>
	private static bool StringProperty(
		JsonElement value,
		string name) {
		return value.TryGetProperty(
			name,
			out JsonElement property)
			&& property.ValueKind ==
				JsonValueKind.String
			&& !string.IsNullOrEmpty(
				property.GetString());
	}

	/// <summary>
	/// Reads and discards text in 4096-character chunks until the stream ends, so the child's pipe
	/// keeps being read.
	/// </summary>
	private static async Task DrainAsync(
		StreamReader reader) {
		char[] buffer =
			new char[4096];
		while (await reader.ReadAsync(
				buffer
			)
			.ConfigureAwait(false) > 0) {
		}
	}

}
