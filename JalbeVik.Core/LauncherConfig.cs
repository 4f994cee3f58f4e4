using System.IO;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace JalbeVik.Core;

/// <summary>Cấu hình launcher lưu ở launcher.json, kèm bộ đếm gia hạn thành công và hỏng.</summary>
public sealed class LauncherConfig : Auth.IDemGiaHan
{
    [JsonPropertyName("last_product_id")]
    public string? LastProductId { get; set; }
    [JsonPropertyName("last_page")]
    public int LastPage { get; set; }
    [JsonPropertyName("gia_han_ok")]
    public long GiaHanOk { get; set; }
    [JsonPropertyName("gia_han_hong_ve_chet")]
    public long GiaHanHongVeChet { get; set; }
    [JsonPropertyName("gia_han_hong_may_chu_nac")]
    public long GiaHanHongMayChuNac { get; set; }
    [JsonPropertyName("gia_han_hong_khong_toi")]
    public long GiaHanHongKhongToi { get; set; }
    [JsonPropertyName("gia_han_hong_khong_doc_duoc")]
    public long GiaHanHongKhongDocDuoc { get; set; }

    /// <summary>Đường dẫn của instance đã Load; các bộ đếm tự lưu vào đây.</summary>
    [JsonIgnore]
    public string? DuongDan { get; set; }

    /// <inheritdoc />
    public void GhiThanhCong()
    {
        GiaHanOk++;
        TuLuu();
    }

    /// <inheritdoc />
    public void GhiHong(Auth.LyDoGiaHanHong ly)
    {
        switch (ly)
        {
            case Auth.LyDoGiaHanHong.VeChet: GiaHanHongVeChet++; break;
            case Auth.LyDoGiaHanHong.MayChuNac: GiaHanHongMayChuNac++; break;
            case Auth.LyDoGiaHanHong.KhongToiMayChu: GiaHanHongKhongToi++; break;
            default: GiaHanHongKhongDocDuoc++; break;
        }
        TuLuu();
    }

    private void TuLuu()
    {
        if (DuongDan is { Length: > 0 } duongDan)
            Save(duongDan);
    }

    public static LauncherConfig Load(string path)
    {
        try
        {
            if (!File.Exists(path)) return new LauncherConfig { DuongDan = path };
            // File chứa "null" → dùng cấu hình mặc định.
            var cf = JsonSerializer.Deserialize<LauncherConfig>(File.ReadAllText(path))
                     ?? new LauncherConfig();
            cf.DuongDan = path;
            return cf;
        }
        catch (Exception ex) when (ex is JsonException or IOException or UnauthorizedAccessException)
        {
            // Không đọc được hoặc hỏng → cấu hình mặc định.
            return new LauncherConfig { DuongDan = path };
        }
    }

    public void Save(string path)
    {
        string? tmp = null;
        try
        {
            var dir = Path.GetDirectoryName(path)!;
            Directory.CreateDirectory(dir);
            // Ghi tmp rồi Move: không để một bên mở nửa file mà đọc.
            tmp = Path.Combine(dir, $".launcher-{Guid.NewGuid():N}.tmp");
            File.WriteAllText(tmp, JsonSerializer.Serialize(this, new JsonSerializerOptions { WriteIndented = true }));
            File.Move(tmp, path, overwrite: true);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            // launcher.json là phụ — không để lỗi ghi làm sập luồng đang chạy.
            try { if (tmp != null) File.Delete(tmp); }
            catch (Exception e) when (e is IOException or UnauthorizedAccessException) { }
        }
    }
}
