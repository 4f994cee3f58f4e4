/*
 * Turns an app's early exit into a sentence for the customer: the refusal the app left in .tu-choi,
 * or the meaning of an exit code that tells of a failed start (the runtime or a DLL missing, an
 * unhandled .NET exception).
 */
using System.ComponentModel;
using System.Diagnostics;

namespace JalbeVik.Core.Session;

public static class MaThoatAppCon
{
    /// <summary>Thoi gian nhin app con sau khi mo.</summary>
    public static readonly TimeSpan ThoiGianNhin = TimeSpan.FromSeconds(10);

    /// <summary>null khi ma thoat khong bao mot lan mo hong.</summary>
    public static string? CauChoKhach(int exitCode) => unchecked((uint)exitCode) switch
    {
        0x80008096 or 0x80008083 => "Máy chưa có .NET runtime mà auto cần. Cài .NET Desktop Runtime rồi mở lại.",
        0xC0000135 or 0xC000007B => "Máy thiếu thư viện (DLL) mà auto cần. Cài Visual C++ Redistributable rồi mở lại.",
        0xE0434352 => "Auto gặp lỗi ngay khi khởi động. Hãy thử lại hoặc liên hệ hỗ trợ JalbeVik.",
        _ => null,
    };

    /// <summary>null khi app con van chay sau <see cref="ThoiGianNhin"/>.</summary>
    public static async Task<string?> CauKhiChetSomAsync(Process process, string dataDir)
    {
        DateTimeOffset batLuc;
        try { batLuc = process.StartTime; }
        catch (Exception e) when (e is InvalidOperationException or Win32Exception or NotSupportedException)
        {
            batLuc = DateTimeOffset.UtcNow - ThoiGianNhin;
        }

        using var han = new CancellationTokenSource(ThoiGianNhin);
        try { await process.WaitForExitAsync(han.Token).ConfigureAwait(false); }
        catch (OperationCanceledException) { return null; }

        return LyDoTuChoi.Doc(dataDir, batLuc)?.LyDo
               ?? CauChoKhach(process.ExitCode)
               ?? "Auto tự đóng ngay sau khi mở. Hãy thử lại.";
    }
}
