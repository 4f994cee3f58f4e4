/*
 * The marker files of a version folder. AppInstallState keeps its install id, the .ok that the
 * started app writes with that id once it runs, and the legacy hold of a folder installed before
 * ids. InstallAttemptState marks an unpacking .tmp folder with the identity of the process doing
 * it, so no one removes it while that process lives.
 */
using System.Text.Json;
using JalbeVik.Core.Machine;
using JalbeVik.Core.Session;

namespace JalbeVik.Core.Release;

public static class AppInstallState
{
    public const string InstallIdFile = ".install-id";
    public const string LegacyHoldFile = ".legacy-hold-boot";

    /// <summary>Ghi install id moi cho thu muc version.</summary>
    public static void Initialize(string versionDir) =>
        WriteAtomic(Path.Combine(versionDir, InstallIdFile), Guid.NewGuid().ToString("N"));

    public static string? ReadInstallId(string versionDir) => DocGon(Path.Combine(versionDir, InstallIdFile));

    /// <summary>.ok chua dung install id cua thu muc: app cua lan cai nay da chay duoc.</summary>
    public static bool HasMatchingOk(string versionDir) =>
        ReadInstallId(versionDir) is { } id && DocGon(Path.Combine(versionDir, VersionedLayout.OkFileName)) == id;

    public static void WriteAtomic(string path, string text)
    {
        var tmp = $"{path}.{Guid.NewGuid():N}.tmp";
        File.WriteAllText(tmp, text);
        File.Move(tmp, path, overwrite: true);
    }

    /// <summary>Thu muc cai truoc khi co install id: ghi boot hien tai mot lan.</summary>
    public static void EnsureLegacyHold(string versionDir)
    {
        var hold = Path.Combine(versionDir, LegacyHoldFile);
        if (ReadInstallId(versionDir) is null && !File.Exists(hold))
            WriteAtomic(hold, HostBootId.Compute());
    }

    internal static bool LegacyHoldFromThisBoot(string versionDir) =>
        DocGon(Path.Combine(versionDir, LegacyHoldFile)) is { } boot && boot == HostBootId.Compute();

    private static string? DocGon(string path)
    {
        try
        {
            var s = File.ReadAllText(path).Trim();
            return s.Length > 0 ? s : null;
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException) { return null; }
    }
}

public static class InstallAttemptState
{
    public const string MarkerFile = ".installing.json";

    public static bool TryMarkActive(string tempDir)
    {
        try
        {
            if (ProcessIdentity.Capture(Environment.ProcessId) is not { } self) return false;
            File.WriteAllText(Path.Combine(tempDir, MarkerFile), JsonSerializer.Serialize(self));
            return true;
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException) { return false; }
    }

    /// <summary>False while the process named in the marker still lives.</summary>
    public static bool CanRemoveExisting(string tempDir, IProcessIdentityProbe probe, out string reason)
    {
        ProcessIdentity? chu = null;
        try { chu = JsonSerializer.Deserialize<ProcessIdentity>(File.ReadAllText(Path.Combine(tempDir, MarkerFile))); }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException or JsonException) { }
        reason = chu is { } c && probe.IsSameLiveProcess(c) ? $"tien trinh {c.Pid} van dang cai vao day" : "";
        return reason.Length == 0;
    }
}
