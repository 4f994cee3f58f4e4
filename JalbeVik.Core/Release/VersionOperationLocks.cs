/*
 * One gate per product folder, shared by UpdateFlow and AppVersionMaintenance, so an update and a
 * prune of the same product never interleave.
 */
using System.Collections.Concurrent;

namespace JalbeVik.Core.Release;

public static class VersionOperationLocks
{
    private static readonly ConcurrentDictionary<string, SemaphoreSlim> Gates = new(StringComparer.OrdinalIgnoreCase);

    public static SemaphoreSlim For(string baseDir) =>
        Gates.GetOrAdd(Path.GetFullPath(baseDir), _ => new SemaphoreSlim(1, 1));
}
