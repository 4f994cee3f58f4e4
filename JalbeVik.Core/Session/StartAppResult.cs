/*
 * Carries the result of starting an app (its outcome, an optional API error, a handoff failure,
 * entitlement, the process, and an early exit code) and turns it into a customer-facing message.
 * MoTaChoKhach matches the outcome first. Any outcome it doesn't list falls to a second match on
 * Handoff. For an early-exit handoff with a known code, the text comes from
 * MaThoatAppCon.CauChoKhach, with a fallback when that returns null.
 */
using System.Diagnostics;
using JalbeVik.Core.Api;

namespace JalbeVik.Core.Session;

/// <summary>
/// Only Outcome is required; every other field defaults, so callers set just what their outcome
/// uses. An unmatched Handoff value, including None, gets the generic retry message.
/// </summary>
public sealed record StartAppResult(
    StartAppOutcome Outcome,
    ApiError? ApiError = null,
    HandoffFailure Handoff = HandoffFailure.None,
    bool HasEntitlement = false,
    int? ProcessId = null,
    Process? TienTrinh = null,
    /// <summary>Chỉ có khi <see cref="HandoffFailure.AppConThoatSom"/>: mã thoát của
    /// <c>JalbeVik.exe</c> con.</summary>
    int? MaThoatSom = null)
{
    /// <summary>
    /// Mô tả cho khách. <b>Không bao giờ</b> kèm URL gốc, pipe name, mã thoát hay SHA.
    /// </summary>
    public string MoTaChoKhach() => Outcome switch
    {
        StartAppOutcome.Ok => "",
        StartAppOutcome.NotInstalled => "Chưa cài auto này. Hãy tải về trước.",
        StartAppOutcome.AppConQuaCu => "Bản auto trên máy đã cũ, chưa cập nhật được bản mới. Kiểm tra kết nối rồi bấm lại.",
        StartAppOutcome.OpenSessionFailed => ApiError?.MoTaChoKhach() ?? "Không mở được phiên.",
        StartAppOutcome.LaunchFailed => "Không chạy được auto. File có thể đã bị xoá hoặc bị phần mềm diệt virus chặn.",
        _ => Handoff switch
        {
            HandoffFailure.WrongClient => "Phát hiện tiến trình lạ cố nhận phiên. Đã dừng để an toàn.",
            HandoffFailure.KhongBietClient => "Không xác định được tiến trình nhận phiên. Đã dừng để an toàn.",
            HandoffFailure.MultipleClients => "Có nhiều tiến trình cùng cố nhận phiên. Đã dừng để an toàn.",
            HandoffFailure.AppConThoatSom => MaThoatSom is { } ma
                ? MaThoatAppCon.CauChoKhach(ma) ?? "Auto đang chạy sẵn. Tìm trên thanh tác vụ."
                : "Auto đóng ngay khi vừa mở. Hãy thử lại.",
            _ => "Không chuyển được phiên cho auto. Đã dừng, vui lòng thử lại.",
        },
    };
}
