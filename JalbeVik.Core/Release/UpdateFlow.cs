/*
 * Runs one update pass for a product. It asks UpdateChecker for the channel manifest, downloads
 * and verifies the package, then hands the verified file to ZipInstaller to unpack into the
 * layout's version folder. EnsureAsync holds a gate for the layout's base folder over the whole
 * pass, so passes on that folder never interleave. After the manifest check, every failure becomes
 * KeptInstalled when a version is already installed and the plan is not Mandatory, and Failed
 * otherwise.
 */
using JalbeVik.Core.Api;

namespace JalbeVik.Core.Release;

/// <summary>
/// Quy trinh update cua mot product:
///   1. Tai manifest + kiem chu ky (UpdateChecker)
///   2. Manifest bi tu choi -> giu ban dang cai neu co, khong thi Failed
///   3. Tai -> verify hash -> cai vao versions\ver\ (ZipInstaller)
///   4. Tai/cai hong -> giu ban dang cai, tru khi nang cap bat buoc (Mandatory)
/// </summary>
public sealed class UpdateFlow
{
    public const string ChannelStable = "stable";

    /// <summary>Manifest launcher la san pham rieng, khac product engine.</summary>
    public const string LauncherProductId = "launcher";

    /// <summary>
    /// Moi product co manifest rieng tren CDN:
    ///   "manifest-{productId}-{channel}.json", vd manifest-zalo-stable.json.
    /// </summary>
    public static Uri ManifestUrl(string productId, string channel = ChannelStable) =>
        new(ApiClient.CdnBase, $"manifest-{productId}-{channel}.json");

    private readonly UpdateChecker _checker;
    private readonly string _downloadDir;

    public UpdateFlow(UpdateChecker checker, string downloadDir)
    {
        _checker = checker;
        _downloadDir = downloadDir;
    }

    /// <summary>
    /// Thuc thi 1 luot update cho <paramref name="productId"/>. Neu verify/tai/cai hong ma
    /// client van dang co ban cai, tra ve KeptInstalled de chay tiep. Chi khi KHONG co gi de
    /// chay (installedVersion == null) moi Failed. Toan bo quy trinh duoc tuan tu hoa qua
    /// VersionOperationLocks.For(layout.Base).
    /// </summary>
    public async Task<UpdateFlowResult> EnsureAsync(string productId, VersionedLayout layout,
        string? installedVersion, IProgress<TienDoTai>? progress = null,
        string channel = ChannelStable, CancellationToken ct = default)
    {
        // The wait sits outside the try, so a cancelled wait never reaches Release and only a
        // caller that acquired the gate releases it.
        var gate = VersionOperationLocks.For(layout.Base);
        await gate.WaitAsync(ct).ConfigureAwait(false);
        try { return await EnsureLockedAsync(productId, layout, installedVersion, progress, channel, ct).ConfigureAwait(false); }
        finally { gate.Release(); }
    }

    private async Task<UpdateFlowResult> EnsureLockedAsync(string productId, VersionedLayout layout,
        string? installedVersion, IProgress<TienDoTai>? progress, string channel, CancellationToken ct)
    {
        // coBan drives every keep-or-fail choice below.
        var coBan = installedVersion != null;
        // ----- Manifest + chu ky -----
        var plan = await _checker.CheckAsync(ManifestUrl(productId, channel), installedVersion ?? "0.0.0", productId, channel, ct).ConfigureAwait(false);
        // A missing installed version is passed to the checker as "0.0.0". Only Reject and
        // UpToDate return here; every other decision falls through to the download.
        switch (plan.Decision)
        {
            case UpdateDecision.Reject:
                // Manifest sai/khong xac thuc -> KHONG doi version. Neu da co ban cai, van chay.
                return coBan
                    ? new(UpdateOutcome.KeptInstalled, installedVersion, plan.Reason ?? "manifest bi tu choi", plan)
                    : new(UpdateOutcome.Failed, null, plan.Reason ?? "manifest bi tu choi", plan);

            case UpdateDecision.UpToDate:
                // The caller's installedVersion is returned unchanged, and it may be null.
                return new(UpdateOutcome.UpToDate, installedVersion, "bang ban da cai", plan);
        }

        // Past the switch, the code relies on the plan carrying a manifest.
        var manifest = plan.Manifest!;

        // ----- Tai, verify hash roi cai -----
        var download = await _checker.DownloadAndVerifyAsync(manifest, _downloadDir, progress, ct).ConfigureAwait(false);
        // For a Mandatory plan, a failed download returns Failed with a null version even when an
        // older build is installed.
        if (!download.Success)
        {
            // Khong tai/verify duoc: neu da co ban cai thi van chay ban cu,
            // tru khi nang cap la bat buoc (Mandatory).
            return coBan && plan.Decision != UpdateDecision.Mandatory
                ? new UpdateFlowResult(UpdateOutcome.KeptInstalled, installedVersion, download.Error, plan)
                : new UpdateFlowResult(UpdateOutcome.Failed, null, download.Error, plan);
        }

        // RawJson = manifest goc cua server -> ghi nguyen van, khong xay lai.
        var install = ZipInstaller.Install(download.VerifiedFilePath!, layout, manifest, manifest.RawJson);
        // Install failures follow the same keep-or-fail rule as download failures.
        if (!install.Success)
            return coBan && plan.Decision != UpdateDecision.Mandatory
                ? new UpdateFlowResult(UpdateOutcome.KeptInstalled, installedVersion, install.Error, plan)
                : new UpdateFlowResult(UpdateOutcome.Failed, null, install.Error, plan);

        // The version comes from the installer result, which for an already existing folder is the
        // manifest version without any extraction.
        return new(UpdateOutcome.Installed, install.Version, "da cai " + install.Version, plan);
    }
}
