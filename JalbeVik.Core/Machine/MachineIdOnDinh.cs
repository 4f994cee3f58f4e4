/*
 * Keeps a JSON file in ProgramData that holds the last machine ID computed with every hardware
 * component present. Chon writes to this file only on complete runs and reads from it only on
 * incomplete ones. As a result, a run that is missing a component returns the saved ID instead of
 * a different hash. The catch filters only cover I/O, access and JSON errors.
 */
using System.IO;
using System.Runtime.Versioning;
using System.Text.Json;

namespace JalbeVik.Core.Machine;

// Keeps the machine id stable: a value computed with all hardware components is saved,
// and reused when a later run is missing a component.
[SupportedOSPlatform("windows")]
public static class MachineIdOnDinh
{
    private const string FolderName = "JalbeVik";
    private const string FileName = "machine-id-on-dinh.json";

    public static string DefaultPath => Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData),
        FolderName,
        FileName);

    public static (string Machine, NguonMachineId Nguon) Chon(string vuaTinh, bool duThanhPhan, string? duongDan = null)
    {
        string path = duongDan ?? DefaultPath;
        // A complete run always wins and refreshes the saved file.
        if (duThanhPhan)
        {
            Luu(path, vuaTinh);
            return (vuaTinh, NguonMachineId.TinhDuThanhPhan);
        }

        return Doc(path) is { } luu
            ? (luu, NguonMachineId.LayLaiBanLuu)
            : (vuaTinh, NguonMachineId.TinhKhiThieuVaChuaCoBanLuu);
    }

    private static string? Doc(string path)
    {
        try
        {
            if (!File.Exists(path)) return null;
            var ban = JsonSerializer.Deserialize<BanLuu>(File.ReadAllText(path));
            // A file that parses but does not hold 64 lowercase hex characters is treated as
            // absent.
            return MachineIdCalculator.IsWellFormed(ban?.MachineId ?? "") ? ban!.MachineId : null;
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or JsonException)
        {
            return null;
        }
    }

    private static void Luu(string path, string machineId)
    {
        try
        {
            // An unchanged ID is not written again, so the saved timestamp stays at the first time
            // that value was stored.
            if (Doc(path) == machineId) return;
            var thuMuc = Path.GetDirectoryName(path);
            if (thuMuc is not null) Directory.CreateDirectory(thuMuc);
            // The timestamp uses the round-trip "o" format in UTC.
            File.WriteAllText(path, JsonSerializer.Serialize(new BanLuu(machineId, DateTime.UtcNow.ToString("o"))));
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { }
    }

    private sealed record BanLuu(string MachineId, string LucUtc);
}
