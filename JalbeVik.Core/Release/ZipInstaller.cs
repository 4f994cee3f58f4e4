/*
 * Installs a verified package into a new version folder without touching any existing one. It
 * validates the manifest's version and app name, then unpacks into a sibling .tmp folder marked as
 * an active attempt. All entry names are screened before any file is written, and each destination
 * path is checked again to stay inside the temp folder. Only after every check passes is the temp
 * folder renamed to its final name; every failure removes the temp folder and returns
 * InstallResult.Fail.
 */
using System.IO.Compression;

namespace JalbeVik.Core.Release;

/// <summary>
/// Cai 1 version moi vao versions\version\ - KHONG ghi de version da co.
/// Giai nen vao thu muc .tmp truoc, kiem tra xong moi Directory.Move sang ten that.
/// </summary>
public static class ZipInstaller
{
    /// <summary>Ten file giu lai manifest goc cua server trong thu muc version.</summary>
    public const string KeptManifestName = ".manifest.json";

    /// <summary>Cac file/thu muc khong bao gio duoc nam o cap dau zip cua MOT version -
    /// co = zip sai loai.</summary>
    public static readonly string[] ForbiddenTopLevel = { "JalbeVik.exe", "current.txt", "versions", "Apps", "data", "UserData" };

    /// <summary>File do launcher/installer tu sinh - khong duoc co trong zip.</summary>
    public static readonly string[] ForbiddenGeneratedFiles = { ".ok", ".install-id", ".launcher-runs.json", ".legacy-hold-boot", ".installing.json", ".manifest.json", ".artifact-hash", ".cleanup-status.json" };

    /// <summary>Dau hieu cua ban cai dat day du (khong phai ban cap nhat).</summary>
    private static readonly string[] DauHieuBanDayDu = { "current.txt", "versions", "Apps" };

