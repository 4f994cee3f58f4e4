/*
 * JalbeVik.exe (JalbeVik/): picking the newest launcher version and its entry program, and the
 * program itself started from a folder as a user starts it.
 */
using System.Diagnostics;

namespace JalbeVik.Tests;

public sealed class StubProgramTests : CoThuMucTam
{
    [Fact]
    public void FindLatestVersionOrdersByNumberAndSkipsOtherNames()
    {
        // 1.10 must beat 1.9 by numeric comparison, where string order would pick 1.9; x, 1.11.tmp
        // and .2 are not treated as versions.
        foreach (var ten in new[] { "1.9", "1.10", "x", "1.11.tmp", ".2" })
            Directory.CreateDirectory(Path.Combine(Tam, ten));

        Assert.Equal("1.10", Program.FindLatestVersion(Tam));
        // A folder that does not exist yields null rather than an exception.
        Assert.Null(Program.FindLatestVersion(Path.Combine(Tam, "versions")));
    }

    [Theory]
    [InlineData(null, "JalbeVikLauncher.exe")]
    [InlineData("""{"app": "Other.exe"}""", "Other.exe")]
    [InlineData("""{"app":"..\\Other.exe"}""", "JalbeVikLauncher.exe")]
    [InlineData("""{"app":"run.sh"}""", "JalbeVikLauncher.exe")]
    public void ReadEntryAppTakesTheManifestsExeElseTheDefault(string? manifest, string mongDoi)
    {
        if (manifest is not null) File.WriteAllText(Path.Combine(Tam, ".manifest.json"), manifest);

        Assert.Equal(mongDoi, Program.ReadEntryApp(Tam, "JalbeVikLauncher.exe"));
    }

    [Fact]
    public async Task StartsTheNewestLauncherWithItsArgumentsOrSaysWhatIsMissing()
    {
        // The built program and its runtime files are copied into Tam so it runs from a folder
        // holding nothing else.
        foreach (var f in new[] { "JalbeVik", "JalbeVik.dll", "JalbeVik.runtimeconfig.json", "JalbeVik.deps.json", "libuser32.dll.so" })
            File.Copy(Path.Combine(AppContext.BaseDirectory, f), Path.Combine(Tam, f));
        var daChay = Path.Combine(Tam, "da-chay.txt");

        var (maThieu, loi) = await Chay("a");
        foreach (var v in new[] { "1.9", "1.10", "x" })
        {
            var entry = Path.Combine(Tam, "versions", v, "JalbeVikLauncher.exe");
            Directory.CreateDirectory(Path.GetDirectoryName(entry)!);
            File.WriteAllText(entry, $"#!/bin/sh\necho \"{v} $*\" > \"{daChay}\"\n");
            File.SetUnixFileMode(entry, UnixFileMode.UserRead | UnixFileMode.UserWrite | UnixFileMode.UserExecute);
        }
        // "b c" is one argument, but the script's echo of $* joins everything with spaces, so the
        // file reads "1.10 a b c".
        var (maChay, _) = await Chay("a", "b c");
        // JalbeVik can exit with 0 before the started script writes its file, so this polls up to
        // about five seconds.
        for (var i = 0; i < 50 && !File.Exists(daChay); i++) await Task.Delay(100);

        Assert.Equal(1, maThieu);
        Assert.Contains("Thiếu thư mục versions", loi);
        Assert.Equal(0, maChay);
        Assert.Equal("1.10 a b c", File.ReadAllText(daChay).Trim());
    }

    private async Task<(int Ma, string Loi)> Chay(params string[] args)
    {
        var psi = new ProcessStartInfo(Path.Combine(Tam, "JalbeVik")) { RedirectStandardError = true };
        foreach (var a in args) psi.ArgumentList.Add(a);
        using var p = Process.Start(psi)!;
        // Standard error is read to the end before waiting for exit, so a full pipe cannot block
        // the child.
        var loi = await p.StandardError.ReadToEndAsync();
        await p.WaitForExitAsync();
        return (p.ExitCode, loi);
    }
}
