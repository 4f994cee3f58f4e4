/*
 * Sends JSON requests to the licence server and turns every outcome into an ApiResult value.
 * PostAsync, GetAsync and GetStringAsync each wrap a request factory and pass it to SendAsync.
 * SendAsync builds a fresh request per attempt and retries connection failures, timeouts and the
 * statuses 500, 502, 503 and 504 with a doubling delay. It sorts every other reply into success,
 * Malformed, or a server error read by ParseErrorAsync. RawSendAsync skips all of this and uses a
 * second HttpClient with no timeout, for streamed downloads. Both clients share the optional
 * handler and never dispose it.
 */
using System;
using System.Net;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Net.Http.Json;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Threading;
using System.Threading.Tasks;

namespace JalbeVik.Core.Api;

/// <summary>
/// Client HTTP cho launcher. Loi chia hai ho:
/// <list type="number">
/// <item><description>Ha tang — mat mang, het thoi gian, HTTP 500/502/503/504: thu lai voi
/// thoi gian cho tang dan, toi da 8 giay moi lan.</description></item>
/// <item><description>Nghiep vu — cac ma loi con lai: tra ve ngay, kem ma loi va thong diep
/// tu server (<see cref="ApiFailureKind.Denied"/>, 429 la <see cref="ApiFailureKind.RateLimited"/>).</description></item>
/// </list>
/// </summary>
public sealed class ApiClient
{
    /// <summary>Dia chi may chu ban quyen; bien moi truong BELRILIX_LICENSE_BASE ghi de neu hop le.</summary>
    public static readonly Uri LicenseBase =
        Uri.TryCreate(Environment.GetEnvironmentVariable("BELRILIX_LICENSE_BASE"), UriKind.Absolute, out var lb)
            ? lb : new Uri("https://license.example/");

    /// <summary>Dia chi CDN (manifest, goi cai, icon); bien moi truong BELRILIX_CDN_BASE ghi de neu hop le.</summary>
    public static readonly Uri CdnBase =
        Uri.TryCreate(Environment.GetEnvironmentVariable("BELRILIX_CDN_BASE"), UriKind.Absolute, out var cb)
            ? cb : new Uri("https://cdn.example/");

    /// <summary>
    /// SnakeCaseLower sends a property such as LauncherVersion as launcher_version, and
    /// WhenWritingNull leaves null fields out of request bodies.
    /// </summary>
    private static readonly JsonSerializerOptions Json = new()
    {
        PropertyNamingPolicy = JsonNamingPolicy.SnakeCaseLower,
        DefaultIgnoreCondition = JsonIgnoreCondition.WhenWritingNull,
    };

    private readonly HttpClient _http;
    private readonly HttpClient _httpTai;   // khong gioi han thoi gian, danh cho tai tep
    /// <summary>
    /// Counts extra attempts after the first, so the default of 3 allows up to four sends.
    /// </summary>
    private readonly int _maxInfraRetries;
    private readonly TimeSpan _firstBackoff;

    public ApiClient(HttpMessageHandler? handler = null, string launcherVersion = "0.0.0",
        int maxInfraRetries = 3, TimeSpan? firstBackoff = null, TimeSpan? timeout = null)
    {
        // With disposeHandler false, a passed handler stays owned by the caller and can back both
        // clients.
        _http = handler is null ? new HttpClient() : new HttpClient(handler, disposeHandler: false);
        // When this timeout fires, the send throws an OperationCanceledException while the
        // caller's token is not cancelled, which SendAsync treats as a retryable timeout.
        _http.Timeout = timeout ?? TimeSpan.FromSeconds(15);
        _http.DefaultRequestHeaders.UserAgent.ParseAdd($"JalbeVikLauncher/{launcherVersion}");
        _http.DefaultRequestHeaders.Accept.Add(new MediaTypeWithQualityHeaderValue("application/json"));

        _httpTai = handler is null ? new HttpClient() : new HttpClient(handler, disposeHandler: false);
        _httpTai.Timeout = Timeout.InfiniteTimeSpan; // tai tep lon khong bi cat giua chung
        _httpTai.DefaultRequestHeaders.UserAgent.ParseAdd($"JalbeVikLauncher/{launcherVersion}");

        _maxInfraRetries = maxInfraRetries;
        _firstBackoff = firstBackoff ?? TimeSpan.FromSeconds(1);
    }