    /// <summary>Giai len versions\version\. <paramref name="verifiedZipPath"/> phai la
    /// zip DA verify hash.</summary>
    /// <param name="manifestJson">Manifest goc cua server, ghi nguyen van vao thu muc version.</param>
    public static InstallResult Install(string verifiedZipPath, VersionedLayout layout, ReleaseManifest manifest, string? manifestJson = null)
    {
        var version = manifest.Version;
        // Checking here turns a bad manifest version into a Fail result instead of the
        // ArgumentException that VersionDir would throw.
        if (!VersionedLayout.IsValidVersionName(version))
            return InstallResult.Fail($"version '{version}' khong hop le lam ten thu muc");

        // manifest.App phai la ten file don, khong chua duong dan.
        if (string.IsNullOrWhiteSpace(manifest.App)
            || manifest.App.Contains('/') || manifest.App.Contains('\\'))
            return InstallResult.Fail("truong app trong manifest rong hoac chua duong dan");

        var finalDir = layout.VersionDir(version);

        // Version nay da co -> chi coi la da cai khi file chay chinh thuc su ton tai trong do.
        if (Directory.Exists(finalDir))
        {
            // An existing folder counts as installed only when the app file is present. Otherwise
            // Fail is returned and the folder is left as it is, since this method never overwrites
            // a version.
            if (!File.Exists(Path.Combine(finalDir, manifest.App)))
                return InstallResult.Fail($"versions\\{version} da co nhung thieu {manifest.App} - xoa thu muc do roi thu lai");
            // Thu muc cai truoc day co the chua co .install-id -> bo sung tai cho.
            VaThieuInstallId(finalDir);
            // Existing contents are not compared with the zip; only the app file's presence is
            // checked.
            return InstallResult.Ok(version, finalDir);
        }

        // For example, version 1.7.13 unpacks into versions\1.7.13.tmp, which ListVersions skips
        // because the name fails IsValidVersionName.
        var tempDir = finalDir + VersionedLayout.TempSuffix;
        try
        {
            // A temp folder left by an earlier attempt is deleted only if both checks pass;
            // otherwise the install fails instead of extracting into old files.
            if (Directory.Exists(tempDir))
            {
                if (!WindowsAppVersionDeleteSafety.Instance.IsSafe(layout.VersionsDir, tempDir, out var unsafeReason))
                    return InstallResult.Fail("khong don duoc thu muc tam: " + unsafeReason);
                if (!InstallAttemptState.CanRemoveExisting(tempDir, WindowsProcessIdentityProbe.Instance, out var heldReason))
                    return InstallResult.Fail("khong don duoc thu muc tam: " + heldReason);
                Directory.Delete(tempDir, recursive: true);
            }
            Directory.CreateDirectory(tempDir);
            // If the marker cannot be written, the empty temp folder is removed and the install
            // stops before the zip is opened.
            if (!InstallAttemptState.TryMarkActive(tempDir))
            {
                Xoa(tempDir);
                return InstallResult.Fail("khong ghi duoc marker cho lan cai");
            }

            // ---- Quet truoc, giai sau ----
            using (var zip = ZipFile.OpenRead(verifiedZipPath))
            {
                // Names are collected first so every entry is checked, and the full-install test
                // run, before extraction starts; one bad entry rejects the whole zip.
                var tenKiem = zip.Entries.Select(e => e.FullName).ToList();
                foreach (var ten in tenKiem)
                {
                    var loi = KiemEntry(ten);
                    if (loi != null) { Xoa(tempDir); return InstallResult.Fail(loi); }
                }
                // Zip ban cai dat day du khong duoc cai nhu ban cap nhat.
                var dieuLoi = LaBanTaiLanDau(tenKiem);
                if (dieuLoi != null) { Xoa(tempDir); return InstallResult.Fail(dieuLoi); }

                foreach (var entry in zip.Entries)
                {
                    // Backslashes become slashes so the name is split the same way KiemEntry
                    // checked it.
                    var relative = entry.FullName.Replace('\\', '/');
                    // GetFullPath collapses any remaining "." or ".." segments, so the prefix test
                    // below sees the real target.
                    var dest = Path.GetFullPath(Path.Combine(tempDir, relative));
                    // Khong de entry thoat ra ngoai tempDir (path traversal).
                    if (!dest.StartsWith(tempDir + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase)
                        && !dest.Equals(tempDir, StringComparison.OrdinalIgnoreCase))
                    { Xoa(tempDir); return InstallResult.Fail($"entry thoat ra ngoai: {relative}"); }

                    // Names ending in a slash are directory records. Files get their parent folder
                    // created first, and overwrite:false makes a duplicate entry throw
                    // IOException, which the catch turns into a failed install.
                    if (relative.EndsWith('/'))
                        Directory.CreateDirectory(dest);
                    else
                    {
                        Directory.CreateDirectory(Path.GetDirectoryName(dest)!);
                        entry.ExtractToFile(dest, overwrite: false);
                    }
                }
            }

            // ---- Kiem tra ket qua giai nen ----
            if (!File.Exists(Path.Combine(tempDir, manifest.App)))
            {
                // The app must sit at the top level, e.g. App "app.exe" needs entry "app.exe", not
                // "bin/app.exe".
                Xoa(tempDir);
                return InstallResult.Fail($"zip khong co {manifest.App} o cap dau");
            }

            // The server text is stored verbatim. KiemEntry refuses any ".manifest.json" segment
            // in the zip, so this write cannot collide with an extracted file.
            if (manifestJson != null)
                File.WriteAllText(Path.Combine(tempDir, KeptManifestName), manifestJson);

            // Tao .install-id trong tempDir TRUOC Directory.Move, roi bo marker dang cai.
            AppInstallState.Initialize(tempDir);
            // The marker is removed after the install id is written and before the rename, so the
            // final folder does not carry it.
            File.Delete(Path.Combine(tempDir, InstallAttemptState.MarkerFile));

            // Directory.Move throws IOException if finalDir already exists, and the catch then
            // removes the temp folder.
            Directory.Move(tempDir, finalDir);
            // Xoa zip da verify.
            try { File.Delete(verifiedZipPath); } catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { }
            return InstallResult.Ok(version, finalDir);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or InvalidDataException)
        {
            // Only IO, permission and invalid-data errors are caught. The message carries just the
            // exception type name, e.g. InvalidDataException for a corrupt archive.
            Xoa(tempDir);
            return InstallResult.Fail($"cai loi: {ex.GetType().Name}");
        }
    }

