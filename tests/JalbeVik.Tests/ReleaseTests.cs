/*
 * Updating a product (UpdateFlow: signed manifest, resumable download, sha256, zip install) and
 * pruning old versions, with the CDN played by the test and a signing key made by the test.
 */
using System.IO.Compression;
using System.Net;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using JalbeVik.Core.Api;
using JalbeVik.Core.Release;
using JalbeVik.Core.Session;

namespace JalbeVik.Tests;

/// <summary>
/// Each test gets its own Tam folder, so the downloads, the Apps folder and any part files start
/// empty.
/// </summary>
public sealed class ReleaseTests : CoThuMucTam
{
    /// <summary>
    /// A single static key signs the releases for the whole class. TinCay trusts only its public
    /// key, under id "test", which matches the KeyId that PhatHanh writes into each signature.
    /// </summary>
    private static readonly ECDsa Khoa = ECDsa.Create(ECCurve.NamedCurves.nistP256);
    private static readonly ReleasePublicKey[] TinCay = [new("test", Khoa.ExportSubjectPublicKeyInfoPem())];

    /// <summary>
    /// Keyed by request path. The fake server serves these bytes with Range support and answers 404
    /// for any other path.
    /// </summary>
    private readonly Dictionary<string, byte[]> _cdn = [];
    private readonly MayChuGia _mayChu;
    private readonly UpdateFlow _flow;
    private readonly VersionedLayout _layout;

    public ReleaseTests()
    {
        _mayChu = new MayChuGia(yc => _cdn.TryGetValue(yc.Path, out var d)
            ? MayChuGia.Tep(yc, d) : new HttpResponseMessage(HttpStatusCode.NotFound));
        _flow = new UpdateFlow(new UpdateChecker(new ApiClient(_mayChu, firstBackoff: TimeSpan.Zero), TinCay),
            Path.Combine(Tam, "downloads"));
        _layout = new VersionedLayout(Path.Combine(Tam, "Apps", "p1"));
    }

    /// <summary>
    /// Each entry holds text that includes its own name. The archive is disposed before ToArray, so
    /// its central directory has been written into the stream.
    /// </summary>
    private static byte[] Zip(params string[] entries)
    {
        using var ms = new MemoryStream();
        using (var zip = new ZipArchive(ms, ZipArchiveMode.Create))
            foreach (var e in entries)
                using (var w = new StreamWriter(zip.CreateEntry(e).Open()))
                    w.Write("noi dung " + e);
        return ms.ToArray();
    }

    /// <summary>
    /// Lowercase hex, the form that goes into the manifest's Sha256 and, through its first 16
    /// characters, into the part file name.
    /// </summary>
    private static string Sha(byte[] data) => Convert.ToHexString(SHA256.HashData(data)).ToLowerInvariant();

    /// <summary>Puts the zip and its signed manifest on the CDN; returns the manifest text.</summary>
    private string PhatHanh(string version, byte[] zip, string productId = "p1", string min = "",
        ECDsa? ky = null, string? sha = null)
    {
        // Builds the manifest twice: first without a signature to get the canonical bytes to sign,
        // then with the signature for the published JSON. ky lets a test sign with an untrusted
        // key, and sha lets it publish a wrong hash.
        ReleaseManifest Dung(ManifestSignature? chuKy) => new()
        {
            App = "app.exe", Channel = "stable", Filename = "p1.zip", MinimumClientVersion = min,
            ProductId = productId, Sha256 = sha ?? Sha(zip), Size = zip.Length, Version = version,
            Url = "https://cdn.example/p1.zip", Signature = chuKy,
        };
        var ky1 = (ky ?? Khoa).SignData(ManifestCanonicalizer.BuildSignedBytes(Dung(null)),
            HashAlgorithmName.SHA256, DSASignatureFormat.Rfc3279DerSequence);
        var json = JsonSerializer.Serialize(Dung(new ManifestSignature
        {
            Alg = "ES256", Format = "DER", Encoding = "base64", KeyId = "test", Value = Convert.ToBase64String(ky1),
        }));
        // The path is fixed whatever productId is, so even a manifest for p2 is found at p1's URL.
        _cdn["/manifest-p1-stable.json"] = Encoding.UTF8.GetBytes(json);
        _cdn["/p1.zip"] = zip;
        return json;
    }

