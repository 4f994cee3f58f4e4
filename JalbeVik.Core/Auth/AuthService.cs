/*
 * Turns licence-server calls into session decisions that the UI reads as values, not exceptions.
 * MoPhienAsync loads the stored session and picks one path. It can enter directly while the access
 * token is usable, renew through GiaHanAsync when a refresh token exists, or replay the saved
 * password through LoginAsync. Each failure is then sorted by its Kind and Code into clearing the
 * store, keeping it and reporting VeMatKetNoi, or returning BiNgungHoTro. DungTuPhanHoi is the
 * only place that turns a login or refresh reply into a StoredAccount. TokenStore is the only
 * shared state: each flow reads it at the start and writes or clears it at the end.
 */
using System;
using System.Globalization;
using System.Threading;
using System.Threading.Tasks;
using JalbeVik.Core.Api;

namespace JalbeVik.Core.Auth;

/// <summary>
/// Điều phối tài khoản quanh <see cref="LicenseApi"/> + <see cref="TokenStore"/>. Kết quả trả về
/// là giá trị (phân loại thành công / lỗi), không ném ngoại lệ vì lý do nghiệp vụ — tầng UI tự
/// quyết dựa trên kiểu lỗi, không bắt lỗi rồi đoán từ chuỗi thông điệp.
/// </summary>
public sealed class AuthService
{
    private readonly LicenseApi _api;
    private readonly TokenStore _store;
    /// <summary>
    /// Called on every login and refresh request rather than once, so each request carries the
    /// machine id as it is at that moment.
    /// </summary>
    private readonly Func<string> _machineId;
    private readonly string _launcherVersion;
    /// <summary>
    /// Optional, and every use is null-conditional, so without it renewal outcomes are simply not
    /// recorded.
    /// </summary>
    private readonly IDemGiaHan? _dem;

    public AuthService(LicenseApi api, TokenStore store, Func<string> machineId, string launcherVersion,
        IDemGiaHan? dem = null)
    {
        _api = api;
        _store = store;
        _machineId = machineId;
        _launcherVersion = launcherVersion;
        _dem = dem;
    }

    /// <summary>Phiên lưu trong máy, nếu còn dùng được cục bộ. Không gọi mạng.</summary>
    public StoredAccount? Current()
    {
        var acc = _store.Load();
        // Uses the default one-minute margin. For example, a token expiring at 10:00:00 checked at
        // 9:59:30 gives 10:00:30, which is not before expiry, so null is returned even though the
        // file still holds a session.
        return acc?.IsUsable() == true ? acc : null;
    }

    /// <summary>
    /// Khởi động phần mềm: vào luôn bằng phiên cục bộ khi còn hạn (không gọi mạng). Hết hạn thì
    /// gia hạn bằng refresh token, hoặc đăng nhập lại bằng mật khẩu đã lưu. Server từ chối
    /// → xóa phiên rồi quay về đăng nhập; lỗi hạ tầng → giữ phiên và báo mất kết nối.
    /// </summary>
    public async Task<MoPhienKetQua> MoPhienAsync(CancellationToken ct = default)
    {
        var acc = _store.Load();
        // Load returns null alike for a missing, empty, undecryptable or token-less file, so all
        // of them land here.
        if (acc is null) return MoPhienKetQua.ChuaDangNhap();
        if (acc.IsUsable()) return MoPhienKetQua.Vao(acc);

        // Phiên hết hạn nhưng còn refresh token — gia hạn lặng lẽ, không cần đăng nhập lại.
        if (acc.CoTheGiaHan) return await GiaHanAsync(acc, ct).ConfigureAwait(false);

        // Không có refresh token — đường dự phòng: đăng nhập lại nếu còn mật khẩu.
        if (!acc.CoTheTuDangNhapLai)
        {
            // With neither a refresh token nor a password nothing can revive the session, so the
            // file is removed and later starts stop at the null check above.
            _store.Clear();
            return MoPhienKetQua.ChuaDangNhap();
        }

        // Password is non-empty here because CoTheTuDangNhapLai held, and LoginAsync writes the
        // new session to the store itself on success.
        var relogin = await LoginAsync(acc.Username, acc.Password!, ct).ConfigureAwait(false);
        if (relogin.IsOk) return MoPhienKetQua.Vao(relogin.Value!);

        // Checked before the identity refusal, so this case returns without clearing the stored
        // session.
        if (relogin.Error!.LaNgungHoTro)
            return MoPhienKetQua.BiNgungHoTro(relogin.Error.CauNgungHoTro!, acc.Username);
        // Only a Denied error with one of the listed codes clears the store. Rate limiting,
        // malformed replies, infrastructure failures, LoginAsync's own TOKEN_STORE_WRITE and any
        // other Denied code all keep the session and report VeMatKetNoi.
        if (LaServerTuChoiDanhTinh(relogin.Error))
        {
            _store.Clear();
            return MoPhienKetQua.ChuaDangNhap(acc.Username);
        }
        return MoPhienKetQua.VeMatKetNoi(acc.Username);
    }

