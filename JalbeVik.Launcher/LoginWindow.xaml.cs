/*
 * Signs in or registers through App.Auth, using two forms that the tab buttons switch between. A
 * successful login hands the account to App.VaoManChinh. Registration checks the name and password
 * locally first, and on success switches to the login form with the name filled in. A busy flag
 * blocks both submit buttons while a request is pending, and a discontinued-service error from
 * either request stops the app.
 */
using System;
using System.Windows;
using System.Windows.Input;
using JalbeVik.Core.Api;

namespace JalbeVik.Launcher
{
    public partial class LoginWindow : Window
    {
        /// <summary>
        /// True while a request is in flight. Both submit handlers return at once while it is set,
        /// which also stops Enter from sending a second login.
        /// </summary>
        private bool _ban;

        /// <param name="goiYUsername">Gợi ý username, vd sau khi phiên account vừa bị đăng nhập chỗ khác.</param>
        /// <param name="matKetNoi">Phiên còn tốt nhưng không nối được máy chủ — nói rõ là tài khoản vẫn ổn.</param>
        public LoginWindow(string? goiYUsername = null, bool matKetNoi = false)
        {
            InitializeComponent();
            // Opens on the login form. This clears the status text, so the no-connection notice
            // has to be set after it.
            TabDangNhap_Click(this, new RoutedEventArgs());
            if (goiYUsername is { Length: > 0 }) DnUser.Text = goiYUsername;
            if (matKetNoi)
            {
                TrangThai.Text = "Không kết nối được máy chủ. Tài khoản của bạn vẫn bình thường — " +
                                 "kiểm tra mạng rồi bấm ĐĂNG NHẬP để vào lại.";
                NutDangNhap.Content = "Thử lại";
            }
            Loaded += (_, _) =>
            {
                App.GhiOkChoBanNay();
                // Focus goes to the password when a name is already filled in, and to the name
                // otherwise.
                if (DnUser.Text.Length > 0) DnPass.Focus(); else DnUser.Focus();
            };
        }

        /// <summary>Kéo cửa sổ khi giữ nút chuột ở đầu trang.</summary>
        private void DauTrang_KeoCuaSo(object sender, MouseButtonEventArgs e)
        {
            if (e.ChangedButton != MouseButton.Left) return;
            try { DragMove(); } catch (InvalidOperationException) { }
        }

        private void NutThuNho_Click(object sender, RoutedEventArgs e) => WindowState = WindowState.Minimized;
        private void NutDong_Click(object sender, RoutedEventArgs e) => Close();

        private void TabDangNhap_Click(object sender, RoutedEventArgs e)
        {
            FormDangNhap.Visibility = Visibility.Visible;
            FormDangKy.Visibility = Visibility.Collapsed;
            TabDangNhap.FontWeight = FontWeights.Bold;
            TabDangKy.FontWeight = FontWeights.Normal;
            TrangThai.Text = "";
        }

        private void TabDangKy_Click(object sender, RoutedEventArgs e)
        {
            FormDangNhap.Visibility = Visibility.Collapsed;
            FormDangKy.Visibility = Visibility.Visible;
            TabDangNhap.FontWeight = FontWeights.Normal;
            TabDangKy.FontWeight = FontWeights.Bold;
            TrangThai.Text = "";
            DkUser.Focus();
        }

        private void Enter_KeyDown(object sender, KeyEventArgs e)
        {
            // Enter submits only while the login form is visible, and the register fields have no
            // key handler.
            if (e.Key == Key.Enter && FormDangNhap.Visibility == Visibility.Visible) NutDangNhap_Click(sender, e);
        }

        private async void NutDangNhap_Click(object sender, RoutedEventArgs e)
        {
            if (_ban) return;
            var user = DnUser.Text.Trim();
            var pass = DnPass.Password;
            // The name is trimmed but the password is not. If either one is empty, no request is
            // sent.
            if (user.Length == 0 || pass.Length == 0)
            {
                TrangThai.Text = "Nhập tên đăng nhập và mật khẩu.";
                return;
            }

            Ban(true, "Đang đăng nhập…");
            var kq = await App.Auth.LoginAsync(user, pass);
            // The password is cleared after every attempt, so a failed login needs it typed again.
            DnPass.Clear();   // không để mật khẩu nằm trên widget
            Ban(false);

            if (!kq.IsOk)
            {
                if (kq.Error.LaNgungHoTro)
                {
                    App.DungVinhVien(kq.Error.CauNgungHoTro);
                    return;
                }
                TrangThai.Text = kq.Error.MoTaChoKhach();
                // Only rejected credentials move focus back to the password. Network and other
                // failures leave focus where it was.
                if (kq.Error.Kind == ApiFailureKind.Denied) DnPass.Focus();
                return;
            }

            App.VaoManChinh(kq.Value, this);
        }

        private async void NutDangKy_Click(object sender, RoutedEventArgs e)
        {
            if (_ban) return;
            var user = DkUser.Text.Trim();
            var pass = DkPass.Password;

            // Kiểm tra ngay trên máy, không gửi lên máy chủ rồi mới báo lỗi.
            var loi = AuthValidation.KiemUsername(user) ?? AuthValidation.KiemPassword(pass);
            // The password is checked only when the name passes, so one message is shown at a
            // time.
            if (loi != null)
            {
                TrangThai.Text = loi;
                return;
            }

            Ban(true, "Đang tạo tài khoản…");
            var kq = await App.Auth.RegisterAsync(user, pass);
            Ban(false);

            if (!kq.IsOk)
            {
                if (kq.Error.LaNgungHoTro)
                {
                    App.DungVinhVien(kq.Error.CauNgungHoTro);
                    return;
                }
                     TrangThai.Text = kq.Error.MoTaChoKhach();
                return;
            }

            // Opening the login tab resets the status text, so the success colour and text are set
            // after it.
            DkPass.Clear();
            TabDangNhap_Click(sender, e);
            DnUser.Text = user;
            DnPass.Focus();
            TrangThai.Foreground = (System.Windows.Media.Brush)FindResource("Xanh");
            TrangThai.Text = "Đã tạo tài khoản " + user + ". Nhập mật khẩu để đăng nhập.";
        }

        private void Ban(bool ban, string? thongBao = null)
        {
            _ban = ban;
            NutDangNhap.IsEnabled = NutDangKy.IsEnabled = !ban;
            // The status brush comes from resource key ChuMo while busy and Do afterwards. A
            // message shown after Ban(false) uses Do unless it is changed, as the register success
            // path does.
            TrangThai.Foreground = (System.Windows.Media.Brush)FindResource(ban ? "ChuMo" : "Do");
            if (thongBao != null) TrangThai.Text = thongBao;
            Cursor = ban ? Cursors.Wait : Cursors.Arrow;
        }

        protected override void OnClosed(EventArgs e)
        {
            base.OnClosed(e);
            // The app shuts down only when no window remains open.
            if (Application.Current.Windows.Count == 0) Application.Current.Shutdown();
        }
    }
}
