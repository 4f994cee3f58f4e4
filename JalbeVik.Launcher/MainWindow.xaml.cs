/*
 * Shows the products the signed-in account can use as cards and opens one on request. On load it
 * fetches the product list, puts the last opened product first, and loads every card's icon at the
 * same time. Opening a product first brings an already running copy to the front. Otherwise it
 * saves the choice, prunes broken versions, makes sure the newest build is downloaded while the
 * button shows progress, and starts the build with the account token. Auth rejections lead to a
 * fresh login, a session refresh with one retry, or a plain message, and a started process is
 * watched for an early exit while old versions are pruned in the background.
 */
using System;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Diagnostics;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media.Imaging;
using Microsoft.Win32;
using JalbeVik.Core;
using JalbeVik.Core.Api;
using JalbeVik.Core.Auth;
using JalbeVik.Core.Release;
using JalbeVik.Core.Session;

namespace JalbeVik.Launcher
{
    public partial class MainWindow : Window
    {
        /// <summary>
        /// The signed-in account. It is replaced after a successful session refresh, so later
        /// starts and the header use the new token.
        /// </summary>
        private StoredAccount _acc;
        /// <summary>
        /// Bound as the grid's ItemsSource, so adding or clearing cards updates the view directly.
        /// </summary>
        private readonly ObservableCollection<TheSanPham> _the = new ObservableCollection<TheSanPham>();

        public MainWindow(StoredAccount acc)
        {
            InitializeComponent();
            _acc = acc;
            CapNhatDongTaiKhoan();
            Luoi.ItemsSource = _the;
            // The list is fetched only after Loaded. App.GhiOkChoBanNay runs before that fetch is
            // awaited.
            Loaded += async (_, _) =>
            {
                App.GhiOkChoBanNay();
                await TaiDanhSachAsync();
            };
        }

        /// <summary>
        /// The re-login notice appears only when the days left are known and at most 7. For
        /// example, 3 shows "3 days left", 0 or less says a re-login is needed, and 8 or null adds
        /// nothing.
        /// </summary>
        private void CapNhatDongTaiKhoan()
        {
            var chu = "Đã đăng nhập " + _acc.Username;
            var conLai = _acc.NgayConLaiTruocKhiPhaiDangNhapLai();
            if (conLai is { } ngay && ngay <= 7)
                chu += ngay <= 0 ? "  ·  cần đăng nhập lại" : $"  ·  còn {ngay} ngày nữa cần đăng nhập lại";
            ChuTaiKhoan.Text = chu;
        }

        /// <summary>Kéo cửa sổ khi giữ nút chuột ở đầu trang.</summary>
        private void DauTrang_KeoCuaSo(object sender, MouseButtonEventArgs e)
        {
            if (e.ChangedButton != MouseButton.Left) return;
            // DragMove throws InvalidOperationException when the left button is no longer down, so
            // that case is ignored.
            try { DragMove(); } catch (InvalidOperationException) { }
        }

        private void NutThuNho_Click(object sender, RoutedEventArgs e) => WindowState = WindowState.Minimized;
        private void NutDong_Click(object sender, RoutedEventArgs e) => Close();

        /// <summary>
        /// A discontinued-service error stops the app for good. Any other error only shows its text
        /// and leaves the existing cards as they were. An empty list also leaves the cards
        /// untouched.
        /// </summary>
        private async Task TaiDanhSachAsync()
        {
            TrangThai.Text = "Đang tải danh sách…";
            var ds = await App.Api.GetProductsAsync();
            if (!ds.IsOk)
            {
                if (ds.Error.LaNgungHoTro)
                {
                    App.DungVinhVien(ds.Error.CauNgungHoTro);
                    return;
                }
                // Không đẩy về Đăng nhập: mất mạng thì mất mỗi lưới, tài khoản phải giữ.
                TrangThai.Text = ds.Error.MoTaChoKhach();
                return;
            }

            var list = ds.Value.Products;
            if (list.Count == 0)
            {
                TrangThai.Text = "Chưa có sản phẩm nào.";
                return;
            }

            // Thẻ đã sửa dở lên trước — đỡ phải kéo đến app đang dùng.
            var cuoi = App.Config.LastProductId;
            // The last opened product gets sort key 0 and the rest get 1, then ties are ordered by
            // ProductId. For example, with last "b" and ids a, b, c, the order is b, a, c. When
            // nothing matches, the order is by id alone.
            var xep = list
                .OrderBy(p => p.ProductId == cuoi ? 0 : 1)
                .ThenBy(p => p.ProductId)
                .ToList();

            TrangThai.Text = "";
            _the.Clear();
            foreach (var p in xep) _the.Add(new TheSanPham { SanPham = p });

            // Icons load together once all cards exist. A missing or failed icon leaves only that
            // card without an image.
            await Task.WhenAll(_the.Select(TaiAnhAsync));
        }

