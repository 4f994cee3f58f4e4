/*
 * Sign-in, start, renewal, registration and sign-out through AuthService, LicenseApi and ApiClient
 * as the launcher joins them, with the licence server's replies played by the test.
 */
using System.Net;
using JalbeVik.Core;
using JalbeVik.Core.Api;
using JalbeVik.Core.Auth;
using JalbeVik.Core.Machine;

namespace JalbeVik.Tests;

/// <summary>
/// xUnit builds a new instance for each test, so CoThuMucTam gives each test its own empty Tam
/// folder, and the saved account and launcher.json never carry over from another test.
/// </summary>
public sealed class AuthTests : CoThuMucTam
{
    /// <summary>
    /// Used as the reply to both login and refresh. The expiry is an hour ahead, so a session saved
    /// from this reply is still valid when MoPhienAsync runs right after.
    /// </summary>
    private static readonly string LoginOk = $$"""
        {"account_token":"moi","token_expires_at":"{{DateTimeOffset.UtcNow.AddHours(1):O}}",
         "refresh_token":"r2","username":"an"}
        """;

    /// <summary>
    /// Shared by the tests and AuthService, so whatever the service saves or clears can be checked
    /// here through Load.
    /// </summary>
    private readonly TokenStore _store;
    private readonly string _config;

    public AuthTests()
    {
        _store = new TokenStore(Path.Combine(Tam, "account.dpapi"));
        _config = Path.Combine(Tam, "launcher.json");
    }

    /// <summary>
    /// Builds the same chain the launcher uses: MayChuGia answers every request through tra,
    /// ApiClient has zero backoff so retries add no delay, and AuthService gets the fixed machine
    /// id "may-1". The fake server is returned too, so tests can inspect DaNhan.
    /// </summary>
    private (AuthService Auth, MayChuGia MayChu) Dung(Func<YeuCau, HttpResponseMessage> tra)
    {
        var mayChu = new MayChuGia(tra);
        // The delegate calls Load each time it is invoked, so it returns whichever token is saved
        // at that moment, including the expired "cu" token.
        var api = new LicenseApi(new ApiClient(mayChu, firstBackoff: TimeSpan.Zero), () => _store.Load()?.AccountToken);
        return (new AuthService(api, _store, () => "may-1", "1.0.0", LauncherConfig.Load(_config)), mayChu);
    }

    /// <summary>
    /// Saves token "cu", which expired an hour ago, so MoPhienAsync has to renew it through the
    /// refresh token or, when refresh is null, through the saved password. Assert.True stops the
    /// test if the save failed.
    /// </summary>
    private void LuuPhienHetHan(string? refresh, string? password = null) =>
        Assert.True(_store.Save(new StoredAccount
        {
            AccountToken = "cu", Username = "an", TokenExpiresAt = DateTimeOffset.UtcNow.AddHours(-1),
            SavedAt = DateTimeOffset.UtcNow.AddDays(-1), RefreshToken = refresh, Password = password,
        }));

    [Fact]
    public async Task LoginSavesSessionAndNextStartEntersWithoutRequest()
    {
        var (auth, mayChu) = Dung(_ => MayChuGia.Json(LoginOk));

        var kq = await auth.LoginAsync("an", "matkhau1");
        var mo = await auth.MoPhienAsync();

        Assert.True(kq.IsOk);
        Assert.Equal("moi", mo.Acc?.AccountToken);
        // A single recorded request shows that MoPhienAsync reused the session the login had just
        // saved.
        var yc = Assert.Single(mayChu.DaNhan);
        Assert.Equal("/auth/login", yc.Path);
        Assert.Contains("\"machine_id\":\"may-1\"", yc.Body);
        // After a plain login, the password is not kept in the store.
        Assert.Null(_store.Load()!.Password);
    }

    [Fact]
    public async Task ExpiredSessionRenewsThroughRefreshTokenAndCountsIt()
    {
        LuuPhienHetHan(refresh: "r1");
        var (auth, mayChu) = Dung(_ => MayChuGia.Json(LoginOk));

        var mo = await auth.MoPhienAsync();

        Assert.Equal("moi", mo.Acc?.AccountToken);
        Assert.Equal("moi", _store.Load()?.AccountToken);
        // Renewal sends exactly one request, and that request carries the stored refresh token r1.
        Assert.Contains("\"refresh_token\":\"r1\"", Assert.Single(mayChu.DaNhan).Body);
        // The config is reloaded from disk, so this reads the counter the service actually wrote.
        Assert.Equal(1, LauncherConfig.Load(_config).GiaHanOk);
    }

