/*
 * Local checks of a username and password before any request: each returns the sentence to show,
 * or null when the value is fine.
 */
namespace JalbeVik.Core.Api;

public static class AuthValidation
{
    public static string? KiemUsername(string? username) =>
        string.IsNullOrWhiteSpace(username) ? "Nhập tên đăng nhập."
        : username.Length is < 3 or > 32 ? "Tên đăng nhập dài từ 3 đến 32 ký tự."
        : username.All(c => char.IsAsciiLetterOrDigit(c) || c is '.' or '_' or '-') ? null
        : "Tên đăng nhập chỉ gồm chữ, số và . _ -";

    public static string? KiemPassword(string? password) =>
        string.IsNullOrEmpty(password) ? "Nhập mật khẩu."
        : password.Length is < 6 or > 128 ? "Mật khẩu dài từ 6 đến 128 ký tự."
        : null;
}
