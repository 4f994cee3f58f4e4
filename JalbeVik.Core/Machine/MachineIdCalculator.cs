/*
 * Builds the machine ID by hashing the three hardware IDs together with the install GUID. Compute
 * then hands the result to MachineIdOnDinh.Chon, which either keeps the new value or replaces it
 * with the saved one.
 */
using System.Runtime.Versioning;
using System.Security.Cryptography;
using System.Text;

namespace JalbeVik.Core.Machine;

[SupportedOSPlatform("windows")]
public static class MachineIdCalculator
{
    private const string Prefix = "belrilix";

    public static MachineIdResult Compute(string? installGuidPath = null, string? banLuuPath = null)
    {
        var hw = HardwareIdReader.Read();
        var (installGuid, source) = InstallGuidStore.GetOrCreate(installGuidPath);
        // This value is computed even when some hardware IDs are missing; Chon decides whether it
        // is used.
        var thoVuaTinh = ComputeFrom(hw.MotherboardUuid, hw.DiskSerial, hw.CpuId, installGuid);

        var (ketQua, nguon) = MachineIdOnDinh.Chon(thoVuaTinh, hw.AllPresent, banLuuPath);
        return new MachineIdResult(ketQua, hw.DiskSource, source, hw.AllPresent, nguon,
            hw.TenThanhPhanThieu);
    }

    public static string ComputeFrom(string motherboardUuid, string diskSerial, string cpuId, string installGuid)
    {
        // Missing components stay as empty fields, for example "belrilix|uuid||cpu|guid" when the disk
        // serial is missing, so the field positions never shift.
        var plaintext = $"{Prefix}|{motherboardUuid}|{diskSerial}|{cpuId}|{installGuid}";
        return Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(plaintext))).ToLowerInvariant();
    }

    // Well-formed = 64 lowercase hex. Used for the on-disk cache so that a torn or corrupted
    // file is rejected instead of being returned as a valid machine_id.
    public static bool IsWellFormed(string machineId) =>
        machineId.Length == 64
        && machineId.All(c => c is (>= '0' and <= '9') or (>= 'a' and <= 'f'));
}