    /// <summary>
    /// A 403 with REFRESH_INVALID means the server refused the token: the session is deleted and
    /// GiaHanHongVeChet rises by one. A 503 is a server failure: the session is kept, MatKetNoi is
    /// set and GiaHanHongMayChuNac rises by one.
    /// </summary>
    [Theory]
    [InlineData(HttpStatusCode.Forbidden, "REFRESH_INVALID", true)]
    [InlineData(HttpStatusCode.ServiceUnavailable, "", false)]
    public async Task RefusedRefreshClearsSessionWhileServerErrorKeepsIt(HttpStatusCode status, string code, bool xoa)
    {
        LuuPhienHetHan(refresh: "r1");
        var (auth, _) = Dung(_ => MayChuGia.Loi(status, code));

        var mo = await auth.MoPhienAsync();

        Assert.Null(mo.Acc);
        Assert.Equal(!xoa, mo.MatKetNoi);
        Assert.Equal(xoa, _store.Load() is null);
        var cf = LauncherConfig.Load(_config);
        // For example, with xoa true the pair expected is (1, 0).
        Assert.Equal(xoa ? (1, 0) : (0, 1), (cf.GiaHanHongVeChet, cf.GiaHanHongMayChuNac));
    }

    [Fact]
    public async Task SessionWithoutRefreshTokenLogsInAgainWithSavedPassword()
    {
        // With no refresh token saved, the test expects the stored password to be used for a fresh
        // login.
        LuuPhienHetHan(refresh: null, password: "matkhau1");
        var (auth, mayChu) = Dung(_ => MayChuGia.Json(LoginOk));

        var mo = await auth.MoPhienAsync();

        Assert.Equal("moi", mo.Acc?.AccountToken);
        Assert.Contains("\"password\":\"matkhau1\"", Assert.Single(mayChu.DaNhan).Body);
    }

    [Fact]
    public async Task RetiredClientStopsWithServerSentence()
    {
        LuuPhienHetHan(refresh: "r1");
        // A 410 carrying Brand.MaNgungHoTro should surface the server's own message in NgungHoTro
        // and leave the saved session untouched.
        var (auth, _) = Dung(_ => MayChuGia.Loi(HttpStatusCode.Gone, Brand.MaNgungHoTro, "Ban nay da ngung."));

        var mo = await auth.MoPhienAsync();

        Assert.Equal("Ban nay da ngung.", mo.NgungHoTro);
        Assert.NotNull(_store.Load());
    }

    [Fact]
    public async Task RegistrationRefusedLocallyWithoutRequest()
    {
        // The server accepts everything, so any refusal below has to come from AuthService itself.
        var (auth, mayChu) = Dung(_ => MayChuGia.Json("{}"));

        var tenSai = await auth.RegisterAsync("a b", "matkhau1");
        var matKhauNgan = await auth.RegisterAsync("an.nguyen", "123");
        var hopLe = await auth.RegisterAsync("an.nguyen", "matkhau1");

        Assert.Equal(ApiFailureKind.Denied, tenSai.Error?.Kind);
        Assert.Equal("INVALID_REQUEST", matKhauNgan.Error?.Code);
        Assert.True(hopLe.IsOk);
        // Only the valid registration reaches the server; the bad name and the short password
        // never send a request.
        Assert.Equal("/auth/register", Assert.Single(mayChu.DaNhan).Path);
    }

    [Theory]
    [InlineData(HttpStatusCode.OK, LogoutOutcome.ServerRevoked)]
    [InlineData(HttpStatusCode.ServiceUnavailable, LogoutOutcome.LocalOnlyServerUnreachable)]
    [InlineData(HttpStatusCode.Unauthorized, LogoutOutcome.TokenAlreadyInvalid)]
    public async Task LogoutRevokesThenClearsAndTellsHowFarItWent(HttpStatusCode status, LogoutOutcome mongDoi)
    {
        LuuPhienHetHan(refresh: "r1");
        var (auth, mayChu) = Dung(_ => MayChuGia.Json("{}", status));

        // Whatever the server answers, the local session is cleared, and the outcome tells whether
        // the server revoked the token, could not be reached, or already rejected it.
        Assert.Equal(mongDoi, await auth.LogoutAsync());
        Assert.Null(_store.Load());
        // Uses Assert.All rather than Single because a 503 may be retried; every attempt must be a
        // logout that carries the old bearer "cu".
        Assert.All(mayChu.DaNhan, yc => Assert.Equal(("/auth/logout", "cu"), (yc.Path, yc.Bearer)));
    }