    /// <summary>Gia hạn phiên lặng lẽ bằng refresh token — người thường không thấy gì.</summary>
    private async Task<MoPhienKetQua> GiaHanAsync(StoredAccount acc, CancellationToken ct)
    {
        var r = await _api.RefreshAsync(new RefreshRequest
        {
            RefreshToken = acc.RefreshToken!,
            MachineId = _machineId(),
            LauncherVersion = _launcherVersion,
        }, ct).ConfigureAwait(false);

        if (!r.IsOk)
        {
            // Ghi nhận nguyên nhân hỏng, rồi mới quyết định xóa phiên hay giữ lại.
            if (r.Error!.LaNgungHoTro)
                return MoPhienKetQua.BiNgungHoTro(r.Error.CauNgungHoTro!, acc.Username);
            // Placed after the LaNgungHoTro return, so that case is never recorded, while every
            // other failure is recorded exactly once before the keep-or-clear choice.
            _dem?.GhiHong(PhanLoaiHong(r.Error));
            // For example, Denied with REFRESH_INVALID clears the store and asks for login. A 503
            // or a RateLimited reply keeps the expired session, so the next start can try again.
            if (LaVeGiaHanChet(r.Error))
            {
                _store.Clear();
                return MoPhienKetQua.ChuaDangNhap(acc.Username);
            }
            return MoPhienKetQua.VeMatKetNoi(acc.Username);
        }

        // Phản hồi thiếu token hoặc hạn token không đọc được thì xem như chưa gia hạn được:
        // giữ phiên và báo mất kết nối.
        var phien = DungTuPhanHoi(r.Value!, acc.Username, matKhauLui: null);
        // Neither GhiHong nor GhiThanhCong is called on this path.
        if (phien is null) return MoPhienKetQua.VeMatKetNoi(acc.Username);

        // On a failed write, the expired session on disk is removed and the renewed one lives only
        // in memory for this run, so the next start begins at ChuaDangNhap.
        if (!_store.Save(phien))
        {
            _store.Clear();
            return MoPhienKetQua.VaoKemCanhBao(phien,
                "Khong luu duoc phien dang nhap vao may (dia day hoac bi chan ghi). "
                + "Lan sau mo JalbeVik se phai dang nhap lai.");
        }
        _dem?.GhiThanhCong();
        return MoPhienKetQua.Vao(phien);
    }

