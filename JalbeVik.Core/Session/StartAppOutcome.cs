/*
 * How a start ended, how a session handoff failed, and where a product's installed app is found.
 */
namespace JalbeVik.Core.Session;

public enum StartAppOutcome
{
    Ok,
    NotInstalled,
    /// <summary>Ban cai thap hon san cua Brand.AppConToiThieu.</summary>
    AppConQuaCu,
    OpenSessionFailed,
    LaunchFailed,
    HandoffFailed,
}

public enum HandoffFailure
{
    None,
    PipeError,
    Timeout,
    /// <summary>Tien trinh noi vao pipe khong phai tien trinh vua mo.</summary>
    WrongClient,
    /// <summary>Khong xac dinh duoc tien trinh noi vao pipe.</summary>
    KhongBietClient,
    MultipleClients,
    /// <summary>App con thoat truoc khi nhan phien.</summary>
    AppConThoatSom,
}

public interface IAppLocator
{
    InstalledApp? Locate(string productId);
}
