/*
 * Starting an auto through AppLauncher as the launcher builds it: the installed app is the
 * stand-in stubs/AutoClient behind a script, the licence server's session replies come from the
 * test.
 */
using System.Diagnostics;
using System.Net;
using JalbeVik.Core.Api;
using JalbeVik.Core.Release;
using JalbeVik.Core.Session;

namespace JalbeVik.Tests;

public sealed class SessionTests : CoThuMucTam
{
    /// <summary>
    /// ChayAutoClient is a shell line that uses exec to replace the script's shell with the
    /// AutoClient program next to the test binaries and forwards the script's arguments through
    /// "$@", so the process id the launcher sees stays the same one AutoClient runs under.
    /// </summary>
    private static readonly string ChayAutoClient = $"exec \"{Path.Combine(AppContext.BaseDirectory, "AutoClient")}\" \"$@\"";

    private readonly MayChuGia _mayChu;
    private readonly AppLauncher _launcher;
    /// <summary>
    /// _daMo collects every process id that Mo gets back, so Dispose can kill what the tests
    /// started.
    /// </summary>
    private readonly List<int> _daMo = [];
    /// <summary>
    /// The default reply grants the entitlement; a test can reassign _phienMo before calling Mo to
    /// change what the server answers.
    /// </summary>
    private Func<HttpResponseMessage> _phienMo = () => PhienMo(coQuyen: true);

    public SessionTests()
    {
        // The lambda reads _phienMo on each request instead of capturing its value now, which is
        // why reassigning the field later in a test still takes effect.
        _mayChu = new MayChuGia(_ => _phienMo());
        // Apps are looked up under Tam/Apps, the same root Layout builds paths from, with a fixed
        // machine id and launcher version.
        _launcher = new AppLauncher(new SessionApi(new ApiClient(_mayChu)),
            new FileSystemAppLocator(Path.Combine(Tam, "Apps")), () => "may-1", "1.0.0");
    }

    /// <summary>
    /// Only has_entitlement varies with coQuyen; the session id, epoch, token and expiry are fixed.
    /// </summary>
    private static HttpResponseMessage PhienMo(bool coQuyen) => MayChuGia.Json($$"""
        {"session_id":"s1","session_epoch":2,"runtime_token":"rt","expires_in_s":600,
         "has_entitlement":{{(coQuyen ? "true" : "false")}}}
        """);

    private VersionedLayout Layout(string productId) => new(Path.Combine(Tam, "Apps", productId));

    /// <summary>Installs a version whose entry program is a script running <paramref name="lenh"/>.</summary>
    private string CaiApp(string productId, string version, string lenh)
    {
        var dir = Layout(productId).VersionDir(version);
        Directory.CreateDirectory(dir);
        var entry = Path.Combine(dir, "auto.sh");
        File.WriteAllText(entry, "#!/bin/sh\n" + lenh + "\n");
        // Without the user execute bit the launcher could not start auto.sh directly through its
        // shebang line.
        File.SetUnixFileMode(entry, UnixFileMode.UserRead | UnixFileMode.UserWrite | UnixFileMode.UserExecute);
        File.WriteAllText(Path.Combine(dir, ZipInstaller.KeptManifestName), """{"app":"auto.sh"}""");
        // Called only after the script and the manifest naming auto.sh are both in the version
        // folder.
        AppInstallState.Initialize(dir);
        return dir;
    }

    private async Task<StartAppResult> Mo(string productId, TimeSpan? timeout = null)
    {
        var res = await _launcher.StartAsync(productId, "tk-1", timeout);
        // Whatever process id the result carries is recorded, whatever the outcome, so no started
        // process outlives the test.
        if (res.ProcessId is { } pid) _daMo.Add(pid);
        return res;
    }

    public override void Dispose()
    {
        // The ArgumentException catch covers a process that is no longer running when looked up,
        // and the InvalidOperationException catch covers one that exits before Kill.
        foreach (var pid in _daMo)
            try { Process.GetProcessById(pid).Kill(); } catch (ArgumentException) { } catch (InvalidOperationException) { }
        base.Dispose();
    }

