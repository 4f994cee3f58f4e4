/*
 * Reads a release manifest through the API client, checks its signature, then its product, channel
 * and version order, and turns the result into an UpdatePlan. DownloadAndVerifyAsync then fetches
 * the installer into a dot-prefixed .part file in destDir: TaiCoNoiTiep requests consecutive
 * ranges, TaiMotKhoi sends each one, and DocCoHan reads each piece of the body. One Stopwatch and
 * one last-report time are shared across all ranges, so BaoTienDo throttles progress for the whole
 * download. The file is returned only after its length and hash match the manifest; network, IO
 * and timeout failures leave the .part in place for a later call to resume.
 */
using System.Diagnostics;
using System.Net;
using System.Net.Http.Headers;
using System.Security.Cryptography;
using JalbeVik.Core.Api;

namespace JalbeVik.Core.Release;

/// <summary>
/// Kiem tra ban moi va tai ve.
/// </summary>
public sealed class UpdateChecker
{
    /// <summary>
    /// Serves both the manifest text request and the raw range requests.
    /// </summary>
    private readonly ApiClient _client;
    /// <summary>
    /// Passed unchanged to ManifestVerifier.Verify on every check.
    /// </summary>
    private readonly IReadOnlyList<ReleasePublicKey>? _trustedKeys;

    /// <summary>
    /// 8 * 1024 * 1024 = 8,388,608 bytes per request, so a 20,000,000-byte file takes three ranges:
    /// 0-8388607, 8388608-16777215 and 16777216-19999999.
    /// </summary>
    public const long KhoiByte = 8L * 1024 * 1024;

    // Mot lan doc khong nhan duoc byte nao trong khoang nay = coi nhu ket noi da dut.
    public static readonly TimeSpan HanMotLanDoc = TimeSpan.FromSeconds(60);
    // Ket noi phai tra loi trong khoang nay, neu khong thi bo, khoi da tai van giu.
    public static readonly TimeSpan HanXinPhanHoi = TimeSpan.FromSeconds(30);

    public UpdateChecker(ApiClient client, IReadOnlyList<ReleasePublicKey>? trustedKeys = null)
    {
        _client = client;
        _trustedKeys = trustedKeys;
    }

    /// <summary>Doc manifest, xac minh, xet xem co nen cap nhat khong.</summary>
    public async Task<UpdatePlan> CheckAsync(
        Uri manifestUrl, string currentVersion,
        string expectedProductId, string expectedChannel,
        CancellationToken ct = default)
    {
        // A failed fetch becomes a Reject that carries the client's error text.
        ApiResult<string> raw = await _client.GetStringAsync(manifestUrl, ct).ConfigureAwait(false);
        if (raw.IsOk is false)
            return new UpdatePlan(UpdateDecision.Reject, Reason: $"khong tai duoc manifest: {raw.Error}");

        ReleaseManifest? m = ReleaseManifest.Parse(raw.Value!);
        if (m is null)
            return new UpdatePlan(UpdateDecision.Reject, Reason: "manifest khong doc duoc");

        // The signature is checked before product, channel and version, so those fields are acted
        // on only after Verify returns Ok.
        VerifyResult v = ManifestVerifier.Verify(m, _trustedKeys);
        if (v != VerifyResult.Ok)
            return new UpdatePlan(UpdateDecision.Reject, Manifest: m, Verify: v, Reason: "chu ky khong hop le");

        // Ban khong phai cua minh thi khong bao gio duoc cai, du dung chu ky thiet.
        if (string.Equals(m.ProductId, expectedProductId, StringComparison.Ordinal) is false)
            return new UpdatePlan(UpdateDecision.Reject, Manifest: m, Verify: v,
                Reason: $"product_id {m.ProductId} khong khop {expectedProductId} - tu choi");

        // Ordinal comparison, so a channel that differs only in letter case is still rejected.
        if (string.Equals(m.Channel, expectedChannel, StringComparison.Ordinal) is false)
            return new UpdatePlan(UpdateDecision.Reject, Manifest: m, Verify: v,
                Reason: $"channel {m.Channel} khong khop {expectedChannel} - tu choi");

        // A negative result means the manifest version is older than the running one; zero or
        // positive goes on to the decision below.
        int cmp = ClientVersion.Compare(m.Version, currentVersion);
        if (cmp < 0)
            return new UpdatePlan(UpdateDecision.Reject, Manifest: m, Verify: v,
                Reason: $"version {m.Version} THAP HON ban dang chay {currentVersion} - tu choi (chong ha cap)");

        // The minimum-version test comes first, so Mandatory takes precedence over both UpToDate
        // and Optional, including when cmp is 0.
        UpdateDecision d = ClientVersion.IsLower(currentVersion, m.MinimumClientVersion)
            ? UpdateDecision.Mandatory
            : cmp == 0 ? UpdateDecision.UpToDate
                : UpdateDecision.Optional;

        return new UpdatePlan(d, Manifest: m, Verify: v);
    }

