/*
 * After a handoff, waits a bounded time for the app's main window to appear or the app to exit,
 * and writes one diagnostic line about it. Never throws.
 */
using System.Diagnostics;

namespace JalbeVik.Core.Session;

public static class PipeDiagnostic
{
    public static readonly TimeSpan ThoiGianCho = TimeSpan.FromSeconds(30);

    public static async Task TheoDoiCuaSoAsync(Process process, DateTimeOffset openedAt, string productId)
    {
        try
        {
            var ketQua = "chua thay cua so";
            var dongHo = Stopwatch.StartNew();
            while (dongHo.Elapsed < ThoiGianCho)
            {
                process.Refresh();
                if (process.HasExited) { ketQua = $"da thoat, ma {process.ExitCode}"; break; }
                if (process.MainWindowHandle != IntPtr.Zero) { ketQua = "cua so da hien"; break; }
                await Task.Delay(250).ConfigureAwait(false);
            }
            Trace.WriteLine($"[pipe] {productId}: {ketQua} sau {(DateTimeOffset.UtcNow - openedAt).TotalMilliseconds:0} ms");
        }
        catch (Exception)
        {
            // Chi la chan doan.
        }
    }
}
