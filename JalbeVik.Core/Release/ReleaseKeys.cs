/*
 * Holds the fixed trusted public keys that manifest signature checks look up by key id, matching
 * the id with case-sensitive ordinal equality and taking the first match.
 */
namespace JalbeVik.Core.Release;

/// <summary>
/// Khóa công khai dùng kiểm chữ ký manifest, chọn theo <c>key_id</c>.
/// Chỉ chứa public key dạng PEM.
/// </summary>
public sealed record ReleasePublicKey(string KeyId, string PublicKeyPem);

public static class ReleaseKeys
{
    private const string KhoaA = "-----BEGIN PUBLIC KEY-----\n" +
        "MFkwEwYHKoZIzj0CAQYIKoZIzj0DAQcDQgAEOiV/6MiblW5myy+E8otWlDVg0V73\n" +
        "lL4B1qziI7tOln0Pf3UjefFCyXC29zR5TugviSKS4cxH6fejNkC7Ak20sA==\n" +
        "-----END PUBLIC KEY-----";

    private const string KhoaB = "-----BEGIN PUBLIC KEY-----\n" +
        "MFkwEwYHKoZIzj0CAQYIKoZIzj0DAQcDQgAErqNlu6l9iCjIdJKXeudesXr3weva\n" +
        "8rsPSDNUystA+WYNcdfuebY4Xpph96Olr1d8L8ZmbQPgM8XilDo/Zk56sA==\n" +
        "-----END PUBLIC KEY-----";

    /// <summary>
    /// Gives null when no trusted entry has exactly this key id.
    /// </summary>
    public static ReleasePublicKey? Find(string keyId) =>
        Trusted.FirstOrDefault(k => k.KeyId == keyId);

    /// <summary>
    /// If two entries share a key id, lookups only ever reach the first.
    /// </summary>
    public static IReadOnlyList<ReleasePublicKey> Trusted { get; } =
    [
        new(Brand.NhanKhoaA, KhoaA),
        new(Brand.NhanKhoaB, KhoaB),
    ];
}
