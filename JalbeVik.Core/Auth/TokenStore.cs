/*
 * Persists a single StoredAccount in one file, encrypted with DPAPI for the current Windows user
 * plus a fixed entropy value. Load, Save and Clear all act on the path given to the constructor.
 * Load turns each expected failure into null and Save turns its failures into false, so
 * AuthService branches on values rather than exceptions. Save writes a uniquely named temp file
 * beside the target, decrypts it back and compares the result, and only then replaces the main
 * file.
 */
using System;
using System.IO;
using System.Runtime.Versioning;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;

namespace JalbeVik.Core.Auth;

/// <summary>
/// Cất phiên đăng nhập trong một tệp:
/// <list type="number">
/// <item>JSON UTF-8, mã hóa DPAPI theo người dùng hiện tại.</item>
/// <item>Ghi qua tệp tạm, đọc lại để xác minh, rồi mới thay tệp chính.</item>
/// <item>Tệp hỏng hoặc không đọc được thì xem như chưa đăng nhập.</item>
/// </list>
/// </summary>
[SupportedOSPlatform("windows")]
public sealed class TokenStore
{
    /// <summary>
    /// The same bytes must be passed to Protect and Unprotect, so changing them makes every
    /// existing file fail decryption, which Load reports as no session.
    /// </summary>
    private static readonly byte[] Entropy = Encoding.UTF8.GetBytes("belrilix-launcher-account-v1");

    private readonly string _path;
    public TokenStore(string path) => _path = path;

    public StoredAccount? Load()
    {
        try
        {
            if (!File.Exists(_path)) return null;
            var raw = File.ReadAllBytes(_path);
            if (raw.Length == 0) return null;

            // A file written by another Windows user or with altered bytes throws
            // CryptographicException here and ends as null.
            var json = ProtectedData.Unprotect(raw, Entropy, DataProtectionScope.CurrentUser);
            // Phiên không có account token thì không dùng được.
            var acc = JsonSerializer.Deserialize<StoredAccount>(json);
            // A JSON null literal or an empty account token is also reported as no session.
            return acc is { AccountToken.Length: > 0 } ? acc : null;
        }
        catch (Exception ex) when (ex is CryptographicException
                                   || ex is JsonException
                                   || ex is IOException
                                   || ex is UnauthorizedAccessException)
        {
            return null;
        }
    }

    public bool Save(StoredAccount account)
    {
        string? tmp = null;
        try
        {
            var dir = Path.GetDirectoryName(_path)!;
            Directory.CreateDirectory(dir);
            var json = JsonSerializer.SerializeToUtf8Bytes(account);
            var protectedBytes = ProtectedData.Protect(json, Entropy, DataProtectionScope.CurrentUser);

            // The GUID name keeps concurrent saves from sharing a temp file, and using the target
            // directory keeps the final move within one folder.
            tmp = Path.Combine(dir, $".account-{Guid.NewGuid():N}.tmp");
            File.WriteAllBytes(tmp, protectedBytes);
            // Đọc lại tệp tạm để chắc chắn giải mã ra đúng nội dung trước khi thay tệp chính.
            var doc = ProtectedData.Unprotect(File.ReadAllBytes(tmp), Entropy, DataProtectionScope.CurrentUser);
            // On a mismatch the main file is left exactly as it was.
            if (!doc.AsSpan().SequenceEqual(json))
            {
                TryDelete(tmp);
                return false;
            }
            File.Move(tmp, _path, overwrite: true);
            return true;
        }
        catch (Exception ex) when (ex is CryptographicException
                                   || ex is IOException
                                   || ex is UnauthorizedAccessException)
        {
            if (tmp != null) TryDelete(tmp);
            return false;
        }
    }

    /// <summary>
    /// Never throws, so callers can clear unconditionally; a locked file is silently left in place.
    /// </summary>
    public void Clear() => TryDelete(_path);

    private static void TryDelete(string p)
    {
        try { if (File.Exists(p)) File.Delete(p); } catch { /* tệp bị khóa — bỏ qua */ }
    }
}
