/*
 * The launcher's start and the services its windows share, each made once from the Core classes.
 * OnStartup checks that UserData is writable, starts the launcher's own update in the background,
 * then lets the stored session choose the first window: the main window, the login window, or a
 * stop when this client is retired. Windows switch through VaoManChinh and VeManDangNhap, and the
 * app ends when its last window closes (each window calls Shutdown then).
 */
using System;
using System.IO;
using System.Threading.Tasks;
using System.Windows;
using JalbeVik.Core;
using JalbeVik.Core.Api;
using JalbeVik.Core.Auth;
using JalbeVik.Core.Machine;
using JalbeVik.Core.Release;
using JalbeVik.Core.Session;

namespace JalbeVik.Launcher
{
    public partial class App : Application
    {
        /// <summary>Tên thư mục phiên bản đang chạy; ngoài bố cục versions thì lấy version của assembly.</summary>
        public static string PhienBan { get; } = AppPaths.RunningVersionDirName
            ?? typeof(App).Assembly.GetName().Version?.ToString(3) ?? "0.0.0";

        private static readonly ApiClient Client = new(launcherVersion: PhienBan);
        private static string MachineId() => MachineIdCalculator.Compute().MachineId;

        public static TokenStore Store { get; } = new(AppPaths.AccountTokenFile);
        public static LauncherConfig Config { get; } = LauncherConfig.Load(AppPaths.LauncherConfigFile);
        public static LicenseApi Api { get; } = new(Client, () => Store.Load()?.AccountToken);
        public static AuthService Auth { get; } = new(Api, Store, MachineId, PhienBan, Config);
        public static IconCache Icons { get; } = new(Path.Combine(AppPaths.UserData, "icons"));
        public static FileSystemAppLocator Locator { get; } = new(AppPaths.Apps);
        public static AppVersionMaintenance AppVersionMaintenance { get; } = new();
        public static UpdateFlow Updates { get; } = new(new UpdateChecker(Client), AppPaths.Downloads);
        public static AppLauncher Apps { get; } = new(new SessionApi(Client), Locator, MachineId, PhienBan);
        public static AppConDangChay AppConDangChay { get; } = new();

        protected override async void OnStartup(StartupEventArgs e)
        {
            base.OnStartup(e);
            if (!AppPaths.CanWriteUserData(out var lyDo))
            {
                MessageBox.Show(lyDo, Brand.TenHienThi, MessageBoxButton.OK, MessageBoxImage.Error);
                Shutdown(1);
                return;
            }

            TuCapNhatNen();

            var mo = await Auth.MoPhienAsync();
            if (mo.NgungHoTro is { } cau)
            {
                DungVinhVien(cau);
                return;
            }
            if (mo.Acc is { } acc)
            {
                if (mo.CanhBao is { Length: > 0 } canhBao)
                    MessageBox.Show(canhBao, Brand.TenHienThi, MessageBoxButton.OK, MessageBoxImage.Warning);
                new MainWindow(acc).Show();
            }
            else
                new LoginWindow(mo.GoiYUsername, mo.MatKetNoi).Show();
        }

        /// <summary>Một lượt cập nhật chính launcher khi chạy từ Root/versions/&lt;tên&gt;/.</summary>
        private static void TuCapNhatNen()
        {
            if (AppPaths.RunningVersionDirName is not { } banChay) return;
            _ = Task.Run(async () =>
            {
                var kq = await Updates.EnsureAsync(UpdateFlow.LauncherProductId,
                    new VersionedLayout(AppPaths.Root), banChay).ConfigureAwait(false);
                if (kq.Outcome == UpdateOutcome.Failed)
                    await Current.Dispatcher.InvokeAsync(() => MessageBox.Show(kq.MoTaChoKhach(), Brand.TenHienThi,
                        MessageBoxButton.OK, MessageBoxImage.Warning));
            });
        }

        /// <summary>Bản đang chạy đã mở được cửa sổ: đánh dấu OK rồi dọn các bản launcher cũ.</summary>
        public static void GhiOkChoBanNay()
        {
            if (AppPaths.RunningVersionDirName is not { } banChay) return;
            var layout = new VersionedLayout(AppPaths.Root);
            layout.MarkOk(banChay);
            layout.Prune();
        }

        /// <summary>Bản launcher đã ngừng hỗ trợ: báo rồi thoát.</summary>
        public static void DungVinhVien(string cau)
        {
            MessageBox.Show(cau, Brand.TenHienThi, MessageBoxButton.OK, MessageBoxImage.Error);
            Current.Shutdown();
        }

        public static void VaoManChinh(StoredAccount acc, Window tuCuaSo)
        {
            new MainWindow(acc).Show();
            tuCuaSo.Close();
        }

        public static void VeManDangNhap(Window tuCuaSo, string? username)
        {
            new LoginWindow(username).Show();
            tuCuaSo.Close();
        }
    }
}