        /// <summary>
        /// App.Icons returns a local path, or null for no image. OnLoad reads the file fully during
        /// EndInit, and Freeze makes the bitmap usable from any thread. Any decoding error is
        /// swallowed and Anh stays unset.
        /// </summary>
        private static async Task TaiAnhAsync(TheSanPham t)
        {
            var duong = await App.Icons.GetAsync(t.SanPham.IconUrl);
            if (duong == null) return;
            try
            {
                var anh = new BitmapImage();
                anh.BeginInit();
                anh.CacheOption = BitmapCacheOption.OnLoad;
                anh.UriSource = new Uri(duong);
                anh.EndInit();
                anh.Freeze();
                t.Anh = anh;
            }
            catch { }
        }

        // ------------------------------------------------------------------
        // MỞ / TẢI (style nút của thẻ)
        // ------------------------------------------------------------------

        private async void NutMo_Click(object sender, RoutedEventArgs e)
        {
            // The card bound through Tag identifies the product. A click without a card does
            // nothing.
            var t = (sender as Button)?.Tag as TheSanPham;
            if (t == null) return;
            if (sender is not Button nut) return;

            // Đã mở thì kéo lên trước, không khởi động lại (trùng process lock).
            // Kiểm tra TRƯỚC khi khoá nút: bản đang mở vẫn phải đưa lên được dù
            // đang tải bản mới.
            var dangChay = App.AppConDangChay.DangChay(t.ProductId);
            if (dangChay != null)
            {
                DuaCuaSoLen(dangChay);
                return;
            }

            // The choice is saved before any download, so the next list load puts this product
            // first even when opening fails.
            App.Config.LastProductId = t.ProductId;
            App.Config.Save(AppPaths.LauncherConfigFile);

            // Both the enabled state and the old content are restored in the finally block on
            // every exit, including the early returns.
            nut.IsEnabled = false;
            var noiDungCu = nut.Content;
            nut.Content = "Đang kiểm tra…";
            try
            {
                var layout = App.Locator.LayoutFor(t.ProductId);

                // Dọn bản lỗi trước để không bị nó khoá file.
                await App.AppVersionMaintenance.TryPruneAsync(layout);

                // The newest version already on disk, or null when none is installed.
                var banTai = layout.BanMoiNhat();

                // Progress<T> captures the UI context here, so the callback can set the button
                // text directly. Bytes are divided by 1,000,000 to show MB, so 50,000,000 of
                // 120,000,000 reads 50/120 MB. When the total is 0 or less, only the downloaded
                // amount is shown.
                var capNhat = await App.Updates.EnsureAsync(
                    t.ProductId, layout, banTai,
                    new Progress<TienDoTai>(d =>
                    {
                        nut.Content = d.Tong > 0
                            ? $"Đang tải {d.DaTai / 1_000_000}/{d.Tong / 1_000_000} MB ({d.PhanTram:0}%)"
                            : $"Đang tải {d.DaTai / 1_000_000} MB";
                    }),
                    UpdateFlow.ChannelStable);

                // A discontinued product only shows a warning and returns. Unlike a discontinued
                // API error, it does not stop the app.
                if (capNhat.Outcome == UpdateOutcome.NgungHoTro)
                {
                    MessageBox.Show(capNhat.MoTaChoKhach(), "JalbeVik", MessageBoxButton.OK, MessageBoxImage.Warning);
                    return;
                }

                nut.Content = "Đang mở…";

                // An API error that marks the service as discontinued stops the app before the
                // outcome is looked at.
                var res = await App.Apps.StartAsync(t.ProductId, _acc.AccountToken);
                if (res.ApiError is { } loi && loi.LaNgungHoTro)
                {
                    App.DungVinhVien(loi.CauNgungHoTro);
                    return;
                }
                switch (res.Outcome)
                {
                    // The process is recorded so a second click brings it forward. It is then
                    // watched for an early exit, and old versions are pruned once the new one is
                    // confirmed OK.
                    case StartAppOutcome.Ok:
                        GhiNhoAppCon(t.ProductId, res.TienTrinh);
                        NhinAppConMotLat(t.ProductId, res.TienTrinh, t.Ten, layout.DataDir);
                        DonAppConKhiCoOk(layout);
                        break;

                    case StartAppOutcome.NotInstalled:
                        // The layout is read again after EnsureAsync. If a version exists, its
                        // executable is missing from the install; otherwise the install never
                        // happened.
                        var coBan = layout.BanMoiNhat() != null;
                        MessageBox.Show(coBan
                            ? $"Không tìm thấy file chạy của {t.Ten} trong thư mục đã cài. " +
                              "Có thể phần mềm diệt virus (Windows Defender) vừa chặn hoặc xoá file này. " +
                              "Liên hệ hỗ trợ JalbeVik để được hướng dẫn."
                            : $"Chưa cài được {t.Ten}. Kiểm tra kết nối rồi bấm lại.",
                            "JalbeVik", MessageBoxButton.OK, MessageBoxImage.Information);
                        break;

                    case StartAppOutcome.OpenSessionFailed:
                        // A machine mismatch clears the stored account and returns to login with
                        // the username filled in.
                        if (res.ApiError.Code == "MACHINE_MISMATCH")
                        {
                            MessageBox.Show("JalbeVik đã chuyển sang bản mới nên cần đăng nhập lại một lần trên máy này.",
                                "JalbeVik", MessageBoxButton.OK, MessageBoxImage.Information);
                            App.Store.Clear();
                            App.VeManDangNhap(this, _acc.Username);
                            break;
                        }
                        else if (res.ApiError.Code == "AUTH_EXPIRED")
                        {
                            // An expired token triggers one session refresh. The start is retried
                            // once with the new token, and only when the refresh returned an
                            // account.
                            nut.Content = "Đang vào lại…";
                            var me = await App.Auth.MoPhienAsync();
                            if (me.NgungHoTro is { } lyDo)
                            {
                                App.DungVinhVien(lyDo);
                                break;
                            }
                            // A lost connection keeps the current account and stored data, so the
                            // user can simply click again.
                            if (me.MatKetNoi)
                            {
                                MessageBox.Show("Không kết nối được máy chủ. Kiểm tra mạng rồi bấm lại.",
                                    "JalbeVik", MessageBoxButton.OK, MessageBoxImage.Warning);
                                break;
                            }
                            if (me.Acc != null)
                            {
                                _acc = me.Acc;
                                CapNhatDongTaiKhoan();
                                if (me.CanhBao is { Length: > 0 } canhBao)
                                    MessageBox.Show(canhBao, "JalbeVik", MessageBoxButton.OK, MessageBoxImage.Warning);
                                nut.Content = "Đang mở…";
                                var lai = await App.Apps.StartAsync(t.ProductId, _acc.AccountToken);
                                // On the retry, any outcome other than Ok only shows its
                                // message, and no second refresh is tried.
                                if (lai.Outcome != StartAppOutcome.Ok)
                                {
                                    MessageBox.Show(lai.MoTaChoKhach(), "JalbeVik", MessageBoxButton.OK, MessageBoxImage.Warning);
                                    break;
                                }
                                GhiNhoAppCon(t.ProductId, lai.TienTrinh);
                                NhinAppConMotLat(t.ProductId, lai.TienTrinh, t.Ten, layout.DataDir);
                                DonAppConKhiCoOk(layout);
                            }
                            else
                            {
                                // A refresh without an account clears stored credentials and opens
                                // login without a suggested name.
                                MessageBox.Show($"Phiên đăng nhập đã hết hạn. Vui lòng đăng nhập lại.", "JalbeVik", 
                                    MessageBoxButton.OK, MessageBoxImage.Warning);
                                App.Store.Clear();
                                App.VeManDangNhap(this, null);
                            }
                            break;
                        }
                        else if (res.ApiError.Code is "AUTH_INVALID" or "AUTH_REQUIRED" or "LOGIN_SUPERSEDED")
                        {
                            // For these codes the server's text is shown first, then storage is
                            // cleared and login opens.
                            MessageBox.Show($"{res.ApiError.MoTaChoKhach()}{Environment.NewLine}{Environment.NewLine}Vui lòng đăng nhập lại.", "JalbeVik",
                                MessageBoxButton.OK, MessageBoxImage.Warning);
                            App.Store.Clear();
                            App.VeManDangNhap(this, null);
                            break;
                        }
                        // Other auth rejections only show the message and keep the account.
                        MessageBox.Show(res.MoTaChoKhach(), "JalbeVik",
                            MessageBoxButton.OK, MessageBoxImage.Warning);
                        break;

                    default:
                        MessageBox.Show(res.MoTaChoKhach(), "JalbeVik",
                            MessageBoxButton.OK, MessageBoxImage.Warning);
                        break;
                }
            }
            finally
            {
                nut.Content = noiDungCu;
                nut.IsEnabled = true;
            }
        }

