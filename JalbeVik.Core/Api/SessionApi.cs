/*
 * Opens a product session on the licence server for a started app, with the account token as the
 * bearer.
 */
namespace JalbeVik.Core.Api;

public sealed class SessionApi
{
    private readonly ApiClient _client;
    public SessionApi(ApiClient client) => _client = client;

    /// <summary>
    /// Posts req to sessions/open under ApiClient.LicenseBase, sending accountToken as the bearer;
    /// the reply, or the ApiError that says why it failed, comes back in the ApiResult.
    /// </summary>
    public Task<ApiResult<OpenSessionResponse>> OpenAsync(OpenSessionRequest req, string accountToken,
        CancellationToken ct = default) =>
        _client.PostAsync<OpenSessionRequest, OpenSessionResponse>(
            new Uri(ApiClient.LicenseBase, "sessions/open"), req, accountToken, ct);
}

/// <summary>
/// Goes out with snake_case field names through ApiClient's JSON options, so ProductId is sent as
/// product_id.
/// </summary>
public sealed class OpenSessionRequest
{
    public string ProductId { get; init; } = "";
    public string MachineId { get; init; } = "";
    public string ClientVersion { get; init; } = "";
    public string? ArtifactHash { get; init; }
    public long? ArtifactHashAgeS { get; init; }
    public string? HostBootId { get; init; }
}

public sealed class OpenSessionResponse
{
    public string SessionId { get; init; } = "";
    public long SessionEpoch { get; init; }
    /// <summary>
    /// A null product_id in the reply is stored as "", so ProductId is never null after reading.
    /// </summary>
    public string ProductId { get; init => field = value ?? ""; } = "";
    public string RuntimeToken { get; init; } = "";
    public int ExpiresInS { get; init; }
    public bool HasEntitlement { get; init; }
}
