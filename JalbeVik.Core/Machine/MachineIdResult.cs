/*
 * Bundles the machine ID with the sources of its disk serial and install GUID, whether all
 * hardware IDs were present, and how the final value was chosen.
 */
namespace JalbeVik.Core.Machine;

public sealed record MachineIdResult(
    string MachineId,
    DiskSerialSource DiskSource,
    InstallGuidSource InstallGuidSource,
    bool AllHardwareIdsPresent,
    NguonMachineId Nguon = NguonMachineId.TinhDuThanhPhan,
    string ThanhPhanThieu = "")
{
    /// <summary>
    /// Only the first eight characters of the ID are shown, and the list of missing components is
    /// added only when it is not empty.
    /// </summary>
    public string ToDiagnosticString() =>
        $"machine_id={MachineId.Substring(0, 8)}… disk={DiskSource} guid={InstallGuidSource} "
        + $"allHw={AllHardwareIdsPresent} nguon={Nguon}"
        + (ThanhPhanThieu.Length > 0 ? " thieu=" + ThanhPhanThieu : "");
}
