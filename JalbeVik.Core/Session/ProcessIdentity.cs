/*
 * A process as a pid together with its start time, so a pid that the system hands out again never
 * matches. Processes are ended only through such an identity, while it still matches: never by a
 * pid alone.
 */
using System.ComponentModel;
using System.Diagnostics;

namespace JalbeVik.Core.Session;

public readonly record struct ProcessIdentity(int Pid, long StartTicksUtc)
{
    /// <summary>null khi tien trinh da mat hoac khong doc duoc.</summary>
    public static ProcessIdentity? Capture(int pid)
    {
        try
        {
            using var p = Process.GetProcessById(pid);
            return Of(p);
        }
        catch (Exception e) when (e is ArgumentException or InvalidOperationException or Win32Exception
                                      or NotSupportedException) { return null; }
    }

    internal static ProcessIdentity? Of(Process p) =>
        p.HasExited ? null : new ProcessIdentity(p.Id, p.StartTime.ToUniversalTime().Ticks);
}

public interface IProcessTerminator
{
    /// <summary>Dung tien trinh (ca cay con) chi khi danh tinh van khop; true khi da dung.</summary>
    bool TryTerminate(ProcessIdentity identity);
}

public sealed class WindowsProcessTerminator : IProcessTerminator
{
    public static readonly WindowsProcessTerminator Instance = new();

    public bool TryTerminate(ProcessIdentity identity)
    {
        try
        {
            // The identity is read from the same handle that is killed, so the pid can't be reused
            // in between.
            using var p = Process.GetProcessById(identity.Pid);
            if (ProcessIdentity.Of(p) != identity) return false;
            p.Kill(entireProcessTree: true);
            return true;
        }
        catch (Exception e) when (e is ArgumentException or InvalidOperationException or Win32Exception
                                      or NotSupportedException) { return false; }
    }
}

public static class ProcessCleanup
{
    /// <summary>Sau khi trao phien hong: dung tung tien trinh ma pipe da chung minh la cua minh.</summary>
    public static void Run(HandoffFailure failure, IEnumerable<ProcessIdentity> provenIdentities,
        IProcessTerminator terminator)
    {
        foreach (var id in provenIdentities)
            Trace.WriteLine($"[cleanup] {failure}: pid {id.Pid} {(terminator.TryTerminate(id) ? "da dung" : "khong con khop")}");
    }
}