        /// <summary>Ghi nhớ app con đã mở — để không mở lần hai.</summary>
        private static void GhiNhoAppCon(string productId, Process? proc)
        {
            // When there is no process, nothing is recorded, so the next click starts the product
            // again.
            if (proc != null) App.AppConDangChay.Ghi(productId, proc);
        }

        /// <summary>Auto đã mở thì đưa cửa sổ của nó lên trước — không mở bản thứ hai (process lock sẽ lỗi).</summary>
        private void DuaCuaSoLen(Process proc)
        {
            // Refresh drops cached process data so MainWindowHandle is read again. The caught
            // exceptions, such as for a process that has exited, leave hwnd at 0.
            IntPtr hwnd = 0;
            try
            {
                proc.Refresh();
                hwnd = proc.MainWindowHandle;
            }
            catch (Exception ex) when (ex is InvalidOperationException or Win32Exception
                                            or NotSupportedException) { }

            // Returns only when a handle exists and CuaSoNative.DuaLenTruoc reports success. In
            // every other case the user is told to wait instead of clicking again.
            if (hwnd != 0 && CuaSoNative.DuaLenTruoc(hwnd)) return;

            MessageBox.Show(
                "Auto đang mở, chờ một lát." +
                Environment.NewLine + Environment.NewLine +
                "Cửa sổ của nó chưa hiện ra. Đừng bấm lại — bấm lại sẽ làm bản đang mở bị dừng.",
                "JalbeVik", MessageBoxButton.OK, MessageBoxImage.Information);
        }