    [Fact]
    public async Task StartHandsTheSessionOverThePipeAndJournalsTheApp()
    {
        var dir = CaiApp("p1", "1.0.0", ChayAutoClient);

        var res = await Mo("p1");

        Assert.Equal(StartAppOutcome.Ok, res.Outcome);
        // Exactly one request must reach the server: an open at /sessions/open carrying the token
        // passed in Mo as bearer.
        var yc = Assert.Single(_mayChu.DaNhan);
        Assert.Equal(("/sessions/open", "tk-1"), (yc.Path, yc.Bearer));
        Assert.Contains("\"product_id\":\"p1\"", yc.Body);
        // StartAsync can return before the install state turns Ok, so this polls up to 100 times
        // at 100 ms, about ten seconds.
        for (var i = 0; i < 100 && !AppInstallState.HasMatchingOk(dir); i++) await Task.Delay(100);
        Assert.True(AppInstallState.HasMatchingOk(dir));
        var chungCu = Assert.Single(AppRunJournal.Doc(dir));
        Assert.True(chungCu.Settled);
        Assert.Equal([ProcessIdentity.Capture(res.ProcessId!.Value)!.Value], chungCu.Processes);
    }

    [Fact]
    public async Task RefusedSessionStartsNothing()
    {
        var dir = CaiApp("p1", "1.0.0", ChayAutoClient);
        _phienMo = () => MayChuGia.Loi(HttpStatusCode.Unauthorized, "AUTH_EXPIRED");

        var res = await Mo("p1");

        Assert.Equal((StartAppOutcome.OpenSessionFailed, "AUTH_EXPIRED"), (res.Outcome, res.ApiError?.Code));
        Assert.Null(res.ProcessId);
        // A refused session must leave no run journal behind in the version folder.
        Assert.False(File.Exists(Path.Combine(dir, AppRunJournal.TenFile)));
    }

    [Fact]
    public async Task MissingOrTooOldInstallStopsBeforeAnySession()
    {
        CaiApp("mu", "1.1.7", ChayAutoClient);

        Assert.Equal(StartAppOutcome.NotInstalled, (await Mo("p9")).Outcome);
        Assert.Equal(StartAppOutcome.AppConQuaCu, (await Mo("mu")).Outcome);
        Assert.Empty(_mayChu.DaNhan);
    }

    [Theory]
    [InlineData("sleep 0.5; exit 7", HandoffFailure.AppConThoatSom, 7)]
    [InlineData("exec sleep 30", HandoffFailure.Timeout, null)]
    public async Task AppThatNeverTakesItsSessionFailsTheHandoff(string lenh, HandoffFailure loi, int? maThoat)
    {
        CaiApp("p1", "1.0.0", lenh);

        var res = await Mo("p1", TimeSpan.FromSeconds(2));

        Assert.Equal((StartAppOutcome.HandoffFailed, loi, maThoat), (res.Outcome, res.Handoff, res.MaThoatSom));
    }

    [Fact]
    public async Task AppWithoutEntitlementLeavesItsReasonForTheEarlyExitWatch()
    {
        CaiApp("p1", "1.0.0", ChayAutoClient);
        _phienMo = () => PhienMo(coQuyen: false);

        var res = await Mo("p1");
        var cau = await MaThoatAppCon.CauKhiChetSomAsync(res.TienTrinh!, Layout("p1").DataDir);

        Assert.Equal((StartAppOutcome.Ok, false), (res.Outcome, res.HasEntitlement));
        Assert.Equal("Tài khoản chưa được cấp quyền dùng auto này.", cau);
    }

    [Fact]
    public void RefusalRecordNeedsThreeFieldsIsCleanedCutAndNewerThanTheStart()
    {
        var luc = DateTimeOffset.UtcNow;

        // A record with only two fields and one whose first field is not a timestamp both parse to
        // null.
        Assert.Null(LyDoTuChoi.Phan($"{luc:O}|3"));
        Assert.Null(LyDoTuChoi.Phan("hom qua|3|ly do"));
        // Text after the second '|' is kept whole, including later '|', with whitespace runs
        // collapsed to one space and the ends trimmed: "  a\t\n b|c " becomes "a b|c".
        Assert.Equal(new LyDoTuChoi(luc, 3, "a b|c"), LyDoTuChoi.Phan($"{luc:O}|3|  a\t\n b|c "));
        // A 400-character reason is cut to 300 characters followed by an ellipsis.
        Assert.Equal(new string('x', 300) + "…", LyDoTuChoi.Phan($"{luc:O}|3|{new string('x', 400)}")?.LyDo);
        File.WriteAllText(LyDoTuChoi.DuongDan(Tam), $"{luc.AddMinutes(-1):O}|3|cu");
        // Doc rejects a record dated before the given start and accepts one dated exactly at it.
        Assert.Null(LyDoTuChoi.Doc(Tam, luc));
        Assert.Equal("cu", LyDoTuChoi.Doc(Tam, luc.AddMinutes(-1))?.LyDo);
    }
}
