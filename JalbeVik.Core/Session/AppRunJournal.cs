/*
 * The run journal of a version folder (.launcher-runs.json): one entry per launch, with the
 * launcher that started it, the processes it owns and whether the launch has settled. The pruner
 * keeps a version while an entry names a live process or a launch under way.
 */
using System.Text.Json;
using JalbeVik.Core.Release;

namespace JalbeVik.Core.Session;

public static class AppRunJournal
{
    public const string TenFile = ".launcher-runs.json";
    private static readonly object Khoa = new();

    public sealed class ChungCu
    {
        public string Id { get; set; } = "";
        public ProcessIdentity? Launcher { get; set; }
        public ProcessIdentity[] Processes { get; set; } = [];
        public bool Settled { get; set; }
    }

    public static bool TryBegin(string versionDir, out string? entryId)
    {
        var id = Guid.NewGuid().ToString("N");
        entryId = Sua(versionDir, ds => ds.Add(new ChungCu { Id = id, Launcher = ProcessIdentity.Capture(Environment.ProcessId) }))
            ? id : null;
        return entryId is not null;
    }

    public static bool TryUpdate(string versionDir, string entryId, IReadOnlyList<ProcessIdentity> identities,
        bool settled) =>
        Sua(versionDir, ds =>
        {
            if (ds.Find(c => c.Id == entryId) is not { } c) return;
            c.Processes = [.. identities];
            c.Settled = settled;
        });

    public static IReadOnlyList<ChungCu> Doc(string versionDir)
    {
        lock (Khoa) return DocFile(versionDir);
    }

    private static List<ChungCu> DocFile(string versionDir)
    {
        try { return JsonSerializer.Deserialize<List<ChungCu>>(File.ReadAllText(Path.Combine(versionDir, TenFile))) ?? []; }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException or JsonException) { return []; }
    }

    private static bool Sua(string versionDir, Action<List<ChungCu>> sua)
    {
        lock (Khoa)
        {
            try
            {
                var ds = DocFile(versionDir);
                sua(ds);
                AppInstallState.WriteAtomic(Path.Combine(versionDir, TenFile), JsonSerializer.Serialize(ds));
                return true;
            }
            catch (Exception e) when (e is IOException or UnauthorizedAccessException) { return false; }
        }
    }
}