    [Fact]
    public async Task SignedReleaseIsInstalledIntoItsVersionFolder()
    {
        var json = PhatHanh("1.2.0", Zip("app.exe", "lib/a.dll"));

        var kq = await _flow.EnsureAsync("p1", _layout, null);

        Assert.Equal((UpdateOutcome.Installed, "1.2.0"), (kq.Outcome, kq.Version));
        var dir = _layout.VersionDir("1.2.0");
        Assert.True(File.Exists(Path.Combine(dir, "lib", "a.dll")));
        // The manifest is kept byte for byte as the CDN served it; after a successful install the
        // attempt marker is gone and an install id exists.
        Assert.Equal(json, File.ReadAllText(Path.Combine(dir, ZipInstaller.KeptManifestName)));
        Assert.NotNull(AppInstallState.ReadInstallId(dir));
        Assert.False(File.Exists(Path.Combine(dir, InstallAttemptState.MarkerFile)));
        Assert.Equal(["1.2.0"], Directory.GetDirectories(_layout.VersionsDir).Select(Path.GetFileName));
    }

    [Fact]
    public async Task BrokenDownloadResumesFromItsPartLength()
    {
        var zip = Zip("app.exe", "lib/a.dll");
        PhatHanh("1.2.0", zip);
        // The partial download is named as a dot, the first 16 hex characters of the zip's sha256,
        // then .part. Here it holds half of the zip.
        var part = Path.Combine(Tam, "downloads", $".{Sha(zip)[..16]}.part");
        Directory.CreateDirectory(Path.GetDirectoryName(part)!);
        File.WriteAllBytes(part, zip[..(zip.Length / 2)]);

        var kq = await _flow.EnsureAsync("p1", _layout, null);

        Assert.Equal(UpdateOutcome.Installed, kq.Outcome);
        // For example, with a 300-byte zip the only zip request must ask for a Range starting at
        // 150.
        Assert.Equal(zip.Length / 2, Assert.Single(_mayChu.DaNhan, y => y.Path == "/p1.zip").RangeFrom);
    }

    [Theory]
    [InlineData("khoa la")]
    [InlineData("san pham khac")]
    [InlineData("ban thap hon")]
    [InlineData("sha256 sai")]
    public async Task RefusedReleaseKeepsTheInstalledVersion(string truongHop)
    {
        var cu = _layout.VersionDir("1.0.0");
        Directory.CreateDirectory(cu);
        File.WriteAllText(Path.Combine(cu, "app.exe"), "");
        var zip = Zip("app.exe");
        using var khoaLa = ECDsa.Create(ECCurve.NamedCurves.nistP256);
        // The four cases are an untrusted signing key, a manifest naming another product, a
        // version below the installed 1.0.0, and a hash that does not match the zip.
        _ = truongHop switch
        {
            "khoa la" => PhatHanh("1.2.0", zip, ky: khoaLa),
            "san pham khac" => PhatHanh("1.2.0", zip, productId: "p2"),
            "ban thap hon" => PhatHanh("0.9.0", zip),
            _ => PhatHanh("1.2.0", zip, sha: new string('0', 64)),
        };

        var kq = await _flow.EnsureAsync("p1", _layout, "1.0.0");

        // Every refusal must keep 1.0.0 in use and leave no new version folder behind.
        Assert.Equal((UpdateOutcome.KeptInstalled, "1.0.0"), (kq.Outcome, kq.Version));
        Assert.Equal(["1.0.0"], Directory.GetDirectories(_layout.VersionsDir).Select(Path.GetFileName));
    }

