/*
 * Shows the about and licensing page: the build version, the machine code, the license status, an
 * offline activation box, an online license check and an update checker. The constructor shows the
 * version and then calls LoadLicense, which renders the local license state. LoadLicense then
 * fills in the online server address and starts a silent online check that can replace that status
 * with an online grant. The update buttons share _updateInfo, so downloading is only possible
 * after a check has found a newer version. Registered is raised only after offline activation
 * succeeds.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using SteelPipeWeighingSystem.Data;
using SteelPipeWeighingSystem.Models;
using SteelPipeWeighingSystem.Services;
using SteelPipeWeighingSystemWpf.Controls;
using SteelPipeWeighingSystemWpf.Services;

namespace SteelPipeWeighingSystemWpf.Pages
{
    /// <summary>
    /// 关于与授权页：机器码 / 注册 / 过期提示 / 联系方式
    /// </summary>
    public partial class AboutPage : UserControl
    {
        /// <summary>注册或过期失效（发生在本页时）触发，MainWindow 据此让导航失效</summary>
        public event Action? Registered;

        /// <summary>
        /// Holds the result of the last check that found a newer version; it is null otherwise, and
        /// DownloadClick then does nothing.
        /// </summary>
        private UpdateInfo? _updateInfo;

        public AboutPage()
        {
            // Must run first, because ApplyBuildInfo and LoadLicense write to controls that this
            // creates.
            InitializeComponent();
            ApplyBuildInfo();
            LoadLicense();
        }

        /// <summary>版本号（一眼判断运行的是不是最新构建）</summary>
        private void ApplyBuildInfo()
        {
            // 版本号取程序集 Version
            Version? v = System.Reflection.Assembly.GetExecutingAssembly().GetName().Version;
            TbBuild.Text = LanguageManager.Instance.F("Fmt_Version", v?.ToString(3) ?? "1.0.0");
            // The update status line starts out showing the current version until CheckUpdateClick
            // overwrites it.
            TbUpdateStatus.Text = LanguageManager.Instance.F("Fmt_Version", v?.ToString(3) ?? "1.0.0");
        }

        public void LoadLicense()
        {
            // The local check decides the first status shown; the online check started at the end
            // of this method may later override it.
            LicenseInfo info = LicenseService.CheckLicense();

            TbMachineCode.Text = LicenseService.NormalizeMachineCode(LicenseService.GetMachineCode());
            // Each branch sets the same five controls, so a later branch or ShowRegistered fully
            // replaces what an earlier call painted.
            switch (info.Type)
            {
                case LicenseType.Registered:
                    BdStatus.Background = (System.Windows.Media.Brush)FindResource("SuccessLightBrush");
                    TbStatus.Foreground = (System.Windows.Media.Brush)FindResource("SuccessBrush");
                    TbStatus.Text = LanguageManager.Instance.GetString("License_Full");
                    TbStatusSub.Text = LanguageManager.Instance.GetString("License_Registered");
                    TbBadge.Text = "✓";
                    break;
                case LicenseType.Expired:
                    BdStatus.Background = (System.Windows.Media.Brush)FindResource("DangerLightBrush");
                    TbStatus.Foreground = (System.Windows.Media.Brush)FindResource("DangerBrush");
                    TbStatus.Text = LanguageManager.Instance.GetString("License_TrialExpired");
                    TbStatusSub.Text = LanguageManager.Instance.GetString("License_TrialExpiredMsg");
                    TbBadge.Text = "";
                    break;
                // Any type other than Registered or Expired is rendered as a trial that shows the
                // total and remaining days.
                default:
                    BdStatus.Background = (System.Windows.Media.Brush)FindResource("WarningLightBrush");
                    TbStatus.Foreground = (System.Windows.Media.Brush)FindResource("WarningBrush");
                    TbStatus.Text = LanguageManager.Instance.GetString("License_Trial");
                    TbStatusSub.Text = LanguageManager.Instance.F("Fmt_TrialDays", info.TotalTrialDays);
                    TbBadge.Text = LanguageManager.Instance.F("Fmt_DaysLeft", info.TrialDaysLeft);
                    break;
            }

            // Repeats the switch's three-way split for the days-left label.
            TbDaysLeft.Text = info.Type == LicenseType.Registered
                ? LanguageManager.Instance.GetString("About_FullLicensed")
                : info.Type == LicenseType.Expired
                    ? LanguageManager.Instance.GetString("About_TrialExpired")
                    : LanguageManager.Instance.F("Fmt_TrialDaysLeft", info.TrialDaysLeft);

            // 填入在线授权服务器地址（与离线互补的第二个注册途径）
            LoadOnlineServerUrl();

            // 静默查一次在线授权，成功后直接解锁
            _ = CheckOnlineLicense(userTriggered: false);
        }

        /// <summary>把配置里保存的在线授权地址填回输入框（默认值兜底）</summary>
        private void LoadOnlineServerUrl()
        {
            try
            {
                // A fresh SettingsManager is read on every LoadLicense call, so a saved address
                // change shows up the next time this runs.
                SystemSettings settings = new SettingsManager("settings.json").Load();
                TbOnlineUrl.Text = !string.IsNullOrWhiteSpace(settings.OnlineLicenseUrl)
                    ? settings.OnlineLicenseUrl.Trim()
                    : "http://203.0.113.10:8081/license.php";
            }
            catch
            {
                // Any failure while reading the settings falls back to the same default address as
                // an empty setting.
                TbOnlineUrl.Text = "http://203.0.113.10:8081/license.php";
            }
        }

        /// <summary>
        /// 访问在线授权服务器并验签；成功则解锁。
        /// userTriggered=true 时把"无授权/网络不通/签名不对"等信息显示出来；
        /// 静默检查（打开页面）只在成功时更新界面，失败静默。
        /// </summary>
        private async System.Threading.Tasks.Task CheckOnlineLicense(bool userTriggered)
        {
            // Reads the text box, so LoadOnlineServerUrl must have filled it before the silent
            // check starts.
            string url = TbOnlineUrl.Text.Trim();
            if (string.IsNullOrWhiteSpace(url))
            {
                url = "http://203.0.113.10:8081/license.php";
            }
            // Only a user-started check disables the button and shows progress, so a silent check
            // never locks the button.
            if (userTriggered)
            {
                BtnCheckOnline.IsEnabled = false;
                TbOnlineResult.Text = LanguageManager.Instance.GetString("OnlineLicense_Checking");
                TbOnlineResult.Foreground = (System.Windows.Media.Brush)FindResource("TextSecondaryBrush");
            }

            // The raw machine code is sent here, while TbMachineCode shows the normalized form.
            OnlineLicenseService.OnlineLicenseResult res =
                await OnlineLicenseService.CheckAsync(url, LicenseService.GetMachineCode());

            // Re-enabled only on the path that disabled it.
            if (userTriggered)
            {
                BtnCheckOnline.IsEnabled = true;
            }

            // Success always updates the page, even for a silent check; Reachable=false with
            // Success means a cached grant, which the message reports.
            if (res.Success)
            {
                TbOnlineResult.Text = res.IsPermanent
                    ? (res.Reachable
                        ? LanguageManager.Instance.GetString("OnlineLicense_PermanentOk")
                        : LanguageManager.Instance.GetString("OnlineLicense_PermanentCached"))
                    : (res.Reachable
                        ? LanguageManager.Instance.F("OnlineLicense_Ok", res.Expires)
                        : LanguageManager.Instance.F("OnlineLicense_Cached", res.Expires));
                TbOnlineResult.Foreground = (System.Windows.Media.Brush)FindResource("SuccessBrush");
                ShowRegistered(res.Expires);
            }
            else if (!res.Reachable)
            {
                // Failures are reported only to a user-started check, so opening the page never
                // shows an error.
                if (userTriggered)
                {
                    TbOnlineResult.Text = LanguageManager.Instance.GetString("OnlineLicense_Unreachable");
                    TbOnlineResult.Foreground = (System.Windows.Media.Brush)FindResource("WarningBrush");
                }
            }
            else if (res.Message == "none")
            {
                // The server was reached but answered "none", so no license exists for this
                // machine.
                if (userTriggered)
                {
                    TbOnlineResult.Text = LanguageManager.Instance.GetString("OnlineLicense_None");
                    TbOnlineResult.Foreground = (System.Windows.Media.Brush)FindResource("WarningBrush");
                }
            }
            else
            {
                // Any other reachable failure is reported as a signature failure.
                if (userTriggered)
                {
                    TbOnlineResult.Text = LanguageManager.Instance.GetString("OnlineLicense_SigFail");
                    TbOnlineResult.Foreground = (System.Windows.Media.Brush)FindResource("DangerBrush");
                }
            }
        }

        /// <summary>把状态栏显示为"已授权（到期日）"（在线授权路径使用）</summary>
        private void ShowRegistered(string expires)
        {
            // The permanent-expiry sentinel shows a "permanent" wording; any other value is shown
            // as the expiry date.
            string line = expires == "9999-12-31"
                ? LanguageManager.Instance.GetString("License_OnlinePermanent")
                : LanguageManager.Instance.F("License_OnlineExpires", expires);
            BdStatus.Background = (System.Windows.Media.Brush)FindResource("SuccessLightBrush");
            TbStatus.Foreground = (System.Windows.Media.Brush)FindResource("SuccessBrush");
            TbStatus.Text = LanguageManager.Instance.GetString("License_Full");
            TbStatusSub.Text = line;
            TbBadge.Text = "✓";
            TbDaysLeft.Text = line;
        }

        private void CheckOnlineClick(object sender, RoutedEventArgs e)
        {
            // Fire-and-forget, because a click handler cannot await here.
            _ = CheckOnlineLicense(userTriggered: true);
        }

        private void OpenManualClick(object sender, RoutedEventArgs e)
        {
            TitleBar.OpenManual();
        }

        private void CopyClick(object sender, RoutedEventArgs e)
        {
            try
            {
                // The clipboard can be held by another process and throw, so the failure is shown
                // as a warning instead of crashing.
                Clipboard.SetText(TbMachineCode.Text);
                MessageBox.Show(LanguageManager.Instance.GetString("Msg_Copied"), LanguageManager.Instance.GetString("Common_Info"), MessageBoxButton.OK, MessageBoxImage.Information);
            }
            catch (Exception ex)
            {
                MessageBox.Show(LanguageManager.Instance.F("Fmt_CopyFail", ex.Message), LanguageManager.Instance.GetString("Common_Info"), MessageBoxButton.OK, MessageBoxImage.Warning);
            }
        }

        private void ActivateClick(object sender, RoutedEventArgs e)
        {
            // Trimmed first, so input made only of spaces counts as empty and is rejected without
            // calling TryActivate.
            string code = TbRegCode.Text.Trim();
            if (string.IsNullOrEmpty(code))
            {
                ShowRegMsg(LanguageManager.Instance.GetString("About_EnterRegCode"), false);
                return;
            }

            // message carries the reason for the failure, which is shown to the user.
            if (LicenseService.TryActivate(code, out string message))
            {
                ShowRegMsg(LanguageManager.Instance.GetString("About_RegOkMsg"), true);
                // Reloading repaints the status from the new local license before listeners are
                // told through Registered.
                LoadLicense();
                Registered?.Invoke();
                LogService.Log("注册", "软件注册成功", "成功");
            }
            else
            {
                ShowRegMsg(LanguageManager.Instance.F("Fmt_RegFail", message), false);
                LogService.Log("注册", "注册码无效", "失败");
            }
        }

        /// <summary>检查更新：拉取版本文件并比较</summary>
        private async void CheckUpdateClick(object sender, RoutedEventArgs e)
        {
            // The server address is read on each click, so a changed setting takes effect without
            // reopening the page.
            string server = UpdateService.LoadUpdateServerUrl();
            BtnCheckUpdate.IsEnabled = false;
            BtnDownload.Visibility = Visibility.Collapsed;
            // Cleared before the fetch, so a failed or older result cannot leave a stale download
            // target.
            _updateInfo = null;
            TbUpdateStatus.Text = LanguageManager.Instance.GetString("Update_Checking");
            TbUpdateStatus.Foreground = (System.Windows.Media.Brush)FindResource("TextSecondaryBrush");

            // The fetch runs off the UI thread; control returns here on the UI thread, where the
            // controls are updated.
            var info = await System.Threading.Tasks.Task.Run(() => UpdateService.FetchUpdateInfo(server));
            BtnCheckUpdate.IsEnabled = true;

            if (info == null)
            {
                // LastError is appended in parentheses only when UpdateService recorded a reason.
                TbUpdateStatus.Text = LanguageManager.Instance.GetString("Update_Fail") + (string.IsNullOrEmpty(UpdateService.LastError) ? "" : "（" + UpdateService.LastError + "）");
                TbUpdateStatus.Foreground = (System.Windows.Media.Brush)FindResource("DangerBrush");
                TbUpdateNotes.Text = "";
                return;
            }

            if (UpdateService.IsNewerThanCurrent(info))
            {
                _updateInfo = info;
                // The second format argument is passed as an empty string.
                TbUpdateStatus.Text = LanguageManager.Instance.F("Fmt_UpdateFound", info.CurrentVersion, "");
                TbUpdateStatus.Foreground = (System.Windows.Media.Brush)FindResource("SuccessBrush");
                TbUpdateNotes.Text = info.Notes ?? "";
                BtnDownload.Visibility = Visibility.Visible;
            }
            else
            {
                TbUpdateStatus.Text = LanguageManager.Instance.F("Fmt_UpdateLatest", info.CurrentVersion);
                TbUpdateStatus.Foreground = (System.Windows.Media.Brush)FindResource("SuccessBrush");
                TbUpdateNotes.Text = "";
            }
        }

        /// <summary>下载并启动绿色版更新</summary>
        private async void DownloadClick(object sender, RoutedEventArgs e)
        {
            // Guards against clicks that happen without a newer version found.
            if (_updateInfo == null) return;
            // UpdateUrl is preferred; PortableUrl is used only when UpdateUrl is blank.
            string url = !string.IsNullOrWhiteSpace(_updateInfo.UpdateUrl)
                ? _updateInfo.UpdateUrl
                : _updateInfo.PortableUrl;

            BtnDownload.IsEnabled = false;
            BtnDownload.Content = LanguageManager.Instance.GetString("Update_Downloading");

            // Downloading and launching run in the background; the button stays disabled with a
            // downloading label until this returns.
            bool ok = await System.Threading.Tasks.Task.Run(() => UpdateService.DownloadAndLaunch(url));

            BtnDownload.IsEnabled = true;
            BtnDownload.Content = LanguageManager.Instance.GetString("Update_DownloadBtn");
            TbUpdateStatus.Text = ok ? LanguageManager.Instance.GetString("Update_Launch") : LanguageManager.Instance.GetString("Update_DownloadFail");
            TbUpdateStatus.Foreground = (System.Windows.Media.Brush)FindResource(ok ? "SuccessBrush" : "DangerBrush");
        }

        /// <summary>
        /// Green text for success and red for failure, shared by every activation outcome.
        /// </summary>
        private void ShowRegMsg(string text, bool ok)
        {
            TbRegMsg.Text = text;
            TbRegMsg.Foreground = (System.Windows.Media.Brush)FindResource(ok ? "SuccessBrush" : "DangerBrush");
        }
    }
}