    /// <summary>
    /// Phân loại lý do gia hạn hỏng theo nguyên nhân: vé bị từ chối → phiên chết; lỗi hạ tầng
    /// có mã HTTP → máy chủ lỗi, không có mã → không tới được máy chủ; còn lại là phản hồi
    /// không đọc được.
    /// </summary>
    internal static LyDoGiaHanHong PhanLoaiHong(ApiError e)
    {
        // Checked first because VeChet errors are also Denied. A Denied error with any other code,
        // a RateLimited error or a Malformed error all end at KhongDocDuoc, while Infrastructure
        // with status 503 gives MayChuNac.
        if (LaVeGiaHanChet(e)) return LyDoGiaHanHong.VeChet;
        if (e.Kind == ApiFailureKind.Infrastructure)
            return e.HttpStatus.HasValue ? LyDoGiaHanHong.MayChuNac : LyDoGiaHanHong.KhongToiMayChu;
        return LyDoGiaHanHong.KhongDocDuoc;
    }

    /// <summary>
    /// MACHINE_MISMATCH counts only here, on renewal, and BAD_CREDENTIALS, AUTH_INVALID and
    /// LOGIN_SUPERSEDED count only for password re-login, while ACCOUNT_DISABLED ends both.
    /// </summary>
    internal static bool LaVeGiaHanChet(ApiError e) =>
        e.Kind == ApiFailureKind.Denied
        && e.Code is "REFRESH_INVALID" or "ACCOUNT_DISABLED" or "MACHINE_MISMATCH";

    /// <summary>
    /// Dựng phiên từ phản hồi thành công. Thiếu token hoặc hạn token không đọc được thì trả
    /// null để người gọi quyết định. Có refresh token thì không giữ mật khẩu.
    /// </summary>
    private static StoredAccount? DungTuPhanHoi(LoginResponse r, string usernameDuPhong, string? matKhauLui)
    {
        // The access token and its expiry are both required, and AssumeUniversal reads a timestamp
        // without an offset as UTC rather than local time.
        if (string.IsNullOrEmpty(r.AccountToken)
            || !DateTimeOffset.TryParse(r.TokenExpiresAt, null, DateTimeStyles.AssumeUniversal, out var exp))
            return null;

        // Whether a refresh token is present decides which credential is kept, so a session built
        // here never holds both a refresh token and a password.
        var hoiPhuc = !string.IsNullOrEmpty(r.RefreshToken);
        DateTimeOffset? vongHan = null, hanGoc = null;
        // Unlike the access expiry, a missing or unreadable refresh expiry just stays null and
        // does not reject the reply.
        if (DateTimeOffset.TryParse(r.RefreshExpiresAt, null, DateTimeStyles.AssumeUniversal, out var v1))
            vongHan = v1.ToUniversalTime();
        if (DateTimeOffset.TryParse(r.RefreshFamilyExpiresAt, null,
            DateTimeStyles.AssumeUniversal, out var v2))
            hanGoc = v2.ToUniversalTime();
        // SavedAt is stamped when the session is built, and an empty username from the server
        // falls back to the caller's.
        return new StoredAccount
        {
            AccountToken = r.AccountToken,
            Username = r.Username.Length > 0 ? r.Username : usernameDuPhong,
            TokenExpiresAt = exp.ToUniversalTime(),
            SavedAt = DateTimeOffset.UtcNow,
            RefreshToken = hoiPhuc ? r.RefreshToken : null,
            RefreshExpiresAt = hoiPhuc ? vongHan : null,
            RefreshFamilyExpiresAt = hoiPhuc ? hanGoc : null,
            // Chỉ giữ mật khẩu khi không có refresh token
            Password = hoiPhuc ? null : matKhauLui,
        };
    }

    /// <summary>Server khẳng định cách đăng nhập cũ không dùng được nữa — an toàn để xóa phiên.</summary>
    private static bool LaServerTuChoiDanhTinh(ApiError e) =>
        e.Kind == ApiFailureKind.Denied
        && e.Code is "BAD_CREDENTIALS" or "ACCOUNT_DISABLED" or "AUTH_INVALID" or "LOGIN_SUPERSEDED";

