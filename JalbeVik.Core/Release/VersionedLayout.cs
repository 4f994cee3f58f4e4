/*
 * Maps one product's install folder onto per-version subfolders and picks the one to run: the
 * newest valid folder name under versions, ordered by ClientVersion.Compare. Every path built from
 * a version string goes through IsValidVersionName first, so only digit-and-dot names become
 * folder names. Prune keeps only the newest version, and only once that version carries the .ok
 * marker. It ignores IO and permission errors, so a locked folder is left for a later run.
 */
namespace JalbeVik.Core.Release;

/// <summary>
/// Layout tren may:
///   Base\
///     versions\
///       1.7.11\               ban cu
///       1.7.13\
///         .ok                 co = da cai xong
///     data\                   du lieu dung chung, khong phu thuoc version
///
/// Khong can current.txt: Resolve() tu tim version moi nhat trong versions\.
/// </summary>
public sealed class VersionedLayout
{
    public const string VersionsDirName = "versions";
    public const string DataDirName = "data";
    public const string OkFileName = ".ok";
    public const string TempSuffix = ".tmp";

    public string Base { get; }
    public string VersionsDir => Path.Combine(Base, VersionsDirName);
    public string DataDir => Path.Combine(Base, DataDirName);

    /// <summary>
    /// Base is made absolute once, so every derived path, and the lock key UpdateFlow takes from
    /// Base, is a full path.
    /// </summary>
    public VersionedLayout(string baseDir) => Base = Path.GetFullPath(baseDir);

    /// <summary>
    /// Throws ArgumentException instead of building a path, so names such as "../x" or "1.2." never
    /// reach Path.Combine. "1..7" still passes, because only the first and last characters are
    /// checked for dots.
    /// </summary>
    public string VersionDir(string version) => Path.Combine(VersionsDir, DoiVersion(version));

    /// <summary>
    /// Ten thu muc version hop le: chi chu so va dau cham, khong bat dau hay ket thuc bang
    /// dau cham, dai 1-32 ky tu. Version doc tu manifest/file nen phai kiem truoc khi
    /// dung lam duong dan.
    /// </summary>
    public static bool IsValidVersionName(string? v) =>
        !string.IsNullOrEmpty(v) && v.Length <= 32 &&
        v.All(c => c is >= '0' and <= '9' or '.') && v[0] != '.' && v[^1] != '.';

    private static string DoiVersion(string v) =>
        IsValidVersionName(v) ? v : throw new ArgumentException("version khong hop le", nameof(v));

    /// <summary>Moi thu muc con ten dung chuan version, moi nhat truoc - SO SANH THEO SO:
    /// "1.7.9" nho hon "1.7.10" mac du sort ordinal dat sai thu tu.</summary>
    public IReadOnlyList<string> ListVersions()
    {
        // A missing versions folder yields an empty list, so BanMoiNhat returns null and Resolve
        // reports Nothing.
        if (!Directory.Exists(VersionsDir)) return Array.Empty<string>();
        // Only directory names that pass IsValidVersionName are kept, so leftover ".tmp" folders
        // and stray names never appear in the list or get chosen to run.
        return Directory.GetDirectories(VersionsDir)
            .Select(Path.GetFileName).Where(n => n != null && IsValidVersionName(n!))
            .Select(n => n!).OrderByDescending(n => n, Comparer<string>.Create(ClientVersion.Compare))
            .ToList();
    }

    /// <summary>Ban moi nhat, KHONG phan biet co .ok hay khong.</summary>
    public string? BanMoiNhat() => ListVersions().FirstOrDefault();

    /// <summary>
    /// The path goes through VersionDir, so an invalid version string throws instead of returning
    /// false.
    /// </summary>
    public bool HasOk(string version) => File.Exists(Path.Combine(VersionDir(version), OkFileName));

    public void MarkOk(string version)
    {
        // Write failures are swallowed; the version then simply lacks .ok, and Prune skips
        // cleanup.
        try { File.WriteAllBytes(Path.Combine(VersionDir(version), OkFileName), Array.Empty<byte>()); }
        catch (IOException) { } catch (UnauthorizedAccessException) { }
    }

    /// <summary>Ban nao de chay: ban moi nhat trong versions\; khong co thu muc version
    /// nao thi Nothing.</summary>
    public ResolveResult Resolve()
    {
        var moiNhat = BanMoiNhat();
        // .ok is not checked here, so a newest folder without the marker is still chosen to run.
        if (moiNhat != null)
            return new ResolveResult(ResolveKind.Run, moiNhat, VersionDir(moiNhat), "ban moi nhat");
        return new ResolveResult(ResolveKind.Nothing, null, null, "khong co thu muc version nao");
    }

    /// <summary>
    /// Chi don trong versions\ (KHONG dong vao data\): khi ban moi nhat da co .ok thi xoa moi
    /// version khac, xoa cac thu muc .tmp con sot neu an toan, va xoa current.txt cu.
    /// Tra ve so version da xoa.
    /// </summary>
    public int Prune()
    {
        var newest = BanMoiNhat();
        // Older versions stay untouched while the newest one is unmarked.
        if (newest == null || !HasOk(newest)) return 0;
        var da = 0;
        foreach (var v in ListVersions())
        {
            if (v == newest) continue;
            // The count rises only for folders actually deleted; a locked folder throws, is
            // skipped and stays for a later Prune.
            try { Directory.Delete(VersionDir(v), recursive: true); da++; }
            catch (IOException) { } catch (UnauthorizedAccessException) { }
        }
        // Thu muc .tmp cua lan cai dang do: chi xoa khi an toan va khong con lan cai nao giu.
        if (Directory.Exists(VersionsDir))
            foreach (var tm in Directory.GetDirectories(VersionsDir, "*" + TempSuffix))
            {
                // A leftover .tmp folder is removed only when both the delete-safety check and the
                // install-attempt check allow it; their reason strings are discarded.
                if (!WindowsAppVersionDeleteSafety.Instance.IsSafe(VersionsDir, tm, out _)
                    || !InstallAttemptState.CanRemoveExisting(tm, WindowsProcessIdentityProbe.Instance, out _))
                    continue;
                try { Directory.Delete(tm, recursive: true); } catch (IOException) { } catch (UnauthorizedAccessException) { }
            }
        // current.txt cu khong con dung.
        try { var tp = Path.Combine(Base, "current.txt"); if (File.Exists(tp)) File.Delete(tp); }
        catch (IOException) { } catch (UnauthorizedAccessException) { }
        // The count covers version folders only, not .tmp folders or current.txt.
        return da;
    }
}

/// <summary>Ket qua chon version de chay.</summary>
public sealed record ResolveResult(ResolveKind Kind, string? Version, string? Dir, string Reason);

/// <summary>Ket qua cai mot version.</summary>
public sealed record InstallResult(bool Success, string? Version, string? Dir, string? Error)
{
    public static InstallResult Ok(string v, string dir) => new(true, v, dir, null);
    public static InstallResult Fail(string e) => new(false, null, null, e);
}
