/*
 * Holds one saved session in the JSON shape that TokenStore encrypts, with snake_case keys fixed
 * by attributes. It answers local questions about the session without any network call: whether
 * the access token is still usable, whether it can be renewed, whether the saved password allows a
 * re-login, and how many days remain before the refresh family ends.
 */
using System;
using System.Text.Json.Serialization;

namespace JalbeVik.Core.Auth;

/// <summary>
/// Phiên đăng nhập lưu trong máy: account token, hạn dùng, refresh token và (chỉ khi không có
/// refresh token) mật khẩu để đăng nhập lại.
/// </summary>
public sealed class StoredAccount
{
    /// <summary>
    /// The required members make deserializing a file that lacks these keys throw JsonException,
    /// which TokenStore.Load turns into no session.
    /// </summary>
    [JsonPropertyName("account_token")] public required string AccountToken { get; init; }

    [JsonPropertyName("username")] public required string Username { get; init; }

    [JsonPropertyName("token_expires_at")] public required DateTimeOffset TokenExpiresAt { get; init; }
    [JsonPropertyName("saved_at")] public required DateTimeOffset SavedAt { get; init; }

    /// <summary>Refresh token dùng để gia hạn account token.</summary>
    [JsonPropertyName("refresh_token")] public string? RefreshToken { get; init; }

    [JsonPropertyName("refresh_expires_at")] public DateTimeOffset? RefreshExpiresAt { get; init; }

    [JsonPropertyName("refresh_family_expires_at")] public DateTimeOffset? RefreshFamilyExpiresAt { get; init; }

    /// <summary>Mật khẩu để đăng nhập lại, chỉ có khi phiên không có refresh token.</summary>
    [JsonPropertyName("password")] public string? Password { get; init; }

    /// <summary>Account token còn hạn sau khoảng dự phòng (mặc định 1 phút).</summary>
    public bool IsUsable(TimeSpan? margin = null) =>
        DateTimeOffset.UtcNow + (margin ?? TimeSpan.FromMinutes(1)) < TokenExpiresAt;

    /// <summary>Có refresh token để gia hạn mà không cần đăng nhập lại.</summary>
    public bool CoTheGiaHan => !string.IsNullOrEmpty(RefreshToken);

    /// <summary>
    /// Số ngày còn lại trước khi phải đăng nhập lại; null nếu không biết hạn, 0 nếu đã hết.
    /// </summary>
    public int? NgayConLaiTruocKhiPhaiDangNhapLai()
    {
        // Only the family expiry counts here, so a session kept by password alone always yields
        // null.
        if (RefreshFamilyExpiresAt is not { } han) return null;
        var con = han - DateTimeOffset.UtcNow;
        // The cast truncates, so 2.9 days left gives 2, and any past expiry gives 0.
        return con <= TimeSpan.Zero ? 0 : (int)con.TotalDays;
    }

    /// <summary>Đăng nhập lại được bằng tên và mật khẩu đã lưu.</summary>
    public bool CoTheTuDangNhapLai => !string.IsNullOrEmpty(Password) && Username.Length > 0;
}
