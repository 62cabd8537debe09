/*
 * Runs the login dialog: it fills a language picker, suggests usernames from the database as the
 * user types, and checks the entered name and password against the team record. It also keeps a
 * remembered username in a JSON file beside the executable. On success it stores the matched team
 * in LoggedInUser, shows an animated loading overlay for about 400 ms, and then sets LoginDone.
 * LoginDone is also set when the window closes, so anything waiting on it is always released; a
 * null LoggedInUser means no one logged in. The constructor must run InitializeComponent before
 * the language, text and remember steps, because each of them writes to controls.
 */
using System;
using System.IO;
using System.ComponentModel;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Shapes;
using System.Windows.Threading;
using SteelPipeWeighingSystem.Data;
using SteelPipeWeighingSystem.Models;
using SteelPipeWeighingSystem.Services;

namespace SteelPipeWeighingSystemWpf.Windows
{
    /// <summary>
    /// 登录窗口 —— 用户名/密码验证 + 记住我 + 多语言切换
    /// </summary>
    public partial class LoginWindow : Window
    {
        /// <summary>
        /// Database access used for username suggestions and for the team lookup in Login.
        /// </summary>
        private readonly DatabaseHelper _dbHelper;
        /// <summary>
        /// Full path of the remember file in the application base directory, so it does not depend
        /// on the working directory.
        /// </summary>
        private readonly string _rememberFilePath;
        /// <summary>
        /// Set only when a saved username was loaded; the Loaded handler then puts focus in the
        /// password box instead of the username box.
        /// </summary>
        private bool _hasRemembered;
        /// <summary>
        /// Blocks UsernameBox_TextChanged while code fills in the username, so no database query
        /// runs and no popup opens.
        /// </summary>
        private bool _suppressAutocomplete;

        // 登录成功后公开的用户信息（班组信息）
        public TeamInfo? LoggedInUser { get; private set; }

        // ===== 加载动画相关 =====
        private readonly DispatcherTimer _loadingTimer = new()
        {
            Interval = TimeSpan.FromMilliseconds(90)
        };
        /// <summary>
        /// Text the loading timer reveals; StartLoadingAnimation replaces it with the localized
        /// string.
        /// </summary>
        private string _loadingText = "正在加载钢衡系统……";
        /// <summary>
        /// Count of characters already shown from _loadingText.
        /// </summary>
        private int _loadingCharIndex;
        /// <summary>
        /// Makes StartLoadingAnimation run once, so Tick is not subscribed twice and particles are
        /// not added twice.
        /// </summary>
        private bool _loadingAnimationRunning;
        /// <summary>
        /// Starts unset and is set on success, on the close button and in OnClosing; Set may be
        /// called more than once.
        /// </summary>
        public readonly System.Threading.ManualResetEventSlim LoginDone = new(false);

        public LoginWindow(DatabaseHelper db)
        {
            _dbHelper = db;
            _rememberFilePath = System.IO.Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "login_remember.json");

            InitializeComponent();
            InitLanguageCombo();
            ApplyTexts();
            LoadRememberedUser();

            // Focus is set on Loaded because controls cannot take keyboard focus before the window
            // is shown.
            Loaded += (_, _) =>
            {
                if (_hasRemembered)
                    PasswordBox.Focus();
                else
                    UsernameBox.Focus();
            };
        }

        // ======================== 语言选择 ========================

        // 语言列表项（带国旗与名称）
        private class LanguageItem
        {
            /// <summary>
            /// Culture code passed to LanguageManager.SetLanguage when this item is chosen.
            /// </summary>
            public string Code { get; }
            public string Name { get; }
            public string Flag { get; }
            public ImageSource? FlagImage { get; }
            public LanguageItem(string code, string name)
            {
                Code = code;
                Name = name;
                // Codes not in the table get the globe symbol.
                Flag = code switch
                {
                    "zh-CN" => "🇨🇳",
                    "en-US" => "🇺🇸",
                    "es-ES" => "🇪🇸",
                    "fr-FR" => "🇫🇷",
                    "ar-SA" => "🇸🇦",
                    "pt-PT" => "🇵🇹",
                    "ru-RU" => "🇷🇺",
                    "hi-IN" => "🇮🇳",
                    _ => "🌐"
                };
                // Null when there is no PNG for this code or it fails to load.
                FlagImage = LoadFlagPng(code);
            }
            
