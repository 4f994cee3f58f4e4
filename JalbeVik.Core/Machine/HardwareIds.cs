/*
 * Holds three machine identifiers plus the disk serial's source, where an empty string marks a
 * missing part.
 */
namespace JalbeVik.Core.Machine;

/// <summary>
/// Ma phan cung cua may: UUID mainboard, serial o dia, CPU id.
/// AllPresent = co du ca ba; TenThanhPhanThieu liet ke cac thanh phan thieu.
/// </summary>
[System.Runtime.Versioning.SupportedOSPlatform("windows")]
public sealed record HardwareIds(string MotherboardUuid, string DiskSerial, string CpuId, DiskSerialSource DiskSource)
{
    public bool AllPresent => MotherboardUuid.Length > 0 && DiskSerial.Length > 0 && CpuId.Length > 0;

    /// <summary>
    /// Missing names are joined with commas in fixed order, e.g. "motherboard_uuid,cpu_id"; all
    /// present gives an empty string.
    /// </summary>
    public string TenThanhPhanThieu => string.Join(",", new[]
    {
        MotherboardUuid.Length == 0 ? "motherboard_uuid" : null,
        DiskSerial.Length == 0 ? "disk_serial" : null,
        CpuId.Length == 0 ? "cpu_id" : null,
    }.Where(x => x != null));
}