    /// <summary>
    /// Tai ve vung tam, nghi noi tiep tung khoi, xac minh sha256 truoc khi tra dia chi.
    /// </summary>
    public async Task<DownloadResult> DownloadAndVerifyAsync(
        ReleaseManifest manifest, string destDir,
        IProgress<TienDoTai>? progress = null, CancellationToken ct = default)
    {
        Directory.CreateDirectory(destDir);
        // The name depends only on the manifest hash (its first 16 characters, or the whole hash
        // if shorter), so the same manifest maps to the same file on every call, which is what
        // lets a later call resume it.
        string temp = Path.Combine(destDir, "." + manifest.Sha256[..Math.Min(16, manifest.Sha256.Length)] + ".part");

        try
        {
            await TaiCoNoiTiep(new Uri(manifest.Url), temp, manifest.Size, progress, ct).ConfigureAwait(false);

            // The length is read back from disk because TaiCoNoiTiep can stop early after a short
            // range without throwing.
            long daNhan = new FileInfo(temp).Length;
            if (daNhan != manifest.Size)
            {
                // Bad files are deleted so the next call starts from byte 0 instead of resuming
                // wrong data.
                TryDelete(temp);
                return DownloadResult.Fail($"size lech: {daNhan} != {manifest.Size}");
            }

            string sum = await Sha256File(temp, ct).ConfigureAwait(false);
            // Case is ignored because Sha256File always returns lowercase hex.
            if (sum.Equals(manifest.Sha256, StringComparison.OrdinalIgnoreCase) is false)
            {
                TryDelete(temp);
                return DownloadResult.Fail("sha256 lech - file co the da bi sua");
            }

            // The verified path is the .part file itself; it is not renamed.
            return DownloadResult.Ok(temp);
        }
        catch (Exception ex) when (ex is HttpRequestException or IOException or TaskCanceledException)
        {
            // .part cu giu lai: lan sau tiep noi tu day.
            return DownloadResult.Fail("tai loi: " + ex.GetType().Name);
        }
    }

    /// <summary>
    /// Doc mot mieng tu may chu voi han thoi gian <see cref="HanMotLanDoc"/>.
    ///
    /// Phan biet ro: bao huy cua token ben ngoai thi cu quang ngoai, chi bao het han moi bien
    /// thanh loi de co the tiep noi.
    /// </summary>
    private static async Task<int> DocCoHan(Stream http, byte[] buffer, CancellationToken ct)
    {
        // The linked source fires on either the caller's token or the timer, and it is disposed
        // after each read, so a timer never outlives its read.
        using var han = CancellationTokenSource.CreateLinkedTokenSource(ct);
        han.CancelAfter(HanMotLanDoc);
        try
        {
            return await http.ReadAsync(buffer, han.Token).ConfigureAwait(false);
        }
        catch (OperationCanceledException) when (ct.IsCancellationRequested is false)
        {
            // Only the timeout case becomes an IOException; a cancel from the caller's own token
            // still surfaces as cancellation.
            throw new IOException($"khong nhan duoc du lieu nao trong {HanMotLanDoc.TotalSeconds:F0} " +
                                  "giay - ket noi coi nhu da dut");
        }
    }