    /// <summary>
    /// Tạo tài khoản. Kiểm tên và mật khẩu cục bộ qua <see cref="AuthValidation"/> trước khi
    /// gọi mạng để báo lỗi nhập ngay.
    /// </summary>
    public Task<ApiResult<RegisterResponse>> RegisterAsync(string username, string password,
        CancellationToken ct = default)
    {
        // A non-null text from either check is the error. The username check runs first and wins,
        // and the error is shaped like a server INVALID_REQUEST refusal so the UI handles both the
        // same way.
        if ((AuthValidation.KiemUsername(username) ?? AuthValidation.KiemPassword(password)) is { } loi)
            return Task.FromResult(ApiResult<RegisterResponse>.Fail(
                new ApiError(ApiFailureKind.Denied, null, "INVALID_REQUEST", loi)));

        // Registration never touches the store, so it does not sign the user in.
        return _api.RegisterAsync(new RegisterRequest { Username = username, Password = password }, ct);
    }

    /// <summary>
    /// Đăng nhập và cất phiên xuống máy. Phản hồi không dựng được phiên, hoặc không lưu được
    /// phiên, đều trả về lỗi.
    /// </summary>
    public async Task<ApiResult<StoredAccount>> LoginAsync(string username, string password,
        CancellationToken ct = default)
    {
        var r = await _api.LoginAsync(new LoginRequest
        {
            Username = username,
            Password = password,
            MachineId = _machineId(),
            LauncherVersion = _launcherVersion,
        }, ct).ConfigureAwait(false);

        // Server errors pass through unchanged and the store is not touched, so any earlier
        // session stays on disk.
        if (!r.IsOk) return ApiResult<StoredAccount>.Fail(r.Error!);
        // The typed password is offered as the fallback and is kept only when the reply carries no
        // refresh token.
        var acc = DungTuPhanHoi(r.Value!, username, matKhauLui: password);
        if (acc is null)
            return ApiResult<StoredAccount>.Fail(new ApiError(
                ApiFailureKind.Malformed, null, "BAD_LOGIN_BODY", ""));
        // Reported as a failure even though the server accepted the login, so the caller never
        // gets a signed-in state that will not survive a restart.
        if (!_store.Save(acc))
            // Không để đăng nhập được nhưng lần sau phải nhập lại mà không hiểu tại sao.
            return ApiResult<StoredAccount>.Fail(new ApiError(
                ApiFailureKind.Malformed, null, "TOKEN_STORE_WRITE",
                "Không lưu được phiên đăng nhập vào máy."));

        return ApiResult<StoredAccount>.Ok(acc);
    }

    /// <summary>
    /// Thu hồi token trên server rồi xóa cục bộ. Dù thu hồi có thành hay không, token cục bộ
    /// vẫn bị xóa — nhưng báo trung thực MỨC ĐỘ: token chưa thu hồi được ở server <b>vẫn
    /// dùng được tới khi hết hạn</b>.
    /// </summary>
    public async Task<LogoutOutcome> LogoutAsync(CancellationToken ct = default)
    {
        var acc = _store.Load();
        if (acc is null) return LogoutOutcome.TokenAlreadyInvalid; // không có gì để thu hồi

        // Revocation runs before clearing because the token to revoke is read from the stored
        // session.
        var r = await _api.LogoutAsync(acc.AccountToken, ct).ConfigureAwait(false);
        _store.Clear(); // dù thu hồi được hay không, vẫn xóa cục bộ

        if (r.IsOk) return LogoutOutcome.ServerRevoked;
        // Hạ tầng (server chết/mạng rớt) → chưa thu hồi được ở server; token vẫn dùng được tới hạn.
        // Từ chối (đã vô hiệu rồi) → không có gì để thu hồi.
        return r.Error!.Kind == ApiFailureKind.Infrastructure
            ? LogoutOutcome.LocalOnlyServerUnreachable
            : LogoutOutcome.TokenAlreadyInvalid;
    }
}
