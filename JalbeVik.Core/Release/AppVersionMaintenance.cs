using System.Diagnostics;
using System.IO;
using System.Text.Json;

namespace JalbeVik.Core.Release;

/// <summary>
/// Dọn các thư mục phiên bản cũ của ứng dụng và ghi báo cáo dọn.
/// </summary>
[System.Runtime.Versioning.SupportedOSPlatform("windows")]
public sealed class AppVersionMaintenance
{
    /// <summary>
    /// Thời gian tối đa chờ bản mới nhất có dấu OK khớp trước khi bỏ qua lần dọn.
    /// </summary>
    public static readonly TimeSpan WaitForOk = TimeSpan.FromSeconds(10);

    private readonly IProcessIdentityProbe _processProbe;
    private readonly IAppVersionDeleteSafety _deleteSafety;
    private readonly IAppVersionDirectoryDeleter _directoryDeleter;

    public AppVersionMaintenance()
        : this(
            WindowsProcessIdentityProbe.Instance,
            WindowsAppVersionDeleteSafety.Instance,
            AppVersionDirectoryDeleter.Instance)
    {
    }

    internal AppVersionMaintenance(
        IProcessIdentityProbe processProbe,
        IAppVersionDeleteSafety deleteSafety,
        IAppVersionDirectoryDeleter directoryDeleter)
    {
        _processProbe = processProbe;
        _deleteSafety = deleteSafety;
        _directoryDeleter = directoryDeleter;
    }

    /// <summary>Không bao giờ ném lỗi cài sang bước sau vì lỗi dọn.</summary>
    public async Task TryPruneAsync(
        VersionedLayout layout, CancellationToken ct = default)
    {
        SemaphoreSlim gate = VersionOperationLocks.For(layout.Base);
        await gate.WaitAsync(ct).ConfigureAwait(false);
        try
        {
            foreach (string version in layout.ListVersions())
            {
                AppInstallState.EnsureLegacyHold(layout.VersionDir(version));
            }

            var pruner = new AppVersionPruner(
                _processProbe, _deleteSafety, _directoryDeleter);
            AppPruneReport report = pruner.Prune(layout);
            WriteReport(layout.Base, report);
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException)
        {
            // Đĩa, quyền hoặc report lỗi thì thôi lần sau. Bản mới vẫn phục vụ.
        }
        finally
        {
            gate.Release();
        }
    }

    public async Task WaitForOkAndPruneAsync(
        VersionedLayout layout, CancellationToken ct = default)
    {
        Stopwatch deadline = Stopwatch.StartNew();
        while (deadline.Elapsed < WaitForOk)
        {
            string? highest = layout.BanMoiNhat();
            if (highest is not null
                && AppInstallState.HasMatchingOk(layout.VersionDir(highest)))
            {
                await TryPruneAsync(layout, ct).ConfigureAwait(false);
                return;
            }

            await Task.Delay(100, ct).ConfigureAwait(false);
        }
    }

    private static void WriteReport(string appBase, AppPruneReport report)
    {
        try
        {
            string path = Path.Combine(appBase, ".cleanup-status.json");
            AppInstallState.WriteAtomic(path, JsonSerializer.Serialize(new
            {
                at = DateTimeOffset.UtcNow.ToString("O"),
                deleted = report.DeletedVersions,
                kept = report.KeptVersions.Select(x =>
                    new { version = x.Version, reason = x.Reason })
            }));
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException)
        {
            // Report chỉ phục vụ chẩn đoán. Không để lỗi này làm hỏng dọn.
        }
    }
}