            /// <summary>
            /// Looks for png/&lt;code&gt;.png under the base directory; a missing file or any load
            /// exception gives null, so a bad image never stops the combo from filling.
            /// </summary>
            private static ImageSource? LoadFlagPng(string code)
            {
                try
                {
                    string pngPath = System.IO.Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "png", code + ".png");
                    if (File.Exists(pngPath))
                        return new System.Windows.Media.Imaging.BitmapImage(new Uri(pngPath, UriKind.Absolute));
                }
                catch { }
                return null;
            }
            /// <summary>
            /// The combo shows Name when no item template is applied.
            /// </summary>
            public override string ToString() => Name;
        }

        /// <summary>
        /// Fills the combo from LanguageManager and selects the entry whose Code matches the
        /// current language; if none matches, the first entry is selected, and with no languages
        /// nothing is selected.
        /// </summary>
        private void InitLanguageCombo()
        {
            LanguageCombo.Items.Clear();
            foreach (var (code, name) in LanguageManager.Instance.GetAvailableLanguages())
            {
                LanguageCombo.Items.Add(new LanguageItem(code, name));
            }
            var current = LanguageManager.Instance.CurrentLanguage;
            for (int i = 0; i < LanguageCombo.Items.Count; i++)
            {
                var item = (LanguageItem)LanguageCombo.Items[i];
                if (item.Code == current)
                {
                    LanguageCombo.SelectedIndex = i;
                    break;
                }
            }
            if (LanguageCombo.SelectedIndex < 0 && LanguageCombo.Items.Count > 0)
                LanguageCombo.SelectedIndex = 0;
        }

        /// <summary>
        /// Sets every visible string from LanguageManager, with the Chinese text as fallback; runs
        /// at startup and after each language change.
        /// </summary>
        private void ApplyTexts()
        {
            var lm = LanguageManager.Instance;
            TitleText.Text = lm.GetString("Login_Title", "钢衡称重系统");
            UsernameLabel.Text = lm.GetString("Login_Username", "用户名");
            PasswordLabel.Text = lm.GetString("Login_Password", "密码");
            LoginButton.Content = lm.GetString("Login_LoginBtn", "登  录");
            RememberCheckBox.Content = lm.GetString("Login_RememberMe", "记住我");
            ForgotPasswordButton.Content = lm.GetString("Login_ForgotPassword", "忘记密码？");
            LanguageLabel.Text = lm.GetString("Login_Language", "语言");
            WelcomeText.Text = lm.GetString("Login_Welcome", "欢迎登录");
            WelcomeSubText.Text = lm.GetString("Login_WelcomeSub", "请使用您的班组账号登录系统");
            VersionText.Text = "Version " + (System.Reflection.Assembly.GetExecutingAssembly().GetName().Version?.ToString(3) ?? "1.0.0");
            Title = lm.GetString("Login_Title", "钢衡称重系统");
        }

        /// <summary>
        /// Switches the global language and redraws this window's texts right away; the loading
        /// text is read later, when the animation starts.
        /// </summary>
        private void LanguageCombo_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            if (LanguageCombo.SelectedItem is LanguageItem item)
            {
                LanguageManager.Instance.SetLanguage(item.Code);
                ApplyTexts();
            }
        }

        // ======================== 记住登录账号 ========================

        private class RememberData
        {
            /// <summary>
            /// The file holds only the username, never a password.
            /// </summary>
            public string Username { get; set; } = "";
        }

        /// <summary>
        /// Restores the saved username and ticks "remember me"; a missing file, empty name, bad
        /// JSON or read error all leave the form blank.
        /// </summary>
        private void LoadRememberedUser()
        {
            try
            {
                if (System.IO.File.Exists(_rememberFilePath))
                {
                    var json = System.IO.File.ReadAllText(_rememberFilePath);
                    var data = System.Text.Json.JsonSerializer.Deserialize<RememberData>(json);
                    if (data != null && !string.IsNullOrEmpty(data.Username))
                    {
                        _suppressAutocomplete = true;
                        UsernameBox.Text = data.Username;
                        _suppressAutocomplete = false;
                        RememberCheckBox.IsChecked = true;
                        _hasRemembered = true;
                    }
                }
            }
            catch { }
        }

        /// <summary>
        /// Writes the trimmed username when the box is ticked and deletes the file otherwise; IO
        /// errors are ignored, so login goes ahead anyway.
        /// </summary>
        private void SaveRememberedUser()
        {
            try
            {
                if (RememberCheckBox.IsChecked == true)
                {
                    var data = new RememberData { Username = UsernameBox.Text.Trim() };
                    System.IO.File.WriteAllText(_rememberFilePath, System.Text.Json.JsonSerializer.Serialize(data));
                }
                else
                {
                    if (System.IO.File.Exists(_rememberFilePath))
                        System.IO.File.Delete(_rememberFilePath);
                }
            }
            catch { }
        }

        // ======================== 自动补全提示 ========================

        private void UsernameBox_TextChanged(object sender, TextChangedEventArgs e)
        {
            // Skips the lookup while LoadRememberedUser fills the box.
            if (_suppressAutocomplete) return;
            var prefix = UsernameBox.Text.Trim();
            if (string.IsNullOrEmpty(prefix))
            {
                SuggestPopup.IsOpen = false;
                return;
            }
            // Queries the database on every keystroke with the trimmed text and 8; an empty result
            // hides the popup, otherwise the first suggestion is preselected.
            var suggestions = _dbHelper.GetUsernamesLike(prefix, 8);
            SuggestList.ItemsSource = suggestions;
            SuggestPopup.IsOpen = suggestions.Count > 0;
            if (suggestions.Count > 0)
                SuggestList.SelectedIndex = 0;
        }

        /// <summary>
        /// Setting Text fires TextChanged, which may reopen the popup; closing it afterwards keeps
        /// it hidden once a name is picked.
        /// </summary>
        private void SuggestList_MouseLeftButtonUp(object sender, MouseButtonEventArgs e)
        {
            if (SuggestList.SelectedItem is string selected)
            {
                UsernameBox.Text = selected;
                UsernameBox.CaretIndex = selected.Length;
                SuggestPopup.IsOpen = false;
                PasswordBox.Focus();
            }
        }

        // Popup 不会自动关闭，需手动处理点击弹窗外的事件
        private void LoginWindow_PreviewMouseDown(object sender, MouseButtonEventArgs e)
        {
            // Positions are measured against the popup's child: a click outside its 0..ActualWidth
            // by 0..ActualHeight box closes the popup, and a click inside keeps it open.
            if (!SuggestPopup.IsOpen) return;
            if (SuggestPopup.Child is not FrameworkElement fe)
            {
                SuggestPopup.IsOpen = false;
                return;
            }
            var pos = e.GetPosition(fe);
            if (pos.X < 0 || pos.Y < 0 || pos.X > fe.ActualWidth || pos.Y > fe.ActualHeight)
                SuggestPopup.IsOpen = false;
        }

        private void LoginButton_Click(object sender, RoutedEventArgs e)
        {
            Login();
        }

        private void PasswordBox_KeyDown(object sender, KeyEventArgs e)
        {
            // The button is disabled while a successful login finishes, so Enter waits as well.
            if (e.Key == Key.Enter && LoginButton.IsEnabled)
                Login();
        }

        /// <summary>
        /// Checks the inputs in order: empty username, then empty password, then the database
        /// lookup; the username is trimmed but the password is used exactly as typed.
        /// </summary>
        private void Login()
        {
            string username = UsernameBox.Text.Trim();
            string password = PasswordBox.Password;
            var lm = LanguageManager.Instance;

            if (string.IsNullOrEmpty(username))
            {
                ShowError(lm.GetString("Login_Error_EmptyUsername", "请输入用户名"));
                UsernameBox.Focus();
                return;
            }

            if (string.IsNullOrEmpty(password))
            {
                ShowError(lm.GetString("Login_Error_EmptyPassword", "请输入密码"));
                PasswordBox.Focus();
                return;
            }

            try
            {
                // A wrong password is turned into null so that it gets the same message as an
                // unknown user.
                var team = _dbHelper.GetTeamByUsername(username);
                if (team != null && team.Password != password)
                    team = null;

                if (team != null)
                {
                    // LoggedInUser is set before the remember file is written and the login is
                    // logged, so it is already valid when LoginDone is set.
                    LoggedInUser = team;
                    SaveRememberedUser();
                    LogService.CurrentUser = team.Username;
                    LogService.LogLogin(username, true);

                    // 先显示加载动画，延迟 400 毫秒后再结束登录
                    ShowLoading();
                    // A nested dispatcher frame keeps the UI thread pumping, so the animations
                    // keep running during the wait while Login still blocks its caller.
                    var loginFrame = new System.Windows.Threading.DispatcherFrame();
                    // The delay finishes on a thread-pool thread, so stopping the frame is sent
                    // back through the Dispatcher.
                    Task.Delay(400).ContinueWith(_ => Dispatcher.BeginInvoke(new Action(() => { loginFrame.Continue = false; })));
                    System.Windows.Threading.Dispatcher.PushFrame(loginFrame);
                    // Set only after the 400 ms frame ends, so waiters get a filled LoggedInUser.
                    LoginDone.Set();
                }
                else
                {
                    LogService.LogLogin(username, false);
                    ShowError(lm.GetString("Login_Error_Invalid", "用户名或密码错误，请重试"));
                    PasswordBox.SelectAll();
                    PasswordBox.Focus();
                }
            }
            catch (Exception ex)
            {
                // Database or logging exceptions show their message after the localized prefix,
                // and the window stays open.
                ShowError(lm.GetString("Login_Error_Failed", "登录失败：") + ex.Message);
            }
        }

        /// <summary>
        /// The message stays shown until the next call replaces it.
        /// </summary>
        private void ShowError(string message)
        {
            ErrorText.Text = message;
            ErrorText.Visibility = Visibility.Visible;
        }

        // 显示加载动画（登录成功后由 Login 调用）
        public void ShowLoading()
        {
            // Disabling the button also makes PasswordBox_KeyDown ignore Enter.
            LoadingOverlay.Visibility = Visibility.Visible;
            LoginButton.IsEnabled = false;
            StartLoadingAnimation();
        }

        private void StartLoadingAnimation()
        {
            // Repeated calls return here without adding more shapes.
            if (_loadingAnimationRunning) return;
            _loadingAnimationRunning = true;

            // 旋转动画
            LoadingStarTransform.BeginAnimation(RotateTransform.AngleProperty,
                new DoubleAnimation(0, 360, TimeSpan.FromSeconds(3))
                { RepeatBehavior = RepeatBehavior.Forever });

            // 呼吸闪烁
            LoadingHint.BeginAnimation(UIElement.OpacityProperty,
                new DoubleAnimation(0.1, 1.0, TimeSpan.FromMilliseconds(700))
                { AutoReverse = true, RepeatBehavior = RepeatBehavior.Forever });

            // 文字逐字出现
            _loadingText = LanguageManager.Instance.GetString("Login_Loading", "正在加载钢衡系统……");
            _loadingCharIndex = 0;
            LoadingText.Text = "";
            // At 90 ms per tick, a 10-character text takes 900 ms to appear in full.
            _loadingTimer.Tick += LoadingTimer_Tick;
            _loadingTimer.Start();

            // 环形微光粒子（10个，颜色渐变并微移）
            int orbitCount = 10;
            // The 10 particles spread over a 54° arc starting at -12°, a step of 54/9 = 6°, so
            // they sit at -12°, -6°, … 42°, with 0° at the top of a circle centered at (150,150).
            double orbitSpan = 54.0;
            double orbitStart = -12.0;
            double orbitCenter = 150;
            var rng = new Random();

            for (int i = 0; i < orbitCount; i++)
            {
                // Worked case for i = 0: -12° in radians with radial 131 gives cx ≈ 150 +
                // 131·(-0.208) ≈ 122.8 and cy ≈ 150 − 131·0.978 ≈ 21.9.
                double baseAngle = (orbitStart + (orbitSpan / (orbitCount - 1)) * i) * Math.PI / 180.0;
                // Radii cycle through 131, 133.5 and 136, so the dots do not all sit on one line.
                double radial = 131 + (i % 3) * 2.5;
                double cx = orbitCenter + radial * Math.Sin(baseAngle);
                double cy = orbitCenter - radial * Math.Cos(baseAngle);
                // Each dot picks a random direction for its drift.
                double dir = rng.Next(2) == 0 ? -1 : 1;

                // 渐变
                var dotGrad = new RadialGradientBrush();
                // The core color cycles with i % 3 through white, a pale blue and a pale peach;
                // the middle stop is animated later and the outer stop is fully transparent.
                dotGrad.GradientStops.Add(new GradientStop(i % 3 == 0 ? Color.FromRgb(255, 255, 255) :
                                                            i % 3 == 1 ? Color.FromRgb(201, 244, 255) :
                                                                          Color.FromRgb(255, 232, 216), 0.0));
                dotGrad.GradientStops.Add(new GradientStop(Color.FromArgb(192, 159, 233, 255), 0.75));
                dotGrad.GradientStops.Add(new GradientStop(Color.FromArgb(0, 159, 233, 255), 1.0));

                var dot = new Ellipse { Width = 4, Height = 4, Fill = dotGrad };
                // Offsetting by half the 4-px size centers the dot on (cx, cy).
                Canvas.SetLeft(dot, cx - 2);
                Canvas.SetTop(dot, cy - 2);

                // 颜色循环
                var cb = new ColorAnimation(Color.FromRgb(159, 233, 255), Color.FromRgb(180, 77, 255), TimeSpan.FromMilliseconds(1100 + (i % 3) * 300))
                { AutoReverse = true, RepeatBehavior = RepeatBehavior.Forever, BeginTime = TimeSpan.FromMilliseconds(i * 130) };
                // Only the middle stop is animated; periods of 1100, 1400 or 1700 ms, started 130
                // ms apart, keep the dots out of sync.
                dotGrad.GradientStops[1].BeginAnimation(GradientStop.ColorProperty, cb);

                // 微移
                double off = 5.0 * dir;
                var ofs = new TranslateTransform(0, 0);
                dot.RenderTransform = ofs;
                var offDur = TimeSpan.FromMilliseconds(500);
                var offBegin = TimeSpan.FromMilliseconds(i * 50);
                ofs.BeginAnimation(TranslateTransform.XProperty,
                    new DoubleAnimation(0, off * Math.Cos(baseAngle), offDur)
                    { AutoReverse = true, RepeatBehavior = RepeatBehavior.Forever, BeginTime = offBegin });
                ofs.BeginAnimation(TranslateTransform.YProperty,
                    new DoubleAnimation(0, off * Math.Sin(baseAngle), offDur)
                    { AutoReverse = true, RepeatBehavior = RepeatBehavior.Forever, BeginTime = offBegin });

                LoadingCanvas.Children.Add(dot);
                // Each dot gets a 180° glowing arc that starts at its own angle and radius and
                // pulses between 0.08 and 0.55 opacity, with staggered timing.
                AddOrbitGlow(LoadingCanvas, baseAngle, radial, 180.0, 3.0, 0.08, 0.55, TimeSpan.FromMilliseconds(800 + (i % 4) * 240), TimeSpan.FromMilliseconds(i * 210));
            }

            // 主光点（渐变亮，颜色循环闪烁）
            var starGrad = new RadialGradientBrush();
            starGrad.GradientStops.Add(new GradientStop(Colors.White, 0.0));
            starGrad.GradientStops.Add(new GradientStop(Color.FromArgb(192, 159, 233, 255), Math.Clamp(0.75, 0.05, 0.9)));
            starGrad.GradientStops.Add(new GradientStop(Color.FromArgb(0, 159, 233, 255), 1.0));

            // The main dot sits at fixed canvas coordinates near the top of the ring.
            var starDot = new Ellipse { Width = 4, Height = 4, Fill = starGrad };
            Canvas.SetLeft(starDot, 148);
            Canvas.SetTop(starDot, 14);
            LoadingCanvas.Children.Add(starDot);

            var starCb = new ColorAnimation(Color.FromRgb(159, 233, 255), Color.FromRgb(180, 77, 255), TimeSpan.FromMilliseconds(1400))
            { AutoReverse = true, RepeatBehavior = RepeatBehavior.Forever };
            starGrad.GradientStops[1].BeginAnimation(GradientStop.ColorProperty, starCb);

            // The main glow arc starts at angle 0 on radius 131.
            AddOrbitGlow(LoadingCanvas, 0.0, 131, 180.0, 3.0, 0.10, 0.6, TimeSpan.FromMilliseconds(1040), TimeSpan.Zero);
        }

        /// <summary>
        /// Draws an arc on a circle centered at (150,150) from angleRad back through angleDeg
        /// degrees, then loops its opacity between opMin and opMax.
        /// </summary>
        private static void AddOrbitGlow(Canvas canvas, double angleRad, double radial, double angleDeg, double strokeThickness, double opMin, double opMax, TimeSpan opDur, TimeSpan beginTime)
        {
            double startX = 150 + radial * Math.Sin(angleRad);
            double startY = 150 - radial * Math.Cos(angleRad);
            double endRad = angleRad - angleDeg * Math.PI / 180.0;
            double endX = 150 + radial * Math.Sin(endRad);
            double endY = 150 - radial * Math.Cos(endRad);
            // The large-arc flag is set only for spans over 180°; the 180° used by both callers
            // gives 0.
            int large = angleDeg > 180 ? 1 : 0;

            // In the path string the sweep flag 0 draws counterclockwise, and the stroke gradient
            // fades from translucent blue to transparent.
            var path = new System.Windows.Shapes.Path
            {
                StrokeThickness = strokeThickness,
                StrokeStartLineCap = PenLineCap.Round,
                StrokeEndLineCap = PenLineCap.Round,
                Data = Geometry.Parse($"M {startX:F1},{startY:F1} A {radial:F1},{radial:F1} 0 {large} 0 {endX:F1},{endY:F1}"),
                Stroke = new LinearGradientBrush(Color.FromArgb(204, 159, 233, 255), Colors.Transparent, 90)
            };
            path.BeginAnimation(OpacityProperty,
                new DoubleAnimation(opMin, opMax, opDur)
                { AutoReverse = true, RepeatBehavior = RepeatBehavior.Forever, BeginTime = beginTime });
            canvas.Children.Add(path);
        }

        private void LoadingTimer_Tick(object? sender, EventArgs e)
        {
            // Shows one more character each tick and stops the timer once the whole text is shown.
            if (_loadingCharIndex < _loadingText.Length)
            {
                _loadingCharIndex++;
                LoadingText.Text = _loadingText.Substring(0, _loadingCharIndex);
            }
            else _loadingTimer.Stop();
        }

        private void ForgotPassword_Click(object sender, RoutedEventArgs e)
        {
            MessageBox.Show(
                LanguageManager.Instance.GetString("Login_ForgotMsg", "请联系系统管理员重置密码。\n\n管理员可在「班组管理」中修改登录密码。"),
                LanguageManager.Instance.GetString("Login_ForgotTitle", "忘记密码"),
                MessageBoxButton.OK,
                MessageBoxImage.Information);
        }

        private void MinimizeButton_Click(object sender, RoutedEventArgs e)
        {
            WindowState = WindowState.Minimized;
        }

        private void CloseButton_Click(object sender, RoutedEventArgs e)
        {
            // Releases waiters before closing; OnClosing sets it again.
            LoginDone.Set();
            Close();
        }

        protected override void OnClosing(CancelEventArgs e)
        {
            // Covers every way of closing, so a waiter never blocks on a window that is gone.
            LoginDone.Set();
            base.OnClosing(e);
        }

        private void TitleBar_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            if (e.ButtonState == MouseButtonState.Pressed)
            {
                // DragMove throws if the button is no longer pressed, so that exception is
                // ignored.
                try { DragMove(); } catch { }
            }
        }
    }
}
