/*
 * Describes the result of opening a login session. The factory methods give the valid
 * combinations: an account, an account with a warning, lost connection, not signed in, and stopped
 * support.
 */
using System.Runtime.Versioning;

namespace JalbeVik.Core.Auth;

[SupportedOSPlatform("windows")]
public sealed record MoPhienKetQua(
    StoredAccount? Acc,
    bool          MatKetNoi,
    string?       GoiYUsername,
    string?       CanhBao     = null,
    string?       NgungHoTro  = null)
{
    /// <summary>
    /// The message goes into NgungHoTro and Acc stays null.
    /// </summary>
    public static MoPhienKetQua BiNgungHoTro(string cau, string? username) =>
        new(null, false, username, null, cau);
    public static MoPhienKetQua Vao(StoredAccount a) => new(a, false, null);
    public static MoPhienKetQua VaoKemCanhBao(StoredAccount a, string canhBao) => new(a, false, null, canhBao);
    /// <summary>
    /// This is the only factory that sets MatKetNoi to true.
    /// </summary>
    public static MoPhienKetQua VeMatKetNoi(string username) => new(null, true, username);
    public static MoPhienKetQua ChuaDangNhap(string? username = null) => new(null, false, username);
}
