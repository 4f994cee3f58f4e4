/*
 * Reads a refusal record from a one-line file in the data directory, parses it as time, code and
 * reason, and cleans the reason for display. Doc returns null for an unreadable file, a malformed
 * line, an empty cleaned reason, or a record written before the app started, allowing NhuongDongHo
 * of clock skew.
 */
using System.Globalization;

namespace JalbeVik.Core.Session;

/// <summary>
/// Lý do từ chối được ghi vào tệp <c>.tu-choi</c> trong thư mục dữ liệu:
/// một dòng gồm thời điểm ghi, mã và lý do.
/// </summary>
public sealed record LyDoTuChoi(DateTimeOffset GhiLuc, int Ma, string LyDo)
{
    public const string TenFile = ".tu-choi";

    /// <summary>Độ dài tối đa của lý do hiển thị cho khách; phần dư bị cắt
    /// và thêm dấu “…”.</summary>
    public const int DaiToiDaHienChoKhach = 300;

    /// <summary>Độ lệch đồng hồ cho phép khi so thời điểm ghi với lúc bật app.</summary>
    public static readonly TimeSpan NhuongDongHo = TimeSpan.FromSeconds(1);

    public static string DuongDan(string thuMucData) => Path.Combine(thuMucData, TenFile);

    public static LyDoTuChoi? Doc(string thuMucData, DateTimeOffset batAppLuc)
    {
        string tho;
        try { tho = File.ReadAllText(DuongDan(thuMucData)); }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException
            or ArgumentException or NotSupportedException) { return null; }
        var phanTich = Phan(tho);
        // Bỏ qua lý do được ghi trước lần bật app này.
        if (phanTich is null || phanTich.GhiLuc < batAppLuc - NhuongDongHo) return null;
        return phanTich;
    }

    /// <summary>Phân tích dòng dạng <c>thời điểm|mã|lý do</c> theo culture bất biến,
    /// rồi làm sạch lý do.</summary>
    internal static LyDoTuChoi? Phan(string? dong)
    {
        if (string.IsNullOrWhiteSpace(dong)) return null;
        // Splitting into at most three parts keeps any further '|' in the reason, so "t|5|a|b"
        // gives the reason "a|b".
        var ph = dong.Trim().Split('|', 3);
        if (ph.Length != 3) return null;
        if (!DateTimeOffset.TryParse(ph[0], CultureInfo.InvariantCulture,
            DateTimeStyles.RoundtripKind, out var luc)) return null;
        if (!int.TryParse(ph[1].Trim(), NumberStyles.Integer, CultureInfo.InvariantCulture, out var ma))
            return null;
        var sach = LamSach(ph[2]);
        // A reason that cleans down to nothing makes the whole record null.
        return sach.Length == 0 ? null : new LyDoTuChoi(luc, ma, sach);
    }

    private static string LamSach(string tho)
    {
        // The capacity is capped at 301 characters, since at most that many are kept before the
        // cut.
        var sb = new System.Text.StringBuilder(Math.Min(tho.Length, DaiToiDaHienChoKhach + 1));
        bool cachTrang = false;
        foreach (var c in tho)
        {
            // Runs of whitespace or control characters become one space, and leading and trailing
            // runs vanish, so "  a\t\n b " becomes "a b".
            if (char.IsWhiteSpace(c) || char.IsControl(c)) { cachTrang = true; continue; }
            if (cachTrang && sb.Length > 0) sb.Append(' ');
            cachTrang = false;
            sb.Append(c);
        }
        var kq = sb.ToString();
        // A longer result keeps its first 300 characters plus "…", giving 301 characters in total.
        return kq.Length <= DaiToiDaHienChoKhach
            ? kq : kq[..DaiToiDaHienChoKhach] + "…";
    }
}
