/*
 * Deletes a product's older version folders once its newest version has proved itself with a
 * matching .ok. A folder stays while its run journal names a live process or a launch under way,
 * while its legacy hold is from this boot, or when the safety check refuses it; each kept version
 * is reported with its reason. The probe, safety check and deleter are interfaces so the checks can
 * be swapped; the Windows* instances are the ones the launcher uses.
 */
using JalbeVik.Core.Session;

namespace JalbeVik.Core.Release;

public interface IProcessIdentityProbe
{
    /// <summary>Tien trinh cua danh tinh nay con song va van la tien trinh do.</summary>
    bool IsSameLiveProcess(ProcessIdentity identity);
}

public interface IAppVersionDeleteSafety
{
    bool IsSafe(string versionsDir, string dir, out string reason);
}

public interface IAppVersionDirectoryDeleter
{
    void Delete(string dir);
}

public sealed class WindowsProcessIdentityProbe : IProcessIdentityProbe
{
    public static readonly WindowsProcessIdentityProbe Instance = new();

    public bool IsSameLiveProcess(ProcessIdentity identity) => ProcessIdentity.Capture(identity.Pid) == identity;
}

public sealed class WindowsAppVersionDeleteSafety : IAppVersionDeleteSafety
{
    public static readonly WindowsAppVersionDeleteSafety Instance = new();

    /// <summary>Chi xoa thu muc that, nam ngay trong versions, khong phai lien ket.</summary>
    public bool IsSafe(string versionsDir, string dir, out string reason)
    {
        var info = new DirectoryInfo(dir);
        var cha = Path.GetDirectoryName(Path.TrimEndingDirectorySeparator(info.FullName));
        reason = !info.Exists ? "thu muc khong ton tai"
            : !string.Equals(cha, Path.TrimEndingDirectorySeparator(Path.GetFullPath(versionsDir)),
                StringComparison.OrdinalIgnoreCase) ? "khong nam ngay trong versions"
            : info.LinkTarget is not null || info.Attributes.HasFlag(FileAttributes.ReparsePoint)
                ? "la lien ket hoac reparse point"
            : "";
        return reason.Length == 0;
    }
}

public sealed class AppVersionDirectoryDeleter : IAppVersionDirectoryDeleter
{
    public static readonly AppVersionDirectoryDeleter Instance = new();

    public void Delete(string dir) => Directory.Delete(dir, recursive: true);
}

public sealed class AppVersionPruner
{
    private readonly IProcessIdentityProbe _probe;
    private readonly IAppVersionDeleteSafety _safety;
    private readonly IAppVersionDirectoryDeleter _deleter;

    public AppVersionPruner(IProcessIdentityProbe probe, IAppVersionDeleteSafety safety, IAppVersionDirectoryDeleter deleter)
    {
        _probe = probe;
        _safety = safety;
        _deleter = deleter;
    }

    public AppPruneReport Prune(VersionedLayout layout)
    {
        var versions = layout.ListVersions();
        var deleted = new List<string>();
        var kept = new List<AppKeptVersion>();
        if (versions.Count > 0 && !AppInstallState.HasMatchingOk(layout.VersionDir(versions[0])))
        {
            kept.AddRange(versions.Select(v => new AppKeptVersion(v, "ban moi nhat chua co .ok khop")));
            return new AppPruneReport(deleted, kept);
        }

        for (var i = 0; i < versions.Count; i++)
        {
            var dir = layout.VersionDir(versions[i]);
            if ((i == 0 ? "ban moi nhat" : LyDoGiu(layout.VersionsDir, dir)) is { } lyDo)
            {
                kept.Add(new AppKeptVersion(versions[i], lyDo));
                continue;
            }
            try
            {
                _deleter.Delete(dir);
                deleted.Add(versions[i]);
            }
            catch (Exception e) when (e is IOException or UnauthorizedAccessException)
            {
                kept.Add(new AppKeptVersion(versions[i], "xoa loi: " + e.GetType().Name));
            }
        }
        return new AppPruneReport(deleted, kept);
    }

    private string? LyDoGiu(string versionsDir, string dir)
    {
        foreach (var chung in AppRunJournal.Doc(dir))
        {
            if (chung.Processes.Any(_probe.IsSameLiveProcess)) return "tien trinh trong nhat ky van chay";
            if (!chung.Settled && chung.Launcher is { } l && _probe.IsSameLiveProcess(l)) return "dang mo app";
        }
        if (AppInstallState.LegacyHoldFromThisBoot(dir)) return "ban cai truoc khi co install id, giu trong lan boot nay";
        return _safety.IsSafe(versionsDir, dir, out var reason) ? null : reason;
    }
}

public sealed record AppPruneReport(IReadOnlyList<string> DeletedVersions, IReadOnlyList<AppKeptVersion> KeptVersions);

public sealed record AppKeptVersion(string Version, string Reason);