    /// <summary>
    /// Kiem mot entry cua zip: khong rong, khong tuyet doi, khong co "..", khong chua file tu
    /// sinh, khong co thanh phan cap dau bi cam. Tra ve thong bao loi, hoac null neu hop le.
    /// </summary>
    public static string? KiemEntry(string fullName)
    {
        // So sanh THEO THANH PHAN duong dan, khong theo chuoi tu do.
        var normalized = fullName.Replace('\\', '/');
        if (normalized.Length == 0) return "entry rong";
        // A colon in the second position, as in "C:/x", marks a drive-rooted path.
        if (normalized.StartsWith('/') || (normalized.Length > 1 && normalized[1] == ':'))
            return $"entry tuyet doi: {normalized}";
        var parts = normalized.Split('/', StringSplitOptions.RemoveEmptyEntries);
        if (parts.Length == 0) return "entry rong";
        if (parts.Any(p => p == "..")) return $"entry co '..': {normalized}";
        // Generated-file names are refused at any depth and case-insensitively, e.g. "bin/.OK"
        // fails.
        if (parts.Any(p => ForbiddenGeneratedFiles.Contains(p, StringComparer.OrdinalIgnoreCase)))
            return $"zip chua file tu sinh '{normalized}'";
        // Forbidden top-level names apply to the first segment only, so "lib/data/x" passes while
        // "Data/x" fails.
        if (ForbiddenTopLevel.Any(f => string.Equals(f, parts[0], StringComparison.OrdinalIgnoreCase)))
            return $"zip chua '{parts[0]}' - sai loai zip (ban cap nhat chi chua noi dung MOT version)";
        return null;
    }

    /// <returns>Thong bao loi neu <paramref name="tenEntry"/> la noi dung cua mot zip
    /// cai dat day du (mot thu muc cap dau chua current.txt/versions/Apps); null neu khong.</returns>
    public static string? LaBanTaiLanDau(IReadOnlyCollection<string> tenEntry)
    {
        // An empty list yields null, leaving the missing-app check to reject an empty zip.
        if (tenEntry.Count == 0) return null;

        // Cac thanh phan cap dau khac nhau.
        var cap1 = tenEntry
            .Select(t => t.Replace('\\', '/').Split('/', StringSplitOptions.RemoveEmptyEntries))
            .Where(p => p.Length != 0)
            .Select(p => p[0])
            .Distinct(StringComparer.OrdinalIgnoreCase)
            .ToList();

        // Chi xet khi zip co dung mot thu muc cap dau.
        if (cap1.Count != 1) return null;
        // A zip whose root is directly "versions" or "Apps" is already refused by KiemEntry; this
        // test catches the same content wrapped in one folder.
        var ten = cap1[0];

        // With a single top-level folder every entry belongs to it. For example,
        // "pkg/versions/1.0/a" matches on "versions" and the zip is rejected.
        var cap2 = tenEntry
            .Select(t => t.Replace('\\', '/').Split('/', StringSplitOptions.RemoveEmptyEntries))
            .Where(p => p.Length >= 2)
            .Select(p => p[1])
            .FirstOrDefault(n => DauHieuBanDayDu.Contains(n, StringComparer.OrdinalIgnoreCase));

        return cap2 == null ? null
            : $"zip la BAN TAI LAN DAU (thay '{ten}/{cap2}'), khong phai ban cap nhat - " +
              "ban cap nhat chi chua noi dung MOT thu muc version";
    }

    /// <summary>Bo sung .install-id cho thu muc version chua co.</summary>
    private static void VaThieuInstallId(string finalDir)
    {
        try
        {
            // An existing id is left alone; Initialize runs only when none is read.
            if (AppInstallState.ReadInstallId(finalDir) != null) return;
            AppInstallState.Initialize(finalDir);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            // Khong ghi duoc id: van coi version la da cai.
        }
    }

    private static void Xoa(string dir)
    {
        // Deletion errors are ignored, so a failed cleanup leaves the temp folder for the next
        // install's checks.
        try { if (Directory.Exists(dir)) Directory.Delete(dir, recursive: true); }
        catch (IOException) { } catch (UnauthorizedAccessException) { }
    }
}
