namespace JalbeVik.Core.Release;

/// <summary>Ke hoach cap nhat sau khi doc manifest.</summary>
public sealed record UpdatePlan(
    UpdateDecision Decision,
    ReleaseManifest? Manifest = null,
    VerifyResult Verify = VerifyResult.Ok,
    string? Reason = null);