    [Fact]
    public async Task ApiClientRetriesServerErrorsButNotRateLimitOrBadBody()
    {
        var url = new Uri("https://license.example/x");
        var lan = 0;
        // lan counts the attempts: the first two get 503 and the third gets 200, so success needs
        // exactly 3 calls.
        var thuLai = new ApiClient(new MayChuGia(_ => ++lan < 3
            ? new HttpResponseMessage(HttpStatusCode.ServiceUnavailable) : MayChuGia.Json("{}")), firstBackoff: TimeSpan.Zero);
        // A 429 with Retry-After of 5 seconds should come back as RateLimited with 5, after only
        // one request and no retry.
        var choMayChu = new MayChuGia(_ =>
        {
            var r = MayChuGia.Json("{}", (HttpStatusCode)429);
            r.Headers.RetryAfter = new System.Net.Http.Headers.RetryConditionHeaderValue(TimeSpan.FromSeconds(5));
            return r;
        });
        // An HTML body cannot be parsed as JSON, so the call fails with BAD_JSON.
        var khongPhaiJson = new ApiClient(new MayChuGia(_ => MayChuGia.Json("<html>")), firstBackoff: TimeSpan.Zero);

        Assert.True((await thuLai.GetAsync<System.Text.Json.JsonElement>(url)).IsOk);
        Assert.Equal(3, lan);
        var gioiHan = await new ApiClient(choMayChu, firstBackoff: TimeSpan.Zero).GetAsync<System.Text.Json.JsonElement>(url);
        Assert.Equal((ApiFailureKind.RateLimited, 5), (gioiHan.Error!.Kind, gioiHan.Error.RetryAfterS));
        Assert.Single(choMayChu.DaNhan);
        Assert.Equal("BAD_JSON", (await khongPhaiJson.GetAsync<System.Text.Json.JsonElement>(url)).Error?.Code);
    }

    [Fact]
    public void TokenStoreRefusesChangedFile()
    {
        LuuPhienHetHan(refresh: "r1");
        var path = Path.Combine(Tam, "account.dpapi");
        var bytes = File.ReadAllBytes(path);
        // Flipping one bit of the last byte breaks the sealed data, so Load is expected to return
        // null instead of throwing.
        bytes[^1] ^= 1;
        File.WriteAllBytes(path, bytes);

        Assert.Null(_store.Load());
    }

    [Fact]
    public void MachineIdIsTheSameTwiceWithTheSameFiles()
    {
        var guid = Path.Combine(Tam, "install_guid");
        var banLuu = Path.Combine(Tam, "machine-id-on-dinh.json");

        // The first call may create both files; the second call reuses them and must give the same
        // id.
        var lan1 = MachineIdCalculator.Compute(guid, banLuu).MachineId;

        Assert.True(MachineIdCalculator.IsWellFormed(lan1));
        Assert.Equal(lan1, MachineIdCalculator.Compute(guid, banLuu).MachineId);
    }

    [Fact]
    public async Task ProductsComeWithTheSignedInTokenAndIconsAreCached()
    {
        LuuPhienHetHan(refresh: "r1");
        // /products returns one product; every other path is served as a 200-byte file, with Range
        // answered.
        var mayChu = new MayChuGia(yc => yc.Path == "/products"
            ? MayChuGia.Json("""{"products":[{"product_id":"p1","name":"Auto 1","icon_url":"https://cdn.example/i/a.png"}]}""")
            : MayChuGia.Tep(yc, new byte[200]));
        var api = new LicenseApi(new ApiClient(mayChu), () => _store.Load()?.AccountToken);
        // The icon cache shares the fake handler, so its downloads are recorded in DaNhan too.
        var icons = new IconCache(Path.Combine(Tam, "icons"), new HttpClient(mayChu));

        var ds = await api.GetProductsAsync();
        var sp = Assert.Single(ds.Value!.Products);
        var anh = await icons.GetAsync(sp.IconUrl);

        Assert.Equal(("p1", "Auto 1"), (sp.ProductId, sp.Name));
        // The product list is fetched with the saved token even though that token has expired.
        Assert.Equal("cu", mayChu.DaNhan[0].Bearer);
        Assert.Equal("/i/a@2x.png", mayChu.DaNhan[1].Path);
        Assert.Equal(anh, await icons.GetAsync(sp.IconUrl));
        // Only two requests in total means the second icon lookup was answered from the icons
        // folder.
        Assert.Equal(2, mayChu.DaNhan.Count);
    }
}
