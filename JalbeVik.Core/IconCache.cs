using System.IO;
using System.Net.Http;
using System.Security.Cryptography;
using System.Text;

namespace JalbeVik.Core;

/// <summary>
/// Icon tải một lần, cache xuống thư mục riêng. Thiếu → trả null.
/// Luôn dùng bản @2x.
/// </summary>
public sealed class IconCache
{
    private readonly HttpClient _http;
    private readonly string _dir;

    public IconCache(string dir, HttpClient? http = null)
    {
        _dir = dir;
        _http = http ?? new HttpClient { Timeout = TimeSpan.FromSeconds(20) };
    }

    /// <summary>
    /// Trả đường dẫn file đã cache, hoặc null nếu không tải được. Gọi trên luồng nền.
    /// </summary>
    public async Task<string?> GetAsync(string? iconUrl, CancellationToken ct = default)
    {
        if (string.IsNullOrWhiteSpace(iconUrl)) return null;
        var url = To2x(iconUrl);
        var name = Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(url)))[..24] + ".img";
        var file = Path.Combine(_dir, name);

        // Cache hợp lệ.
        if (File.Exists(file) && new FileInfo(file).Length > 0) return file;

        try
        {
            Directory.CreateDirectory(_dir);
            var bytes = await _http.GetByteArrayAsync(url, ct).ConfigureAwait(false);
            if (bytes.Length < 100) return null;
            // Ghi <cache>.<guid>.tmp rồi Move: hai nơi có thể cùng tải một icon,
            // không để một bên mở nửa file của bên kia.
            var tmp = file + "." + Guid.NewGuid().ToString("N") + ".tmp";
            await File.WriteAllBytesAsync(tmp, bytes, ct).ConfigureAwait(false);
            File.Move(tmp, file, overwrite: true);
            return file;
        }
        catch (Exception ex) when (ex is HttpRequestException or IOException or TaskCanceledException)
        {
            return null;
        }
    }

    /// <summary>/jpg/Acrylic.jpg → /jpg/Acrylic@2x.jpg</summary>
    public static string To2x(string url)
    {
        int i = url.LastIndexOf('.'), slash = url.LastIndexOf('/');
        if (i <= slash) return url;
        return url[..i] + "@2x" + url[i..];
    }
}
