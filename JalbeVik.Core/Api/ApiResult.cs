/*
 * The value every ApiClient call returns: a success with its reply, or an ApiError sorted by kind,
 * with the sentence the launcher shows the customer for it.
 */
using System.Diagnostics.CodeAnalysis;
using System.Net;

namespace JalbeVik.Core.Api;

public sealed class ApiResult<T>
{
    private ApiResult(bool isOk, T? value, ApiError? error)
    {
        IsOk = isOk;
        Value = value;
        Error = error;
    }

    [MemberNotNullWhen(true, nameof(Value))]
    [MemberNotNullWhen(false, nameof(Error))]
    public bool IsOk { get; }
    public T? Value { get; }
    public ApiError? Error { get; }

    public static ApiResult<T> Ok(T value) => new(true, value, null);
    public static ApiResult<T> Fail(ApiError error) => new(false, default, error);
}

public enum ApiFailureKind
{
    /// <summary>Mất mạng, hết giờ hoặc máy chủ lỗi (5xx).</summary>
    Infrastructure,
    /// <summary>Máy chủ từ chối (4xx trừ 429).</summary>
    Denied,
    RateLimited,
    /// <summary>Phản hồi không đọc được.</summary>
    Malformed,
}

/// <param name="HttpStatus">null khi không tới được máy chủ.</param>
public sealed record ApiError(ApiFailureKind Kind, HttpStatusCode? HttpStatus, string Code, string Message,
    int? RetryAfterS = null)
{
    public static ApiError Network(string code) => new(ApiFailureKind.Infrastructure, null, code, "");

    public bool LaNgungHoTro => Code == Brand.MaNgungHoTro;

    public string CauNgungHoTro => Message.Length > 0
        ? Message
        : "Phiên bản JalbeVik này đã ngừng hỗ trợ. Hãy tải bản mới để tiếp tục.";

    /// <summary>Câu cho khách, không kèm URL, mã lỗi hay hash.</summary>
    public string MoTaChoKhach() => Kind switch
    {
        ApiFailureKind.Denied => Message.Length > 0 ? Message : "Máy chủ từ chối yêu cầu.",
        ApiFailureKind.RateLimited => RetryAfterS is > 0
            ? $"Bạn thao tác quá nhanh. Chờ {RetryAfterS} giây rồi thử lại."
            : "Bạn thao tác quá nhanh. Chờ một lát rồi thử lại.",
        ApiFailureKind.Malformed => Message.Length > 0 ? Message : "Máy chủ trả lời không đọc được. Thử lại sau.",
        _ => HttpStatus.HasValue
            ? "Máy chủ đang gặp sự cố. Thử lại sau ít phút."
            : "Không kết nối được máy chủ. Kiểm tra mạng rồi thử lại.",
    };
}
