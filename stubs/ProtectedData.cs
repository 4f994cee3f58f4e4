/*
 * Stand-in for Windows DPAPI (System.Security.Cryptography.ProtectedData), compiled into Core off
 * Windows only, with the members TokenStore calls. Data is sealed with AES-GCM under a key derived
 * from a random per-user secret (kept in the user's own profile, readable by that user only) and
 * the entropy, so another user, another entropy or a changed byte throws CryptographicException as
 * DPAPI does. Layout: 12-byte nonce, 16-byte tag, ciphertext.
 */
namespace System.Security.Cryptography;

public enum DataProtectionScope
{
    CurrentUser,
    LocalMachine,
}

public static class ProtectedData
{
    private const int NonceSize = 12, TagSize = 16;

    public static byte[] Protect(byte[] userData, byte[]? optionalEntropy, DataProtectionScope scope)
    {
        var output = new byte[NonceSize + TagSize + userData.Length];
        var nonce = output.AsSpan(0, NonceSize);
        RandomNumberGenerator.Fill(nonce);
        using var aes = new AesGcm(Key(optionalEntropy, scope), TagSize);
        aes.Encrypt(nonce, userData, output.AsSpan(NonceSize + TagSize), output.AsSpan(NonceSize, TagSize));
        return output;
    }

    public static byte[] Unprotect(byte[] encryptedData, byte[]? optionalEntropy, DataProtectionScope scope)
    {
        if (encryptedData.Length < NonceSize + TagSize)
            throw new CryptographicException("du lieu bao ve qua ngan");
        var output = new byte[encryptedData.Length - NonceSize - TagSize];
        using var aes = new AesGcm(Key(optionalEntropy, scope), TagSize);
        aes.Decrypt(encryptedData.AsSpan(0, NonceSize), encryptedData.AsSpan(NonceSize + TagSize),
            encryptedData.AsSpan(NonceSize, TagSize), output);
        return output;
    }

    private static byte[] Key(byte[]? entropy, DataProtectionScope scope) =>
        HKDF.DeriveKey(HashAlgorithmName.SHA256, UserSecret(), 32,
            salt: entropy ?? [], info: Text.Encoding.UTF8.GetBytes($"{scope}|{Environment.UserName}"));

    /// <summary>32 random bytes made once per user, like DPAPI's per-user master key.</summary>
    private static byte[] UserSecret()
    {
        var dir = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData,
            Environment.SpecialFolderOption.Create), "dpapi-standin");
        var path = Path.Combine(dir, "master.key");
        if (File.Exists(path)) return File.ReadAllBytes(path);
        Directory.CreateDirectory(dir);
        // Written aside and moved in whole, so a reader never sees half a key.
        var tmp = $"{path}.{Guid.NewGuid():N}.tmp";
        File.WriteAllBytes(tmp, []);
        File.SetUnixFileMode(tmp, UnixFileMode.UserRead | UnixFileMode.UserWrite);
        File.WriteAllBytes(tmp, RandomNumberGenerator.GetBytes(32));
        try { File.Move(tmp, path); }
        catch (IOException) when (File.Exists(path)) { File.Delete(tmp); /* another process made it first */ }
        return File.ReadAllBytes(path);
    }
}
