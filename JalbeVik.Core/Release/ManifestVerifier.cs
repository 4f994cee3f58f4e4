using System.Security.Cryptography;
using System.Text;

namespace JalbeVik.Core.Release;

/// <summary>
/// Kết quả kiểm chữ ký manifest. Mỗi trạng thái tách riêng để chẩn đoán được
/// nguyên nhân, thay vì gộp hết thành "không hợp lệ".
/// </summary>
public enum VerifyResult
{
    Ok,
    MissingSignature,
    UnsupportedAlgorithm,
    UnknownKeyId,
    MalformedSignature,
    SignatureInvalid,
}

public static class ManifestVerifier
{
    /// <summary>
    /// Chỉ chấp nhận chữ ký ES256 dạng DER mã hóa base64, bằng khóa có
    /// <c>key_id</c> nằm trong danh sách tin cậy.
    /// </summary>
    public static VerifyResult Verify(
        ReleaseManifest manifest,
        IReadOnlyList<ReleasePublicKey>? trustedKeys = null)
    {
        ManifestSignature? sig = manifest.Signature;

        if (sig is null || sig.Value.Length == 0)
            return VerifyResult.MissingSignature;

        // Bắt kiểu chữ ký lạ TRƯỚC khi kiểm chữ ký, để có mã trạng thái riêng
        // thay vì lẫn vào SignatureInvalid.
        if (!(sig.Alg.Equals("ES256", StringComparison.OrdinalIgnoreCase)
              && sig.Format.Equals("DER", StringComparison.OrdinalIgnoreCase)
              && sig.Encoding.Equals("base64", StringComparison.OrdinalIgnoreCase)))
            return VerifyResult.UnsupportedAlgorithm;

        ReleasePublicKey? key = (trustedKeys ?? ReleaseKeys.Trusted)
            .FirstOrDefault(k => k.KeyId == sig.KeyId);
        if (key is null)
            return VerifyResult.UnknownKeyId;

        byte[] sigBytes;
        try { sigBytes = Convert.FromBase64String(sig.Value); }
        catch (FormatException) { return VerifyResult.MalformedSignature; }

        // Chuỗi chuẩn hóa của các trường được ký.
        byte[] signedBytes = ManifestCanonicalizer.BuildSignedBytes(manifest);

        try
        {
            using ECDsa ec = ECDsa.Create();
            ec.ImportFromPem(key.PublicKeyPem);
            bool ok = ec.VerifyData(
                signedBytes, sigBytes, HashAlgorithmName.SHA256, DSASignatureFormat.Rfc3279DerSequence);
            return ok ? VerifyResult.Ok : VerifyResult.SignatureInvalid;
        }
        catch (CryptographicException)
        {
            // PEM sai, chữ ký sai độ dài, v.v. rơi về SignatureInvalid để nơi gọi
            // không phải bắt thêm loại ngoại lệ riêng.
            return VerifyResult.SignatureInvalid;
        }
    }

    /// <summary>
    /// Câu báo cho người dùng ứng với từng kết quả kiểm chữ ký.
    /// </summary>
    public static string MoTaChoKhach(VerifyResult r) => r switch
    {
        VerifyResult.Ok => "Chu ky hop le.",
        VerifyResult.MissingSignature =>
            "Ban cap nhat khong co chu ky. Da dung, khong cai.",
        VerifyResult.UnsupportedAlgorithm =>
            "Ban cap nhat dung kieu chu ky la. Da dung, khong cai.",
        VerifyResult.UnknownKeyId =>
            "Ban cap nhat duoc ky bang khoa khong duoc cong nhan. Da dung, khong cai.",
        VerifyResult.MalformedSignature =>
            "Chu ky ban cap nhat bi hong. Da dung, khong cai.",
        _ => "Chu ky ban cap nhat khong khop. File co the da bi sua. Da dung, khong cai.",
    };
}
