/*
 * Starts one installed client for a product and reports the outcome as a StartAppResult.
 * StartAsync locates the install and rejects missing or too-old versions, then collects artifact
 * hash data and opens a server session before any process exists. After that it starts a run
 * journal entry when the install has an id, starts the executable with a pipe name, captures its
 * identity, and serves the session handoff over that pipe. The launched flag decides whether the
 * finally block runs cleanup and closes the journal as failed. FileSystemAppLocator picks the
 * executable from the resolved version directory.
 */
using System.ComponentModel;
using System.Diagnostics;
using System.Runtime.Versioning;
using JalbeVik.Core.Api;
using JalbeVik.Core.Machine;
using JalbeVik.Core.Release;

namespace JalbeVik.Core.Session;

/// <summary>
/// Launches one approved client.
/// No process is discovered, inherited, reused, closed, or cleaned by basename.
/// </summary>
[SupportedOSPlatform("windows")]
public sealed class AppLauncher
{
    private readonly SessionApi _sessions;
    /// <summary>
    /// Called once per StartAsync, and the same value goes both into the session request and into
    /// the handoff.
    /// </summary>
    private readonly Func<string> _machineId;
    private readonly string _launcherVersion;
    private readonly IAppLocator _locator;
    private readonly IProcessTerminator _terminator;

    /// <summary>
    /// Uses WindowsProcessTerminator.Instance; the internal overload lets another
    /// IProcessTerminator be supplied to the failure cleanup.
    /// </summary>
    public AppLauncher(SessionApi sessions, IAppLocator locator, Func<string> machineId, string launcherVersion)
        : this(sessions, locator, machineId, launcherVersion, WindowsProcessTerminator.Instance)
    {
    }

    internal AppLauncher(SessionApi sessions, IAppLocator locator, Func<string> machineId,
        string launcherVersion, IProcessTerminator terminator)
    {
        _sessions = sessions;
        _locator = locator;
        _machineId = machineId;
        _launcherVersion = launcherVersion;
        _terminator = terminator;
    }

