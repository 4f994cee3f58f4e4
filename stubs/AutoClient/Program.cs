/*
 * Stand-in for an "auto" app that the launcher starts (the real ones are other programs). Given
 * --session-pipe NAME it connects, sends its pid as one JSON line and reads the session handoff.
 * Without an entitlement it writes its refusal (time|code|reason) to .tu-choi in the product's data
 * folder beside versions and exits with that code. Otherwise it writes the install id from
 * BELRILIX_APP_INSTALL_ID into .ok in BELRILIX_APP_VERSION_DIR, prints the session and runs until
 * it is ended.
 */
using System.IO.Pipes;
using System.Text.Json;

const int MaKhongCoQuyen = 3;

var i = Array.IndexOf(args, "--session-pipe");
if (i < 0 || i + 1 >= args.Length)
{
    Console.Error.WriteLine("can --session-pipe NAME");
    return 2;
}

using var pipe = new NamedPipeClientStream(".", args[i + 1], PipeDirection.InOut);
pipe.Connect(10_000);
new StreamWriter(pipe) { AutoFlush = true }.WriteLine(JsonSerializer.Serialize(new { pid = Environment.ProcessId }));
var dong = new StreamReader(pipe).ReadLine() ?? throw new IOException("pipe dong truoc khi trao phien");
var phien = JsonDocument.Parse(dong).RootElement;

var thuMucVersion = Environment.GetEnvironmentVariable("BELRILIX_APP_VERSION_DIR") ?? AppContext.BaseDirectory;
if (!phien.TryGetProperty("has_entitlement", out var quyen) || !quyen.GetBoolean())
{
    var data = Path.GetFullPath(Path.Combine(thuMucVersion, "..", "..", "data"));
    Directory.CreateDirectory(data);
    File.WriteAllText(Path.Combine(data, ".tu-choi"),
        $"{DateTimeOffset.UtcNow:O}|{MaKhongCoQuyen}|Tài khoản chưa được cấp quyền dùng auto này.");
    return MaKhongCoQuyen;
}

if (Environment.GetEnvironmentVariable("BELRILIX_APP_INSTALL_ID") is { Length: > 0 } installId)
    File.WriteAllText(Path.Combine(thuMucVersion, ".ok"), installId);
Console.WriteLine(dong);
Thread.Sleep(Timeout.Infinite);
return 0;