        /// <summary>Theo dõi app con một lúc; nếu nó thoát sớm thì bỏ ghi nhớ và báo cho người dùng.</summary>
        private void NhinAppConMotLat(string productId, Process? proc,
            string tenSanPham, string thuMucData)
        {
            // A null process is not watched. The watch runs off the UI thread, and when
            // CauKhiChetSomAsync gives a reason, the product is dropped from the running list so
            // the next click starts it again. The reason is then shown through the window's
            // Dispatcher.
            if (proc == null) return;
            _ = Task.Run(async () =>
            {
                var cauThoatSom = await MaThoatAppCon.CauKhiChetSomAsync(proc, thuMucData).ConfigureAwait(false);
                if (cauThoatSom != null) App.AppConDangChay.Bo(productId);
                if (cauThoatSom == null) return;
                await Dispatcher.InvokeAsync(() =>
                    MessageBox.Show($"{tenSanPham} không mở được.{Environment.NewLine}{Environment.NewLine}{cauThoatSom}",
                        "JalbeVik", MessageBoxButton.OK, MessageBoxImage.Warning));
            });
        }

        /// <summary>Khi bản mới được xác nhận khoẻ thì dọn bản cũ.</summary>
        private static void DonAppConKhiCoOk(VersionedLayout layout)
        {
            // Runs in the background without being awaited, and cancellation during the wait is
            // swallowed.
            _ = Task.Run(async () =>
            {
                try { await App.AppVersionMaintenance.WaitForOkAndPruneAsync(layout).ConfigureAwait(false); }
                catch (OperationCanceledException) { }
            });
        }

        // ------------------------------------------------------------------
        // TÀI KHOẢN
        // ------------------------------------------------------------------

        private async void NutTaiKhoan_Click(object sender, RoutedEventArgs e)
        {
            // Anything other than Yes leaves the account signed in.
            var ok = MessageBox.Show(
                "Đăng xuất khỏi tài khoản " + _acc.Username + "?",
                "JalbeVik", MessageBoxButton.YesNo, MessageBoxImage.Question);
            if (ok != MessageBoxResult.Yes) return;

            NutTaiKhoan.IsEnabled = false;
            var lo = await App.Auth.LogoutAsync();
            // LocalOnlyServerUnreachable gets an extra warning that the server was not told. Login
            // opens for every outcome.
            if (lo == LogoutOutcome.LocalOnlyServerUnreachable)
                MessageBox.Show(
                    "Đã đăng xuất trên máy này, nhưng không báo được máy chủ (mất mạng). " +
                    "Nếu auto đang chạy, nó sẽ tự dừng khi vé hết hạn.",
                    "JalbeVik", MessageBoxButton.OK, MessageBoxImage.Warning);

            App.VeManDangNhap(this, null);
        }

        protected override void OnClosed(EventArgs e)
        {
            base.OnClosed(e);
            // The app shuts down only when no window remains, so closing this one while another is
            // open keeps it running.
            if (Application.Current.Windows.Count == 0) Application.Current.Shutdown();
        }
    }
}