    public async Task<StartAppResult> StartAsync(string productId, string accountToken,
        TimeSpan? handoffTimeout = null, CancellationToken ct = default)
    {
        var install = _locator.Locate(productId);
        if (install is null) return new StartAppResult(StartAppOutcome.NotInstalled, null, HandoffFailure.None, false, null);
        // The minimum-version check applies only to products listed in Brand.AppConToiThieu; other
        // products skip it.
        if (Brand.AppConToiThieu.TryGetValue(productId, out var toiThieu) &&
            ClientVersion.IsLower(install.Version, toiThieu))
            return new StartAppResult(StartAppOutcome.AppConQuaCu, null, HandoffFailure.None, false, null);

        string? thuMucPhienBan = System.IO.Path.GetDirectoryName(install.ExePath);
        BanBamCay? banChay = ArtifactHasher.Doc(thuMucPhienBan!);
        var maCaiDat = AppInstallState.ReadInstallId(thuMucPhienBan!);
        string? chungCu = null;
        var machineId = _machineId();
        var hostBootId = HostBootId.Compute();
        // Computed only when banChay was read, so a missing hash also sends a null
        // ArtifactHashAgeS.
        var tuoiBam = banChay is not null
            ? ArtifactHasher.TuoiGiay(banChay, hostBootId)
            : ((long TuoiGiay, bool TuoiCuChac)?)null;
        ApiResult<OpenSessionResponse> open;
        open = await _sessions.OpenAsync(new OpenSessionRequest
        {
            ProductId = productId, MachineId = machineId,
            ClientVersion = install.Version,
            ArtifactHash = banChay?.Hash,
            ArtifactHashAgeS = tuoiBam?.TuoiGiay,
            HostBootId = hostBootId is { Length: > 0 } ? hostBootId : null,
        }, accountToken, ct).ConfigureAwait(false);
        // Session failure returns before any pipe, journal entry or process is created.
        if (!open.IsOk) return new StartAppResult(StartAppOutcome.OpenSessionFailed, open.Error, HandoffFailure.None, false, null);

        var response = open.Value!;
        // The using disposes the pipe when the method exits, after the finally block below has
        // finished.
        using var pipe = new SessionPipeServer(productId, install.ExePath);
        Process? process = null;
        HandoffFailure failure = HandoffFailure.PipeError;
        bool launched = false;

        // A journal entry is begun only for installs with an id, and a failed TryBegin ends the
        // call before anything is started.
        if (maCaiDat is not null && !AppRunJournal.TryBegin(thuMucPhienBan!, out chungCu))
            return new StartAppResult(StartAppOutcome.LaunchFailed, null, HandoffFailure.None, false, null);
        var openedAt = DateTimeOffset.UtcNow;
        try
        {
            // UseShellExecute must be false for ArgumentList and the Environment entries to reach
            // the child.
            var psi = new ProcessStartInfo
            {
                FileName = install.ExePath, WorkingDirectory = System.IO.Path.GetDirectoryName(install.ExePath),
                UseShellExecute = false,
            };
            psi.ArgumentList.Add("--session-pipe");
            psi.ArgumentList.Add(pipe.PipeName);
            if (maCaiDat is not null)
            {
                psi.Environment[Brand.BienAppVersionDir] = thuMucPhienBan!;
                psi.Environment[Brand.BienAppInstallId] = maCaiDat;
            }
            process = Process.Start(psi)!;
        }
        catch (Exception ex) when (ex is Win32Exception or System.IO.IOException)
        {
            // The journal entry is closed with no identities, because no process was started.
            if (chungCu is not null)
                AppRunJournal.TryUpdate(thuMucPhienBan!, chungCu, [], true);
            return new StartAppResult(StartAppOutcome.LaunchFailed, null, HandoffFailure.None, false, null);
        }

        // The identity is captured right after start, and every later ownership decision compares
        // against it.
        var launchedIdentity = ProcessIdentity.Capture(process.Id);
        if (launchedIdentity is null)
        {
            // Never kill by PID: if capture failed we cannot prove the
            // process is ours. The launcher leaves any child alone.
            process.Dispose();
            return new StartAppResult(StartAppOutcome.LaunchFailed, null, HandoffFailure.None, false, null);
        }
        // The journal records the launched identity with false now, and later updates pass true.
        if (chungCu is not null)
            AppRunJournal.TryUpdate(thuMucPhienBan!, chungCu, new[] { launchedIdentity.Value }, false);

        try
        {
            var handoff = new SessionHandoff
            {
                SessionId = response.SessionId, SessionEpoch = response.SessionEpoch,
                ProductId = response.ProductId.Length > 0 ? response.ProductId : productId,
                RuntimeToken = response.RuntimeToken, MachineId = machineId,
                RuntimeTokenExpiresAt = response.ExpiresInS > 0
                    ? DateTimeOffset.UtcNow.AddSeconds(response.ExpiresInS).ToString("O")
                    : null,
                RuntimeTokenExpiresInS = response.ExpiresInS > 0 ? response.ExpiresInS : null,
                HostBootId = hostBootId is { Length: > 0 } ? hostBootId : null,
                LauncherVersion = _launcherVersion,
                HasEntitlement = response.HasEntitlement,
            };
            failure = await pipe.ServeAsync(handoff, launchedIdentity.Value,
                handoffTimeout ?? TimeSpan.FromSeconds(15), ct, process).ConfigureAwait(false);
            // Handoff failure returns with launched still false, so the finally block runs cleanup
            // and passes pipe.MaThoatQuanSat in the result.
            if (failure != HandoffFailure.None)
                return new StartAppResult(StartAppOutcome.HandoffFailed, null, failure, false, process.Id,
                    null, pipe.MaThoatQuanSat);

            // From here the finally block skips cleanup, except on the wrong-client branch, which
            // resets the flag.
            launched = true;
            ProcessIdentity[] owned;
            if (chungCu is not null)
            {
                // Distinct drops the duplicate when the accepted identity equals one that was
                // already proven, for example the launched process itself.
                owned = [.. pipe.ProvenOwnedProcessIdentities,
                    pipe.AcceptedProcessIdentity ?? launchedIdentity.Value];
                owned = owned.Distinct().ToArray();
                AppRunJournal.TryUpdate(thuMucPhienBan!, chungCu, owned, true);
            }
            // Re-publish the runtime hash once the pipe handoff proves the
            // client is up.
            ArtifactHasher.BamNenSauKhiBat(thuMucPhienBan!);
            // Cross-check the accepted identity against the real process.
            var dangMo = process;
            // Example: the launcher started pid 4100 and the pipe accepted pid 4120. The code
            // captures 4120's identity; a mismatch returns WrongClient, and a match returns 4120's
            // Process and disposes the one for 4100.
            if (pipe.AcceptedProcessIdentity is { } accepted && accepted.Pid != process.Id)
            {
                try
                {
                    // GetProcessById throws ArgumentException when no process has that id, and the
                    // catch below handles that case.
                    var cheo = Process.GetProcessById(accepted.Pid);
                    var hienTai = ProcessIdentity.Capture(cheo.Id);
                    if (hienTai != accepted)
                    {
                        cheo.Dispose();
                        // On this path failure is still None, so the cleanup receives None
                        // together with the proven identities.
                        launched = false;
                        return new StartAppResult(StartAppOutcome.HandoffFailed, null,
                            HandoffFailure.WrongClient, false, accepted.Pid);
                    }
                    dangMo = cheo;
                    process.Dispose();
                }
                catch (ArgumentException)
                {
                    // The reported process is gone; keep the launched one.
                }
            }

            // The call is not awaited, so the result returns without waiting for it.
            PipeDiagnostic.TheoDoiCuaSoAsync(dangMo, openedAt, productId);
            // The caller receives dangMo undisposed and owns it from here.
            return new StartAppResult(StartAppOutcome.Ok, null, HandoffFailure.None, response.HasEntitlement, dangMo.Id, dangMo);
        }
        catch (OperationCanceledException)
        {
            // Every OperationCanceledException is reported as Timeout, including one caused by the
            // caller's token.
            failure = HandoffFailure.Timeout;
            return new StartAppResult(StartAppOutcome.HandoffFailed, null, HandoffFailure.Timeout, false, process.Id);
        }
        catch (Exception)
        {
            failure = HandoffFailure.PipeError;
            return new StartAppResult(StartAppOutcome.HandoffFailed, null, HandoffFailure.PipeError, false, process.Id);
        }
        finally
        {
            if (!launched)
            {
                // Cleanup gets only the identities the pipe proved, never the launched PID on its
                // own, while the journal below also records the launched identity.
                ProcessCleanup.Run(failure, pipe.ProvenOwnedProcessIdentities, _terminator);
                if (chungCu is not null)
                {
                    var ownedOnFailure = pipe.ProvenOwnedProcessIdentities
                        .Append(launchedIdentity.Value).Distinct().ToArray();
                    AppRunJournal.TryUpdate(thuMucPhienBan!, chungCu, ownedOnFailure, true);
                }
                // Disposing only releases the handle; it does not stop the child.
                process.Dispose();
            }
        }
    }
}

