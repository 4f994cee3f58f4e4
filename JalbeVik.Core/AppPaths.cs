namespace JalbeVik.Core;

/// <summary>
/// Nơi cài thật. <b>Mọi thứ ghi state/token/log nằm dưới Root</b> và thư viện dùng
/// <b>không dựa vào <c>AppContext.BaseDirectory</c></b>, để hash cả cây local (manifest) và
/// hash từng file ở server (<c>JalbeVik.Files.Sinh.ManifestSource</c>) cho cùng kết quả —
/// path tương đối của cả hai bên đều tính từ đây.
/// </summary>
public static class AppPaths
{
    /// <summary>Ghi đè cho dev/smoke: trỏ root kiểu legacy.</summary>
    public const string RootEnvVar = Brand.BienRoot;

    private static readonly Lazy<string> _root = new(ResolveRoot);
    public static string Root => _root.Value;

    public static string UserData => Path.Combine(Root, "UserData");
    public static string Apps => Path.Combine(Root, "Apps");
    public static string AccountTokenFile => Path.Combine(UserData, "account.dpapi");
    public static string LauncherConfigFile => Path.Combine(UserData, "launcher.json");
    public static string Downloads => Path.Combine(UserData, "downloads");

    public static readonly string[] StubNames = new[] { Brand.StubExe };
    public static string StubExe => StubNames.Select(n => Path.Combine(Root, n))
                                              .FirstOrDefault(File.Exists) ?? Path.Combine(Root, StubNames[0]);

    /// <summary>
    /// Tên thư mục phiên bản đang chạy nếu BaseDirectory nằm dưới
    /// <c>Root/versions/&lt;tên&gt;/</c>; ngược lại null (smoke/dev hoặc bố cục legacy).
    /// </summary>
    public static bool IsVersionedLayout => RunningVersionDirName != null;
    public static string? RunningVersionDirName
    {
        get
        {
            var baseDir = AppContext.BaseDirectory.TrimEnd(Path.DirectorySeparatorChar);
            var parent = Path.GetDirectoryName(baseDir);
            if (parent == null || !string.Equals(Path.GetFileName(parent), "versions",
                StringComparison.OrdinalIgnoreCase))
                return null;
            var name = Path.GetFileName(baseDir);
            return Release.VersionedLayout.IsValidVersionName(name) ? name : null;
        }
    }

    private static string ResolveRoot()
    {
        var env = Environment.GetEnvironmentVariable(RootEnvVar);
        if (!string.IsNullOrWhiteSpace(env) && Directory.Exists(env)) return Path.GetFullPath(env);

        var baseDir = AppContext.BaseDirectory.TrimEnd(Path.DirectorySeparatorChar);
        // Chạy từ Root/versions/<tên>/ → Root là thư mục cha của versions.
        var parent = Path.GetDirectoryName(baseDir);
        if (parent != null && string.Equals(Path.GetFileName(parent), "versions",
                StringComparison.OrdinalIgnoreCase) &&
            Path.GetDirectoryName(parent) is { } goc)
            return goc;
        return baseDir;
    }

    /// <summary>Kiểm tra ghi được vào UserData trước khi xác thực — tránh
    /// OS chặn rồi mới "Phiên đăng nhập hỏng" mà không rõ nguyên nhân.</summary>
    public static bool CanWriteUserData(out string reason)
    {
        try
        {
            Directory.CreateDirectory(UserData);
            var probe = Path.Combine(UserData, $".probe-{Guid.NewGuid():N}");
            File.WriteAllText(probe, "ok");
            File.Delete(probe);
            reason = "";
            return true;
        }
        catch (Exception ex) when (ex is UnauthorizedAccessException or IOException)
        {
            reason = "Không ghi được vào thư mục " + UserData
                + ". Hãy chuyển thư mục JalbeVik ra chỗ khác (ví dụ Desktop hoặc Documents) rồi mở lại.";
            return false;
        }
    }
}
