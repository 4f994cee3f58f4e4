/*
 * Stand-in for the launcher's two servers, bound to 127.0.0.1 on the given port.
 * - /license/...: the licence server. It always refuses: every request gets 403 with the error
 *   shape that ApiClient reads, so no sign-in or session ever goes through.
 * - /cdn/...: the CDN, serving the files of the given folder (Range answered with 206, a missing
 *   file is 404).
 * Start: dotnet run --project stubs/Server -- PORT CDN_FOLDER
 */
using Microsoft.Extensions.FileProviders;

if (args.Length < 2 || !int.TryParse(args[0], out var port) || !Directory.Exists(args[1]))
{
    Console.Error.WriteLine("dung: Server PORT THU_MUC_CDN");
    return 2;
}

var builder = WebApplication.CreateBuilder();
builder.WebHost.UseUrls($"http://127.0.0.1:{port}");
var app = builder.Build();

app.UseStaticFiles(new StaticFileOptions
{
    RequestPath = "/cdn",
    FileProvider = new PhysicalFileProvider(Path.GetFullPath(args[1])),
    ServeUnknownFileTypes = true,
});
app.Map("/license/{**rest}", () => Results.Json(new
{
    error = new
    {
        code = "LICENSE_STANDIN",
        message = "Đây là máy chủ bản quyền thay thế: không cấp đăng nhập hay phiên nào.",
    },
}, statusCode: StatusCodes.Status403Forbidden));

app.Run();
return 0;
