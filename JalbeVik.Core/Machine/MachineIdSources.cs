/*
 * Where each part of the machine id came from: the disk serial, the install GUID, and the final
 * value (computed with every hardware part, the saved one reused, or computed with parts missing
 * and nothing saved).
 */
namespace JalbeVik.Core.Machine;

public enum DiskSerialSource
{
    None,
    SystemDisk,
}

public enum InstallGuidSource
{
    ProgramDataExisting,
    ProgramDataCreated,
    UserRegistry,
    Unsaved,
}

public enum NguonMachineId
{
    TinhDuThanhPhan,
    LayLaiBanLuu,
    TinhKhiThieuVaChuaCoBanLuu,
}
