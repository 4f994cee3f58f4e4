/*
 * Provides a GUID that is created once per install and is reused by every later call. GetOrCreate
 * first reads the ProgramData file. If that fails, it writes a new GUID through a temporary file
 * and a rename, then reads the file back. If that fails too, it uses a value under HKCU, and as a
 * last step a GUID that is not saved anywhere. The source returned with the GUID tells callers
 * which of these paths was taken.
 */
using System.Runtime.Versioning;
using Microsoft.Win32;

namespace JalbeVik.Core.Machine;

// The install GUID is kept in ProgramData; HKCU is the fallback when the file cannot be written.
[SupportedOSPlatform("windows")]
public static class InstallGuidStore
{
    private const string FolderName = "JalbeVik";
    private const string FileName = "install_guid";
    private const string RegistryKeyPath = @"Software\JalbeVik";
    private const string RegistryValueName = "InstallGuid";

    /// <summary>
    /// CommonApplicationData is shared by all users of the machine, so the file gives every account
    /// the same GUID.
    /// </summary>
    public static string DefaultPath => Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData),
        FolderName,
        FileName);

    public static (string Guid, InstallGuidSource Source) GetOrCreate(string? path = null)
    {
        path ??= DefaultPath;

        // A missing, unreadable or malformed file is handled the same way and leads to a new GUID
        // being written.
        if (TryReadFile(path) is { } existing)
            return (existing, InstallGuidSource.ProgramDataExisting);

        var fresh = NewGuid();
        if (TryWriteFileAtomic(path, fresh))
        {
            // Re-read to confirm: another process may have raced us to the write.
            if (TryReadFile(path) is { } finalGuid)
                return (finalGuid, InstallGuidSource.ProgramDataCreated);
        }

        // Reached when the write fails, or when the file cannot be read back after a successful
        // write. When HKCU fails too, the GUID is saved nowhere and changes on every call, so the
        // machine ID built from it also changes.
        return GetOrCreateInUserRegistry() is { } fromRegistry
            ? (fromRegistry, InstallGuidSource.UserRegistry)
            : (NewGuid(), InstallGuidSource.Unsaved);
    }

    /// <summary>
    /// The "D" format is 36 characters with dashes, which is exactly what IsWellFormed accepts.
    /// </summary>
    private static string NewGuid() => System.Guid.NewGuid().ToString("D").ToLowerInvariant();

    private static string? TryReadFile(string path)
    {
        try
        {
            if (!File.Exists(path)) return null;
            var raw = File.ReadAllText(path).Trim();
            return IsWellFormed(raw) ? raw : null;
        }
        catch
        {
            return null;
        }
    }

    private static bool TryWriteFileAtomic(string path, string guid)
    {
        string? tmp = null;
        try
        {
            var dir = Path.GetDirectoryName(path);
            if (string.IsNullOrEmpty(dir)) return false;
            Directory.CreateDirectory(dir);

            // Each call gets its own temporary name, so two processes writing at the same time
            // never share a temporary file.
            tmp = Path.Combine(dir, $"{FileName}.{System.Guid.NewGuid():N}.tmp");
            File.WriteAllText(tmp, guid);
            // Validate the temp file before the rename so a bad write never replaces the identity.
            var written = File.ReadAllText(tmp).Trim();
            if (!IsWellFormed(written)) { TryDelete(tmp); return false; }

            // Only a malformed file is replaced: a well-formed one that another process saved
            // meanwhile makes the rename throw, and the caller reads that process's GUID back.
            File.Move(tmp, path, overwrite: File.Exists(path) && TryReadFile(path) is null);
            return true;
        }
        catch
        {
            if (tmp != null) TryDelete(tmp);
            // The rename lost to another process's file: that GUID is the one to read back.
            if (TryReadFile(path) is not null) return true;
            return false; // ACL-denied or read-only FS — caller falls back to HKCU
        }
    }

    private static void TryDelete(string path)
    {
        try { File.Delete(path); } catch { /* best effort — leftover junk file is harmless */ }
    }

    private static string? GetOrCreateInUserRegistry()
    {
        try
        {
            // CreateSubKey opens the key when it exists and creates it when it does not.
            using var key = Registry.CurrentUser.CreateSubKey(RegistryKeyPath);
            if (key is not null)
            {
                // A value that is not a string, or is not a well-formed GUID, is replaced by a new
                // one.
                if (key.GetValue(RegistryValueName) is string existing
                    && IsWellFormed(existing.Trim()))
                    return existing.Trim();

                var fresh = NewGuid();
                key.SetValue(RegistryValueName, fresh);
                return fresh;
            }
        }
        catch
        {
            // Last-resort path — neither the ProgramData write nor the HKCU write succeeded;
            // the caller's fallback value won't survive across runs.
        }
        return null;
    }

    private static bool IsWellFormed(string value) =>
        System.Guid.TryParseExact(value, "D", out _);
}
