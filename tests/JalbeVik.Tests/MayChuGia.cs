/*
 * Test helper: plays the licence server's and the CDN's replies inside the test, as the HTTP
 * handler of a real ApiClient, and records each request it was sent. Files are served with Range
 * answered as a CDN does.
 */
using System.Net;
using System.Net.Http.Headers;
using System.Text;

namespace JalbeVik.Tests;

internal sealed record YeuCau(HttpMethod Method, string Path, string Body, string? Bearer, long? RangeFrom);

internal sealed class MayChuGia(Func<YeuCau, HttpResponseMessage> tra) : HttpMessageHandler
{
    public List<YeuCau> DaNhan { get; } = [];

    protected override async Task<HttpResponseMessage> SendAsync(HttpRequestMessage req, CancellationToken ct)
    {
        var yc = new YeuCau(req.Method, req.RequestUri!.AbsolutePath,
            req.Content is null ? "" : await req.Content.ReadAsStringAsync(ct),
            req.Headers.Authorization?.Parameter, req.Headers.Range?.Ranges.First().From);
        lock (DaNhan) DaNhan.Add(yc);
        return tra(yc);
    }

    public static HttpResponseMessage Json(string json, HttpStatusCode status = HttpStatusCode.OK) =>
        new(status) { Content = new StringContent(json, Encoding.UTF8, "application/json") };

    public static HttpResponseMessage Loi(HttpStatusCode status, string code, string message = "") =>
        Json(System.Text.Json.JsonSerializer.Serialize(new { error = new { code, message } }), status);

    public static HttpResponseMessage Tep(YeuCau yc, byte[] data)
    {
        if (yc.RangeFrom is not { } tu) return new(HttpStatusCode.OK) { Content = new ByteArrayContent(data) };
        var resp = new HttpResponseMessage(HttpStatusCode.PartialContent)
        {
            Content = new ByteArrayContent(data, (int)tu, data.Length - (int)tu),
        };
        resp.Content.Headers.ContentRange = new ContentRangeHeaderValue(tu, data.Length - 1, data.Length);
        return resp;
    }
}

/// <summary>A fresh folder per test, removed afterwards.</summary>
public abstract class CoThuMucTam : IDisposable
{
    protected readonly string Tam = Directory.CreateTempSubdirectory("jalbevik-").FullName;

    public virtual void Dispose()
    {
        try { Directory.Delete(Tam, recursive: true); } catch (IOException) { }
    }
}