    /// <summary>
    /// Tai noi tiep.
    ///
    /// Tung khoi <c>KhoiByte</c> mot: gui <c>Range: bytes=tu-den</c>, ghi xong roi moi hoi khoi
    /// tiep. Rot mang thi chi mat khoi dang tai.
    /// </summary>
    private async Task TaiCoNoiTiep(Uri url, string temp, long expectedSize,
        IProgress<TienDoTai>? progress, CancellationToken ct)
    {
        // The resume point is the current length of the .part file on disk.
        long da = File.Exists(temp) ? new FileInfo(temp).Length : 0L;
        if (da > expectedSize)
        {
            // Phan cu lon hon file that - hong, bat dau lai.
            File.Delete(temp);
            da = 0L;
        }
        // If the file is already complete, progress is reported once and no request is sent.
        if (da == expectedSize) { progress?.Report(new TienDoTai(da, expectedSize)); return; }

        // Dong ho va lan bao cuoi dung chung cho moi khoi de gioi han tan suat bao tien do.
        var dongHo = Stopwatch.StartNew();
        // The lambdas passed to every TaiMotKhoi call capture this local, so the throttle state
        // carries over from one range to the next.
        TimeSpan lanBaoCuoi = TimeSpan.Zero;

        progress?.Report(new TienDoTai(da, expectedSize));
        // One 81,920-byte buffer is reused for every read in every range.
        var buffer = new byte[81920];

        while (da < expectedSize)
        {
            ct.ThrowIfCancellationRequested();

            long tu = da;
            // den is inclusive, hence the -1; for example, with da=16,777,216 and
            // expectedSize=20,000,000, den is 19,999,999.
            long den = Math.Min(da + KhoiByte, expectedSize) - 1;
            // sau is the absolute file length after this range, not the count of bytes received in
            // it.
            long sau = await TaiMotKhoi(url, temp, tu, den, expectedSize, buffer,
                progress, dongHo, () => lanBaoCuoi, x => lanBaoCuoi = x, ct).ConfigureAwait(false);

            // Khoi tra ve thieu so voi du kien thi dung lai; size duoc kiem tra o ben ngoai.
            bool coHetKhong = sau <= den;
            da = sau;
            // A range that ends at or before den stops the loop rather than asking again; a
            // full-file 200 response instead returns a length past den, and the loop then ends on
            // the while condition.
            if (coHetKhong) break;
        }

        // This last report bypasses the throttle, so the final count always reaches the listener.
        progress?.Report(new TienDoTai(da, expectedSize));
    }

    /// <summary>Tra ve so byte da co sau lan nay.</summary>
    private async Task<long> TaiMotKhoi(Uri url, string temp, long tu, long den, long expectedSize,
        byte[] buffer, IProgress<TienDoTai>? progress, Stopwatch dongHo,
        Func<TimeSpan> docLanBaoCuoi, Action<TimeSpan> ghiLanBaoCuoi, CancellationToken ct)
    {
        using var req = new HttpRequestMessage(HttpMethod.Get, url);
        // Both ends of the range are inclusive, matching the computation of den in the caller.
        req.Headers.Range = new RangeHeaderValue(tu, den);

        HttpResponseMessage resp;
        using (CancellationTokenSource hanXin = CancellationTokenSource.CreateLinkedTokenSource(ct))
        {
            // The timer covers only waiting for the response; reads of the body are limited
            // separately by DocCoHan.
            hanXin.CancelAfter(HanXinPhanHoi);
            try
            {
                resp = await _client.RawSendAsync(req, hanXin.Token).ConfigureAwait(false);
            }
            catch (OperationCanceledException) when (ct.IsCancellationRequested is false)
            {
                throw new IOException($"may chu khong tra loi trong {HanXinPhanHoi.TotalSeconds:F0} giay");
            }
        }
        // resp is assigned inside the try, so its disposal is attached here, after the timeout
        // block.
        using var giuResp = resp;

        // A non-success status throws HttpRequestException, which DownloadAndVerifyAsync turns
        // into a failed result.
        resp.EnsureSuccessStatusCode();
        if (resp.StatusCode != HttpStatusCode.PartialContent)
        {
            // May chu bo qua Range ma tra ca file: chi chap nhan khi dang tai tu dau, ghi de roi thoat.
            if (tu > 0L)
                throw new IOException("may chu khong ho tro Range - khong noi tiep duoc");

            return await TaiMotMachTuDau(resp, temp, expectedSize, buffer, progress, dongHo,
                docLanBaoCuoi, ghiLanBaoCuoi, ct).ConfigureAwait(false);
        }

        using Stream http = await resp.Content.ReadAsStreamAsync(ct).ConfigureAwait(false);
        // Append mode is correct because tu equals the file length the caller read from disk.
        await using var file = new FileStream(temp, FileMode.Append, FileAccess.Write);

        long coSau = tu;
        while (await DocCoHan(http, buffer, ct).ConfigureAwait(false) is var n && n > 0)
        {
            // Khong ghi qua expectedSize du may chu gui thua.
            int duocPhep = (int)Math.Min(n, expectedSize - coSau);
            if (duocPhep <= 0) break;
            await file.WriteAsync(buffer.AsMemory(0, duocPhep), ct).ConfigureAwait(false);
            coSau += duocPhep;
            BaoTienDo(progress, coSau, expectedSize, dongHo, docLanBaoCuoi, ghiLanBaoCuoi);
        }

        // A 206 response with an empty body is treated as a failure, so the outer loop never
        // repeats a range that made no progress.
        if (coSau <= tu)
            throw new IOException($"khoi tu {tu} khong nhan duoc byte nao");
        return coSau;
    }

