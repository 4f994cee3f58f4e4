using System.Diagnostics;
using System.IO;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace JalbeVik.Core.Release;

/// <summary>
/// Tính hash nội dung của một thư mục phiên bản và lưu/đọc kết quả đã ghi.
///
/// Hash tổng là SHA-256 của chuỗi bản ghi theo từng file: đường dẫn tương đối,
/// kích thước, rồi SHA-256 nội dung file. Vì bản ghi nêu tên và kích thước file
/// trước digest, phép ghép nối không mơ hồ.
/// </summary>
public static class ArtifactHasher
{
    public const string TenFileKetQua = ".artifact-hash";

    // Các file trạng thái và định danh của bản, không thuộc nội dung được băm.
    private static readonly HashSet<string> BoQua = new(StringComparer.OrdinalIgnoreCase)
    {
        TenFileKetQua,
        ".ok",
        ".manifest.json",
        ".install-id",
        ".launcher-runs.json",
    };

    public static async Task<BanBamCay?> TinhAsync(
        string thuMucVersion, CancellationToken ct = default)
    {
        if (!Directory.Exists(thuMucVersion))
            return null;

        Stopwatch tinh = System.Diagnostics.Stopwatch.StartNew();

        string goc = Path.GetFullPath(thuMucVersion).TrimEnd(Path.DirectorySeparatorChar);
        List<string> tat;
        try
        {
            tat = Directory.EnumerateFiles(goc, "*", SearchOption.AllDirectories)
                .Where(p => !BoQua.Contains(Path.GetFileName(p)))
                .ToList();
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException)
        {
            return null;
        }
        // Sắp theo đường dẫn tương đối dùng dấu '/', so sánh ordinal, để thứ tự
        // không phụ thuộc dấu phân cách của hệ điều hành.
        var danhSach = tat
            .Select(p => (ten: Path.GetRelativePath(goc, p).Replace('\\', '/'), duongDan: p))
            .OrderBy(x => x.ten, StringComparer.Ordinal)
            .ToList();

        long tongByte = 0;
        using var digestTong = System.Security.Cryptography.IncrementalHash.CreateHash(
            System.Security.Cryptography.HashAlgorithmName.SHA256);
        // Một bộ đệm 1 MB dùng chung cho mọi file.
        var dem = new byte[1024 * 1024];

        foreach (var (ten, duongDan) in danhSach)
        {
            ct.ThrowIfCancellationRequested();
            try
            {
                await using FileStream fs = new FileStream(
                    duongDan,
                    FileMode.Open,
                    FileAccess.Read,
                    FileShare.ReadWrite,
                    1024 * 1024,
                    useAsync: true);
                using IncrementalHash digestFile = System.Security.Cryptography.IncrementalHash.CreateHash(
                    System.Security.Cryptography.HashAlgorithmName.SHA256);
                long kichThuoc = 0;
                int doc;
                while ((doc = await fs.ReadAsync(dem, ct).ConfigureAwait(false)) > 0)
                {
                    digestFile.AppendData(dem, 0, doc);
                    kichThuoc += doc;
                }

                tongByte += kichThuoc;
                digestTong.AppendData(Encoding.UTF8.GetBytes($"{ten}\n{kichThuoc}\n"));
                digestTong.AppendData(digestFile.GetHashAndReset());
                digestTong.AppendData("\n"u8.ToArray());
            }
            catch (Exception e) when (e is IOException or UnauthorizedAccessException)
            {
                return null;
            }
        }

        tinh.Stop();
        // Ghi kèm boot id và tick để sau này tính được tuổi của hash trong cùng lần boot.
        return new BanBamCay
        {
            Hash = Convert.ToHexString(digestTong.GetHashAndReset()).ToLowerInvariant(),
            At = DateTimeOffset.UtcNow.ToString("O"),
            BootId = JalbeVik.Core.Machine.HostBootId.Compute() is { Length: > 0 } b ? b : null,
            TickMs = Environment.TickCount64,
            SoFile = danhSach.Count,
            SoByte = tongByte,
            Ms = tinh.ElapsedMilliseconds,
        };
    }

    /// <summary>
    /// Tuổi của hash đã ghi (giây). Trả <c>null</c> khi hash được ghi ở lần boot khác
    /// hoặc không có dấu tick, vì khi đó không tính được tuổi.
    /// </summary>
    public static (long TuoiGiay, bool TuoiCuChac)? TuoiGiay(BanBamCay ban, string bootIdHienTai)
    {
        if (ban.BootId is { Length: > 0 } b && b == bootIdHienTai && ban.TickMs > 0)
        {
            long chenhMs = Environment.TickCount64 - ban.TickMs;
            return (Math.Max(0, chenhMs / 1000), true);
        }

        return null;
    }

    /// <summary>
    /// Ghi kết quả băm vào thư mục phiên bản; lỗi đĩa hoặc quyền bị bỏ qua.
    /// </summary>
    public static void Ghi(string thuMucVersion, BanBamCay ban)
    {
        try
        {
            File.WriteAllText(Path.Combine(thuMucVersion, TenFileKetQua),
                JsonSerializer.Serialize(ban, new JsonSerializerOptions { WriteIndented = true }));
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException) { }
    }

    public static BanBamCay? Doc(string thuMucVersion)
    {
        try
        {
            string f = Path.Combine(thuMucVersion, TenFileKetQua);
            if (!File.Exists(f)) return null;
            var ketQua = JsonSerializer.Deserialize<BanBamCay>(File.ReadAllText(f));
            // Chỉ nhận bản ghi có hash SHA-256 dạng hex đủ 64 ký tự.
            return ketQua is { Hash.Length: 64 } ? ketQua : null;
        }
        catch (Exception e) when (e is JsonException or IOException or UnauthorizedAccessException)
        { return null; }
    }

    /// <summary>
    /// Băm thư mục phiên bản ở nền rồi ghi kết quả; không chờ kết thúc.
    /// </summary>
    public static void BamNenSauKhiBat(string thuMucVersion)
    {
        _ = Task.Run(async () =>
        {
            try
            {
                BanBamCay? ban = await TinhAsync(thuMucVersion).ConfigureAwait(false);
                if (ban is not null)
                    Ghi(thuMucVersion, ban);
            }
            catch (OperationCanceledException) { }
        });
    }
}

/// <summary>
/// Bản ghi kết quả băm lưu trong file <c>.artifact-hash</c>.
/// </summary>
public sealed class BanBamCay
{
    [JsonPropertyName("hash")]
    public required string Hash { get; init; }

    [JsonPropertyName("at")]
    public required string At { get; init; }

    [JsonPropertyName("boot")]
    public string? BootId { get; init; }

    [JsonPropertyName("tick_ms")]
    public long TickMs { get; init; }

    [JsonPropertyName("files")]
    public required int SoFile { get; init; }

    [JsonPropertyName("bytes")]
    public required long SoByte { get; init; }

    [JsonPropertyName("ms")]
    public required long Ms { get; init; }
}