    [Fact]
    public async Task VersionBelowMinimumClientVersionIsMandatory()
    {
        // The minimum client version 1.1.0 is above the installed 1.0.0, so this update has to be
        // mandatory.
        PhatHanh("1.2.0", Zip("app.exe"), min: "1.1.0");
        var checker = new UpdateChecker(new ApiClient(_mayChu), TinCay);

        var plan = await checker.CheckAsync(UpdateFlow.ManifestUrl("p1"), "1.0.0", "p1", UpdateFlow.ChannelStable);

        Assert.Equal(UpdateDecision.Mandatory, plan.Decision);
    }

    [Theory]
    [InlineData("../thoat.exe", "entry co '..'")]
    [InlineData("bin/.OK", "zip chua file tu sinh")]
    [InlineData("goc/versions/1.0/app.exe", "zip la BAN TAI LAN DAU")]
    public void ZipInstallerRefusesEscapingGeneratedAndFullInstallZips(string entry, string loi)
    {
        var zip = Path.Combine(Tam, "goi.zip");
        // The full-install case puts the versions entry next to goc/current.txt; the other cases
        // place the bad entry beside a valid app.exe.
        File.WriteAllBytes(zip, entry.StartsWith("goc/") ? Zip(entry, "goc/current.txt") : Zip("app.exe", entry));

        var kq = ZipInstaller.Install(zip, _layout, new ReleaseManifest { App = "app.exe", Version = "1.2.0" });

        Assert.StartsWith(loi, kq.Error);
        Assert.Empty(Directory.GetDirectories(_layout.VersionsDir));
    }

    [Fact]
    public async Task PruneWaitsForMatchingOkAndKeepsVersionWhoseJournalNamesLiveProcess()
    {
        foreach (var v in new[] { "1.0.0", "1.1.0", "2.0.0" })
        {
            Directory.CreateDirectory(_layout.VersionDir(v));
            // Each version folder gets an install id, which the prune step compares with that
            // version's .ok file.
            AppInstallState.Initialize(_layout.VersionDir(v));
        }
        var dangChay = _layout.VersionDir("1.1.0");
        Assert.True(AppRunJournal.TryBegin(dangChay, out var chungCu));
        // Records this test's own process in 1.1.0's journal, so that version counts as running.
        AppRunJournal.TryUpdate(dangChay, chungCu!, [ProcessIdentity.Capture(Environment.ProcessId)!.Value], true);
        var moiNhat = _layout.VersionDir("2.0.0");
        var bao = new AppVersionMaintenance();

        // A .ok whose text differs from the install id does not count, so all three versions
        // remain.
        File.WriteAllText(Path.Combine(moiNhat, ".ok"), "lan cai khac");
        await bao.TryPruneAsync(_layout);
        Assert.Equal(3, _layout.ListVersions().Count);

        File.WriteAllText(Path.Combine(moiNhat, ".ok"), AppInstallState.ReadInstallId(moiNhat));
        await bao.TryPruneAsync(_layout);
        // Once .ok matches, 1.0.0 is removed; 1.1.0 is kept because its journal names a live
        // process. The list is newest first.
        Assert.Equal(["2.0.0", "1.1.0"], _layout.ListVersions());
    }

    [Fact]
    public void LauncherPrunesOlderVersionsOnlyOnceTheNewestIsMarkedOk()
    {
        var goc = new VersionedLayout(Path.Combine(Tam, "Root"));
        Directory.CreateDirectory(goc.VersionDir("1.9"));
        // Compared number by number, 1.10 is newer than 1.9, because 10 > 9.
        Directory.CreateDirectory(goc.VersionDir("1.10"));

        goc.MarkOk("1.9");
        // Marking the older version allows nothing to be pruned; only once the newest, 1.10, is
        // marked is 1.9 removed.
        Assert.Equal(0, goc.Prune());
        goc.MarkOk("1.10");
        Assert.Equal(1, goc.Prune());
        Assert.Equal(["1.10"], goc.ListVersions());
    }
}
