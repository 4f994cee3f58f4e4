/*
 * The decisions and outcomes of an update pass, and whether a layout has a version to run.
 */
namespace JalbeVik.Core.Release;

/// <summary>Quyet dinh sau khi doc manifest.</summary>
public enum UpdateDecision
{
    /// <summary>Manifest khong tai duoc, khong xac minh duoc hoac khong danh cho ban nay.</summary>
    Reject,
    Optional,
    /// <summary>Ban dang cai thap hon minimum_client_version.</summary>
    Mandatory,
    UpToDate,
}

/// <summary>Ket qua mot luot UpdateFlow.</summary>
public enum UpdateOutcome
{
    Installed,
    UpToDate,
    /// <summary>Khong cap nhat duoc nhung van chay ban dang cai.</summary>
    KeptInstalled,
    Failed,
    /// <summary>San pham da ngung ho tro.</summary>
    NgungHoTro,
}

public enum ResolveKind
{
    Run,
    Nothing,
}
