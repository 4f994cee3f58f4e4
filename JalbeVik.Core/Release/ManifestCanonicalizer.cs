using System.Globalization;
using System.Text;
using System.Text.Encodings.Web;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace JalbeVik.Core.Release;

/// <summary>
/// Manifest của một bản phát hành, kèm chữ ký.
/// </summary>
public sealed class ReleaseManifest
{
    [JsonPropertyName("app")] public string App { get; init; } = "";
    [JsonPropertyName("channel")] public string Channel { get; init; } = "";
    [JsonPropertyName("filename")] public string Filename { get; init; } = "";
    [JsonPropertyName("minimum_client_version")] public string MinimumClientVersion { get; init; } = "";
    [JsonPropertyName("product_id")] public string ProductId { get; init; } = "";
    [JsonPropertyName("sha256")] public string Sha256 { get; init; } = "";
    [JsonPropertyName("size")] public long Size { get; init; }
    [JsonPropertyName("version")] public string Version { get; init; } = "";
    [JsonPropertyName("url")] public string Url { get; init; } = "";

    /// <summary>
    /// Không thuộc các trường được ký.
    /// </summary>
    [JsonPropertyName("previous_version")] public string? PreviousVersion { get; init; }
    [JsonPropertyName("released_at")] public string? ReleasedAt { get; init; }

    [JsonPropertyName("signature")] public ManifestSignature? Signature { get; init; }

    /// <summary>
    /// JSON gốc lúc <c>Parse</c>; null khi đối tượng không tạo từ <c>Parse</c>.
    /// </summary>
    [JsonIgnore]
    public string? RawJson { get; private set; }

    /// <returns>null nếu JSON không hợp lệ</returns>
    public static ReleaseManifest? Parse(string json)
    {
        try
        {
            var m = JsonSerializer.Deserialize<ReleaseManifest>(json);
            if (m is not null) m.RawJson = json;
            return m;
        }
        catch (JsonException)
        {
            return null;
        }
    }
}

/// <summary>
/// Chữ ký manifest: <c>alg</c>, <c>format</c>, <c>encoding</c> phải là ES256/DER/base64.
/// </summary>
public sealed class ManifestSignature
{
    [JsonPropertyName("alg")] public string Alg { get; init; } = "";
    [JsonPropertyName("format")] public string Format { get; init; } = "";
    [JsonPropertyName("encoding")] public string Encoding { get; init; } = "";
    [JsonPropertyName("key_id")] public string KeyId { get; init; } = "";
    [JsonPropertyName("value")] public string Value { get; init; } = "";
}

public static class ManifestCanonicalizer
{
    /// <summary>
    /// Chuỗi JSON gọn của các trường được ký, theo thứ tự cố định,
    /// không thêm khoảng trắng.
    /// </summary>
    public static string BuildSignedString(ReleaseManifest m)
    {
        var sb = new StringBuilder(256);
        sb.Append('{');
        for (int i = 0; i < SignedFieldsInOrder.Length; i++)
        {
            if (i > 0) sb.Append(',');
            string field = SignedFieldsInOrder[i];
            sb.Append(JsonString(field)).Append(':');

            if (field == "size")
            {
                // size ghi dạng số nguyên theo văn hóa bất biến.
                sb.Append(m.Size.ToString(CultureInfo.InvariantCulture));
            }
            else
            {
                sb.Append(JsonString(ValueOf(m, field)));
            }
        }
        sb.Append('}');
        return sb.ToString();
    }

    public static byte[] BuildSignedBytes(ReleaseManifest m) =>
        Encoding.UTF8.GetBytes(BuildSignedString(m));

    private static string ValueOf(ReleaseManifest m, string field) => field switch
    {
        "app" => m.App,
        "channel" => m.Channel,
        "filename" => m.Filename,
        "minimum_client_version" => m.MinimumClientVersion,
        "product_id" => m.ProductId,
        "sha256" => m.Sha256,
        "version" => m.Version,
        _ => throw new ArgumentOutOfRangeException(nameof(field), field, "truong khong nam trong phan duoc ky"),
    };

    // Mã hóa chuỗi JSON với JavaScriptEncoder.UnsafeRelaxedJsonEscaping.
    private static string JsonString(string value) =>
        JsonSerializer.Serialize(value, StringEncoding);

    private static readonly string[] SignedFieldsInOrder =
    [
        "app",
        "channel",
        "filename",
        "minimum_client_version",
        "product_id",
        "sha256",
        "size",
        "version",
    ];

    private static readonly JsonSerializerOptions StringEncoding = new()
    {
        Encoder = JavaScriptEncoder.UnsafeRelaxedJsonEscaping,
    };
}