public sealed record InstalledApp(string ExePath, string Version, VersionedLayout? Layout = null, string? VersionDirName = null);

[SupportedOSPlatform("windows")]
public sealed class FileSystemAppLocator : IAppLocator
{
    private readonly string _appsRoot;
    public FileSystemAppLocator(string appsRoot) => _appsRoot = appsRoot;

    /// <summary>
    /// Each product gets its own layout directory under the apps root.
    /// </summary>
    public VersionedLayout LayoutFor(string productId) => new(Path.Combine(_appsRoot, productId));

    public InstalledApp? Locate(string productId)
    {
        var layout = LayoutFor(productId);
        var r = layout.Resolve();
        // The locator returns null both when no version resolves and when the version directory
        // has no usable executable.
        if (r.Kind == ResolveKind.Nothing) return null;
        var exe = TimExe(r.Dir!);
        return exe is null ? null : new InstalledApp(exe, r.Version!, layout, r.Version);
    }

    /// <summary>
    /// Contract: the artifact declares its own entry executable in the manifest.
    /// No basename-string probing; with no trustworthy manifest, fall back to a
    /// single .exe only.
    /// </summary>
    private static string? TimExe(string dir)
    {
        var manifest = Path.Combine(dir, ZipInstaller.KeptManifestName);
        if (File.Exists(manifest))
        {
            try
            {
                var app = ReleaseManifest.Parse(File.ReadAllText(manifest))?.App;
                // A name containing a slash or backslash is rejected, so the declared entry must
                // be a file directly inside dir.
                if (app is { Length: > 0 } && !app.Contains('/') && !app.Contains('\\'))
                {
                    var declared = Path.Combine(dir, app);
                    if (File.Exists(declared)) return declared;
                }
            }
            catch (IOException) { /* fall back below */ }
        }
        // With no usable manifest entry, the locator accepts exactly one top-level .exe; zero or
        // several give null.
        var exes = Directory.GetFiles(dir, "*.exe", SearchOption.TopDirectoryOnly);
        return exes.Length == 1 ? exes[0] : null;
    }
}
