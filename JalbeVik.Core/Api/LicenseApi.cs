/*
 * The licence server's account calls over ApiClient at ApiClient.LicenseBase: register, login,
 * refresh, logout and the signed-in account's products. Field names go out and come back in
 * snake_case through ApiClient's JSON options.
 */
using System.Text.Json;

namespace JalbeVik.Core.Api;

public sealed class LicenseApi
{
    private readonly ApiClient _client;
    /// <summary>Account token của phiên đang đăng nhập, đọc lúc gọi GetProductsAsync.</summary>
    private readonly Func<string?> _accountToken;

    public LicenseApi(ApiClient client, Func<string?> accountToken)
    {
        _client = client;
        _accountToken = accountToken;
    }

    private static Uri Url(string path) => new(ApiClient.LicenseBase, path);

    public Task<ApiResult<RegisterResponse>> RegisterAsync(RegisterRequest req, CancellationToken ct = default) =>
        _client.PostAsync<RegisterRequest, RegisterResponse>(Url("auth/register"), req, ct: ct);

    public Task<ApiResult<LoginResponse>> LoginAsync(LoginRequest req, CancellationToken ct = default) =>
        _client.PostAsync<LoginRequest, LoginResponse>(Url("auth/login"), req, ct: ct);

    public Task<ApiResult<LoginResponse>> RefreshAsync(RefreshRequest req, CancellationToken ct = default) =>
        _client.PostAsync<RefreshRequest, LoginResponse>(Url("auth/refresh"), req, ct: ct);

    /// <summary>Thu hồi <paramref name="accountToken"/> trên máy chủ.</summary>
    public Task<ApiResult<JsonElement>> LogoutAsync(string accountToken, CancellationToken ct = default) =>
        _client.PostAsync<object, JsonElement>(Url("auth/logout"), new object(), accountToken, ct);

    public Task<ApiResult<ProductsResponse>> GetProductsAsync(CancellationToken ct = default) =>
        _client.GetAsync<ProductsResponse>(Url("products"), _accountToken(), ct);
}

public sealed class RegisterRequest
{
    public string Username { get; init; } = "";
    public string Password { get; init; } = "";
}

public sealed class RegisterResponse;

public sealed class LoginRequest
{
    public string Username { get; init; } = "";
    public string Password { get; init; } = "";
    public string MachineId { get; init; } = "";
    public string LauncherVersion { get; init; } = "";
}

public sealed class RefreshRequest
{
    public string RefreshToken { get; init; } = "";
    public string MachineId { get; init; } = "";
    public string LauncherVersion { get; init; } = "";
}

/// <summary>Phản hồi của đăng nhập và gia hạn; các hạn là chuỗi thời điểm để AuthService tự đọc.</summary>
public sealed class LoginResponse
{
    public string? AccountToken { get; init; }
    public string? TokenExpiresAt { get; init; }
    public string? RefreshToken { get; init; }
    public string? RefreshExpiresAt { get; init; }
    public string? RefreshFamilyExpiresAt { get; init; }
    public string Username { get; init => field = value ?? ""; } = "";
}

public sealed class ProductsResponse
{
    public List<Product> Products { get; init => field = value ?? []; } = [];
}

public sealed class Product
{
    public string ProductId { get; init; } = "";
    public string Name { get; init; } = "";
    public string? IconUrl { get; init; }
}
