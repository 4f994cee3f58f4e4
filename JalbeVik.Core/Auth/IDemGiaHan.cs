/*
 * Counts each silent renewal's outcome (LauncherConfig keeps the counts in launcher.json), with the
 * reason a renewal failed.
 */
namespace JalbeVik.Core.Auth;

public interface IDemGiaHan
{
    /// <summary>Một lần gia hạn thành công.</summary>
    void GhiThanhCong();

    /// <summary>Một lần gia hạn hỏng, theo nguyên nhân.</summary>
    void GhiHong(LyDoGiaHanHong ly);
}

public enum LyDoGiaHanHong
{
    /// <summary>Máy chủ từ chối refresh token: phiên đã chết.</summary>
    VeChet,
    /// <summary>Tới được máy chủ nhưng máy chủ lỗi.</summary>
    MayChuNac,
    KhongToiMayChu,
    KhongDocDuoc,
}