    /// <summary>
    /// May chu tra ca file thay vi mot khoang: ghi lai file tu dau, khong vuot qua
    /// <c>expectedSize</c>.
    /// </summary>
    private async Task<long> TaiMotMachTuDau(HttpResponseMessage resp, string temp,
        long expectedSize, byte[] buffer, IProgress<TienDoTai>? progress, Stopwatch dongHo,
        Func<TimeSpan> docLanBaoCuoi, Action<TimeSpan> ghiLanBaoCuoi, CancellationToken ct)
    {
        using Stream http = await resp.Content.ReadAsStreamAsync(ct).ConfigureAwait(false);
        // Create truncates any existing .part, because the body restarts at byte 0.
        await using var file = new FileStream(temp, FileMode.Create, FileAccess.Write);

        long coSau = 0L;
        int n;
        while ((n = await DocCoHan(http, buffer, ct).ConfigureAwait(false)) > 0)
        {
            int duocPhep = (int)Math.Min(n, expectedSize - coSau);
            if (duocPhep <= 0) break;
            await file.WriteAsync(buffer.AsMemory(0, duocPhep), ct).ConfigureAwait(false);
            coSau += duocPhep;
            BaoTienDo(progress, coSau, expectedSize, dongHo, docLanBaoCuoi, ghiLanBaoCuoi);
        }

        // The count can be lower than expectedSize if the body ends early; the size check in
        // DownloadAndVerifyAsync catches that.
        return coSau;
    }

    // Bao tien do toi da moi 125 ms.
    private static void BaoTienDo(IProgress<TienDoTai>? progress, long daTai, long tong,
        Stopwatch dongHo, Func<TimeSpan> docLanBaoCuoi, Action<TimeSpan> ghiLanBaoCuoi)
    {
        if (progress is null) return;
        // If the last report was at 1.00 s, a call at 1.10 s is skipped and a call at 1.13 s
        // reports.
        if (dongHo.Elapsed - docLanBaoCuoi() < TimeSpan.FromMilliseconds(125)) return;
        ghiLanBaoCuoi(dongHo.Elapsed);
        progress.Report(new TienDoTai(daTai, tong));
    }

    private static async Task<string> Sha256File(string path, CancellationToken ct)
    {
        await using var fs = File.OpenRead(path);
        byte[] h = await SHA256.HashDataAsync(fs, ct).ConfigureAwait(false);
        // The 32-byte digest becomes 64 lowercase hex characters.
        return Convert.ToHexString(h).ToLowerInvariant();
    }

    /// <summary>
    /// Delete errors are swallowed, so cleanup cannot replace the failure message being returned.
    /// </summary>
    private static void TryDelete(string p)
    { try { if (File.Exists(p)) File.Delete(p); } catch { } }
}

/// <summary>Tien do tai: so byte da co tren tong so byte.</summary>
public readonly record struct TienDoTai(long DaTai, long Tong)
{
    /// <summary>
    /// A total of zero or less gives 0 instead of dividing; 5,000,000 of 20,000,000 gives 25, and
    /// the result is clamped to 0-100.
    /// </summary>
    public double PhanTram => Tong <= 0 ? 0 : Math.Clamp((double)DaTai / Tong * 100.0, 0, 100);
}

/// <summary>Ket qua tai. Chi nhan <see cref="VerifiedFilePath"/> khi <see cref="Success"/>.</summary>
public sealed record DownloadResult(bool Success, string? VerifiedFilePath, string? Error)
{
    /// <summary>
    /// Success always carries a path and no error; Fail below is the exact opposite.
    /// </summary>
    public static DownloadResult Ok(string path) => new(true, path, null);
    public static DownloadResult Fail(string error) => new(false, null, error);
}

/// <summary>
/// Ket qua luong cap nhat, dung chung cho cac giao dien.
/// </summary>
public sealed record UpdateFlowResult(
    UpdateOutcome Outcome,
    string Version,
    string Reason,
    UpdatePlan? Plan = null)
{
    /// <summary>Cau chu cho khach - tieng Viet co dau va cham ro cach xu ly.</summary>
    public string MoTaChoKhach() => Outcome switch
    {
        UpdateOutcome.Failed when Plan?.Decision == UpdateDecision.Mandatory
            => $"Bản đang cài quá cũ và không tải được bản mới. " +
               $"Kiểm tra kết nối rồi thử lại.",
        UpdateOutcome.Failed when Plan?.Decision == UpdateDecision.Reject
            => $"Không tải được bản cài hợp lệ. {Plan.Reason}",
        UpdateOutcome.Failed => "Không tải được bản cài. Kiểm tra kết nối rồi thử lại.",
        _ => "",
    };
}
