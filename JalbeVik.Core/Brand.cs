namespace JalbeVik.Core;

/// <summary>
/// <b>Nguồn duy nhất</b> cho mọi định danh, URL, chuỗi mặc định, key registry/env/pipe của launcher.
/// Đổi thương hiệu hoặc endpoint chỉ cần đổi ở đây.
/// </summary>
public static class Brand
{
    // ---------- Thương hiệu ----------
    public const string TenHienThi = "JalbeVik";

    // ---------- URL (chỉ điểm vào; link cụ thể do backend cấp) ----------
    /// <summary>Domain gốc — cố định. Không hiện trong UI, log hay lỗi.</summary>
    public const string ApiBase = "https://api.launcherhost.example/";
    public const string CdnBase = "https://cdn.launcherhost.example/";
    /// <summary>Biến môi trường ghi đè <see cref="ApiBase"/>.</summary>
    public const string BienApiBase = "BELRILIX_LICENSE_BASE";
    public const string TienToUserAgent = "JalbeVikLauncher/";

    // ---------- Khoá pha phát hành ----------
    public const string NhanKhoaA = "belrilix-rel-A";
    public const string NhanKhoaB = "belrilix-rel-B";

    // ---------- Salt ----------
    public const string TienToMachineId = "belrilix";
    public const string TienToHostBootId = "belrilix-boot";
    /// <summary>Entropy của DPAPI cho <c>account.dpapi</c>. <b>Không đổi</b>: đổi chuỗi này làm mọi
    /// phiên đã lưu giải mã thất bại và phải đăng nhập lại.</summary>
    public const string EntropyTaiKhoan = "belrilix-launcher-account-v1";

    // ---------- Trạng thái / thư mục ----------
    public const string ThuMucProgramData = "JalbeVik";
    public const string KhoaRegistry = @"Software\" + ThuMucProgramData;

    // ---------- Mutex & pipe ----------
    public const string TenMutex = "JalbeVik_Launcher";
    public const string TienToPipe = "BELRILIX_";

    // ---------- Biến môi trường vào app con ----------
    public const string BienRoot = "BELRILIX_ROOT";
    public const string BienChanDoanPipe = "BELRILIX_PIPE_DIAGNOSTICS";
    public const string BienAppVersionDir = "BELRILIX_APP_VERSION_DIR";
    public const string BienAppInstallId = "BELRILIX_APP_INSTALL_ID";

    // ---------- Tên file ----------
    public const string StubExe = "JalbeVik.exe";
    public const string LauncherExe = "JalbeVikLauncher.exe";

    /// <summary>Mã backend trả khi bản auto đã ngừng hỗ trợ.</summary>
    public const string MaNgungHoTro = "CLIENT_RETIRED";

    /// <summary>
    /// Sàn an toàn riêng từng app_id cho khi backend chưa trả min_client_app_version.
    /// </summary>
    public static readonly IReadOnlyDictionary<string, string> AppConToiThieu =
        new Dictionary<string, string>(StringComparer.Ordinal)
        {
            ["mu"] = "1.1.8",
        };
}