    // ----------------------------------------------------------------------
    // Goi API
    // ----------------------------------------------------------------------

    public Task<ApiResult<TRes>> PostAsync<TReq, TRes>(Uri url, TReq body, string? bearer = null, CancellationToken ct = default)
        where TReq : notnull =>
        SendAsync<TRes>(() =>
        {
            // A new message is built on every call because an HttpRequestMessage can be sent only
            // once, and SendAsync calls the factory once per attempt.
            var req = new HttpRequestMessage(HttpMethod.Post, url)
            {
                Content = JsonContent.Create(body, mediaType: null, options: Json),
            };
            if (bearer is not null) req.Headers.Authorization = new AuthenticationHeaderValue("Bearer", bearer);
            return req;
        }, ct);

    public Task<ApiResult<TRes>> GetAsync<TRes>(Uri url, string? bearer = null, CancellationToken ct = default) =>
        SendAsync<TRes>(() =>
        {
            var req = new HttpRequestMessage(HttpMethod.Get, url);
            if (bearer is not null) req.Headers.Authorization = new AuthenticationHeaderValue("Bearer", bearer);
            return req;
        }, ct);

    /// <summary>Lay noi dung dang chuoi tho, khong doc JSON.</summary>
    public Task<ApiResult<string>> GetStringAsync(Uri url, CancellationToken ct = default) =>
        SendAsync<string>(() => new HttpRequestMessage(HttpMethod.Get, url), ct, rawString: true);

    /// <summary>
    /// Gui yeu cau qua <see cref="_httpTai"/> (khong gioi han thoi gian, khong thu lai), tra ve
    /// ngay khi co header de nguoi goi tu doc luong du lieu.
    /// </summary>
    public Task<HttpResponseMessage> RawSendAsync(HttpRequestMessage req, CancellationToken ct) =>
        _httpTai.SendAsync(req, HttpCompletionOption.ResponseHeadersRead, ct);

    // ----------------------------------------------------------------------
    // Gui va thu lai
    // ----------------------------------------------------------------------

    private async Task<ApiResult<T>> SendAsync<T>(Func<HttpRequestMessage> makeRequest, CancellationToken ct, bool rawString = false)
    {
        // Only the most recent infrastructure error is kept, and it is what the caller sees after
        // the last retry.
        ApiError? lastInfra = null;
        var backoff = _firstBackoff;

        // With the defaults, attempt 0 runs at once and attempts 1, 2 and 3 wait 1 s, 2 s and 4 s,
        // so about 7 s of waiting.
        for (var attempt = 0; attempt <= _maxInfraRetries; attempt++)
        {
            if (attempt > 0)
            {
                // Cancelling the caller's token during this wait throws to the caller instead of
                // returning a result.
                await Task.Delay(backoff, ct).ConfigureAwait(false);
                // Doubling stops at 8 s, so a longer retry budget waits 8 s between every later
                // attempt.
                backoff = TimeSpan.FromTicks(Math.Min(backoff.Ticks * 2, TimeSpan.FromSeconds(8).Ticks));
            }

            HttpResponseMessage resp;
            try
            {
                using var req = makeRequest();
                // The body is read here too, so the timeout and the retries below also cover a
                // reply that stalls or breaks off after its headers.
                resp = await _http.SendAsync(req, ct).ConfigureAwait(false);
            }
            catch (OperationCanceledException) when (!ct.IsCancellationRequested)
            {
                // Het thoi gian cho, khong phai nguoi goi huy.
                lastInfra = ApiError.Network("timeout");
                continue;
            }
            catch (HttpRequestException hre)
            {
                lastInfra = ApiError.Network(hre.StatusCode is { } sc ? $"http_{(int)sc}" : "unreachable");
                continue;
            }

            using (resp)
            {
                var status = resp.StatusCode;

                // Only these four statuses are retried; any other status of 500 or above goes to
                // ParseErrorAsync and comes back at once as Infrastructure.
                if (IsInfrastructure(status))
                {
                    lastInfra = new ApiError(ApiFailureKind.Infrastructure, status, $"HTTP_{(int)status}", "");
                    continue;
                }

                if (resp.IsSuccessStatusCode)
                {
                    try
                    {
                        // Only GetStringAsync sets rawString, with T as string, and the cast
                        // through object is what lets a string leave a generic method.
                        if (rawString) return ApiResult<T>.Ok((T)(object)await resp.Content.ReadAsStringAsync(ct).ConfigureAwait(false));
                        var body = await resp.Content.ReadFromJsonAsync<T>(Json, ct).ConfigureAwait(false);
                        // A body that is the JSON literal null counts as Malformed EMPTY_BODY
                        // rather than success.
                        return body is null
                            ? ApiResult<T>.Fail(new ApiError(ApiFailureKind.Malformed, status, "EMPTY_BODY", ""))
                            : ApiResult<T>.Ok(body);
                    }
                    catch (JsonException)
                    {
                        return ApiResult<T>.Fail(new ApiError(ApiFailureKind.Malformed, status, "BAD_JSON", ""));
                    }
                }

                // Cac ma loi khac: khong thu lai.
                return ApiResult<T>.Fail(await ParseErrorAsync(resp, ct).ConfigureAwait(false));
            }
        }

        // The "unknown" fallback is reached only when no attempt ran, which happens when the retry
        // count is negative.
        return ApiResult<T>.Fail(lastInfra ?? ApiError.Network("unknown"));
    }

    /// <summary>Loi ha tang: 500 / 502 / 503 / 504.</summary>
    private static bool IsInfrastructure(HttpStatusCode s) =>
        s == HttpStatusCode.InternalServerError || s is HttpStatusCode.BadGateway
            or HttpStatusCode.ServiceUnavailable or HttpStatusCode.GatewayTimeout;

    private static async Task<ApiError> ParseErrorAsync(HttpResponseMessage resp, CancellationToken ct)
    {
        var status = resp.StatusCode;
        // Stays as, for example, HTTP_404 when the body carries no usable error code.
        var code = $"HTTP_{(int)status}";
        var message = "";
        int? retryAfter = null;

        try
        {
            // Expects a body shaped as an error object with code, message and retry_after_s, and
            // any part may be absent.
            var env = await resp.Content.ReadFromJsonAsync<ErrorEnvelope>(Json, ct).ConfigureAwait(false);
            if (env?.Error is { } e)
            {
                if (!string.IsNullOrEmpty(e.Code)) code = e.Code;
                message = e.Message ?? "";
                // A value in the body wins over the Retry-After header, and a header delta of 1.2
                // s is rounded up to 2.
                retryAfter = e.RetryAfterS;
            }
        }
        catch (JsonException) { /* than khong phai JSON — chi dung ma HTTP */ }

        // Than loi khong co retry_after_s thi lay tu header Retry-After.
        retryAfter ??= (resp.Headers.RetryAfter?.Delta is { } d) ? (int)Math.Ceiling(d.TotalSeconds) : null;

        // 429 is RateLimited, a leftover status of 500 or above such as 501 is Infrastructure, and
        // anything lower such as 400, 401 or 404 is Denied.
        var kind = status == HttpStatusCode.TooManyRequests
            ? ApiFailureKind.RateLimited
            : (int)status >= 500 ? ApiFailureKind.Infrastructure : ApiFailureKind.Denied;
        return new ApiError(kind, status, code, message, retryAfter);
    }

    private sealed class ErrorEnvelope { [JsonPropertyName("error")] public ErrorBody? Error { get; set; } }
    private sealed class ErrorBody
    {
        [JsonPropertyName("code")] public string? Code { get; set; }
        [JsonPropertyName("message")] public string? Message { get; set; }
        [JsonPropertyName("retry_after_s")] public int? RetryAfterS { get; set; }
    }
}
