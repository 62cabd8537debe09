/*
 * Hosts the application's main shell. Side navigation radio buttons swap lazily created pages into
 * one content area, and the title bar and sidebar badge show the license state. The constructor
 * loads settings and paints a license badge from the local check, then starts an online check that
 * can later upgrade it. InitializeMainContent must run afterwards to set up logging and show the
 * weigh page. Template and settings saves are pushed back to the already created weigh and records
 * pages through handlers. ReadyTcs completes when the weigh page reports its first load, and
 * closing the window stops the weigh page and lookup server and shuts the application down.
 */
using System;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using SteelPipeWeighingSystem.Data;
using SteelPipeWeighingSystem.Models;
using SteelPipeWeighingSystem.Services;
using SteelPipeWeighingSystemWpf.Controls;
using SteelPipeWeighingSystemWpf.Pages;
using SteelPipeWeighingSystemWpf.Services;

namespace SteelPipeWeighingSystemWpf.Windows
{
    public partial class MainWindow : Window
    {
        private readonly DatabaseHelper _db;
        private readonly SettingsManager _settingsMgr;
        private readonly SystemSettings _settings;
        /// <summary>
        /// Replaced by OnTemplateChanged, so a page created later is built with the newest
        /// template, while pages that already exist receive it through ApplyTemplate.
        /// </summary>
        private LabelTemplate _template;
        private TeamInfo _currentUser;
        /// <summary>
        /// Each page is created on its first visit and then kept, so it holds its state while
        /// another page is shown; every Show method reuses the stored instance.
        /// </summary>
        private WeighPage _weighPage;
        private RecordsPage _recordsPage;
        private StatisticsPage _statsPage;
        private TemplatePage _templatePage;
        private ProductsTeamsPage _productsPage;
        private SettingsPage _settingsPage;
        private AboutPage _aboutPage;

        public TeamInfo CurrentUser { get => _currentUser; set => _currentUser = value; }

        // 称重页首次数据载入完成时完成。
        public readonly TaskCompletionSource<object> ReadyTcs = new();

        public MainWindow(TeamInfo user, DatabaseHelper db, LabelTemplate template)
        {
            _settingsMgr = new SettingsManager("settings.json");
            _settings = _settingsMgr.Load();
            _db = db;
            _template = template;
            CurrentUser = user;

            InitializeComponent();
            // The badge is painted before any page exists; the online half of the check finishes
            // later and may overwrite this first result.
            UpdateLicenseBadge();

            // Log entries are attributed to the signed-in username, or to the system label when no
            // user was passed in.
            LogService.CurrentUser = CurrentUser?.Username ?? "系统";
        }

        // 先初始化日志（读数据库）再首次切页。
        public void InitializeMainContent()
        {
            LogService.Initialize(_db);
            ShowWeighPage();
        }

        public SystemSettings Settings => _settings;
        public DatabaseHelper Db => _db;
        public SettingsManager SettingsMgr => _settingsMgr;
        public LabelTemplate CurrentTemplate => _template;

        private LabelTemplate LoadCurrentTemplateFromDb()
        {
            var json = _db.GetTemplate(_settings.CurrentTemplate);
            var t = !string.IsNullOrEmpty(json) ? TemplateSerializer.Deserialize(json) : null;
            if (t == null)
            {
                t = LabelTemplate.CreateDefault();
                _db.SaveTemplate(t.Name, TemplateSerializer.Serialize(t));
            }
            return t;
        }

        private void UpdateLicenseBadge()
        {
            // The local check runs first so the UI shows a state at once; the online check's task
            // is discarded, and its exceptions are caught inside that method.
            var lic = LicenseService.CheckLicense();
            ApplyLicenseBadge(lic.Type, lic.TrialDaysLeft, "");
            _ = CheckOnlineLicenseAsync();
        }
        private async Task CheckOnlineLicenseAsync()
        {
            try
            {
                // Only a successful online answer changes the badge; a failed or unreachable check
                // leaves the local result in place, and the outcome is written to the log file
                // either way.
                var res = await OnlineLicenseService.CheckAsync(_settings.OnlineLicenseUrl, LicenseService.GetMachineCode());
                LogLine("OnlineLic: success=" + res.Success + " reachable=" + res.Reachable +
                        " msg=" + res.Message + " expires=" + res.Expires);
                if (res.Success)
                {
                    // Going through the Dispatcher keeps the control updates on the UI thread; the
                    // online path always passes Registered with zero days and the expiry string
                    // returned by the server.
                    Dispatcher.InvokeAsync(() =>
                        ApplyLicenseBadge(LicenseType.Registered, 0, res.Expires));
                }
            }
            catch (Exception ex) { LogLine("OnlineLic exception: " + ex); /* 联网失败静默跳过 */ }
        }
        private static void LogLine(string s)
        {
            // Appends to error.log beside the executable with a time-of-day stamp; any I/O error
            // is swallowed so logging cannot break the license check.
            try { System.IO.File.AppendAllText(System.IO.Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "error.log"), "[OnlineLic] " + DateTime.Now.ToString("HH:mm:ss") + " " + s + "\n"); } catch { }
        }

        // 依据许可状态刷新标题栏与侧栏徽标。
        // expires：在线授权到期日（yyyy-MM-dd），有值即视为联网授权。
        private void ApplyLicenseBadge(LicenseType type, int daysLeft, string expires)
        {
            string appT = LanguageManager.Instance.GetString("App_TitleMain");
            string title, badge, reminder, color;
            // Registered with empty expires gives the full title, Registered with a dated expires
            // shows that date in the title and reminder, Expired shows red, and any other type
            // falls to the trial branch, which shows daysLeft.
            switch (type)
            {
                case LicenseType.Registered:
                    // The permanent-expiry value has to be tested before the dated branch, which
                    // would otherwise also catch it and show it as an ordinary expiry date.
                    if (!string.IsNullOrEmpty(expires) && expires == "9999-12-31")
                    {
                        title = LanguageManager.Instance.F("Fmt_TitleOnlinePermanent", appT);
                        badge = LanguageManager.Instance.GetString("License_Full");
                        reminder = LanguageManager.Instance.GetString("License_OnlinePermanent");
                        color = "#16A34A";
                    }
                    else if (!string.IsNullOrEmpty(expires))
                    {
                        title = LanguageManager.Instance.F("Fmt_TitleOnline", appT, expires);
                        badge = LanguageManager.Instance.GetString("License_Full");
                        reminder = LanguageManager.Instance.F("License_OnlineExpires", expires);
                        color = "#16A34A";
                    }
                    else
                    {
                        title = LanguageManager.Instance.F("Fmt_TitleFull", appT);
                        badge = LanguageManager.Instance.GetString("License_Full");
                        reminder = LanguageManager.Instance.GetString("License_Registered");
                        color = "#16A34A";
                    }
                    break;
                case LicenseType.Expired:
                    title = LanguageManager.Instance.F("Fmt_TitleExpired", appT);
                    badge = LanguageManager.Instance.GetString("License_TrialExpired");
                    reminder = LanguageManager.Instance.GetString("Main_NeedRegister");
                    color = "#DC2626";
                    break;
                default:
                    title = LanguageManager.Instance.F("Fmt_TitleTrial", appT, daysLeft);
                    badge = LanguageManager.Instance.GetString("License_Trial");
                    reminder = LanguageManager.Instance.F("Fmt_RegReminder", daysLeft);
                    color = "#D97706";
                    break;
            }

            UxTitleBar.TitleText = title;
            Title = title;
            UxLicenseBadge.Text = "● " + badge;
            // Every branch above assigns a fixed hex literal, so ConvertFromString always receives
            // a parseable color here.
            UxLicenseBadge.Foreground = new SolidColorBrush((Color)ColorConverter.ConvertFromString(color));
            UxLicenseReminder.Text = reminder;

            // The footer user line is refreshed together with every badge update.
            if (CurrentUser != null)
                UxFooterUser.Text = CurrentUser.TeamName + " · " + CurrentUser.Inspector;
            else
                UxFooterUser.Text = LanguageManager.Instance.GetString("St_NotSignedIn");
        }

        private void NavButton_Checked(object sender, System.Windows.RoutedEventArgs e)
        {
            // Checked can fire while the XAML is still loading, before UxContent exists; this
            // guard ignores those early events.
            if (UxContent == null) return;
            var btn = (RadioButton)sender;
            if (btn == UxNavWeigh) ShowWeighPage();
            else if (btn == UxNavRecords) ShowRecordsPage();
            else if (btn == UxNavStats) ShowStatsPage();
            else if (btn == UxNavTemplate) ShowTemplatePage();
            else if (btn == UxNavProducts) ShowProductsPage();
            else if (btn == UxNavSettings) ShowSettingsPage();
            else if (btn == UxNavAbout) ShowAboutPage();
        }

        private void ShowWeighPage()
        {
            if (_weighPage == null)
            {
                // The weigh page receives the user and template once, at creation; later template
                // changes reach it only through OnTemplateChanged.
                _weighPage = new WeighPage(_db, _settingsMgr, _settings, _template, CurrentUser)
                {
                    TemplateChanged = OnTemplateChanged
                };
            }
            // 每次进入称重页都重载数据，避免沿用构造时的旧快照。
            if (_weighPage.LoadCompleted == null) _weighPage.LoadCompleted = SignalStartupReady;
            _weighPage.ReloadData();
            UxContent.Content = _weighPage;
        }

        private void ShowRecordsPage()
        {
            if (_recordsPage == null)
                _recordsPage = new RecordsPage(_db, _settings, _template);
            _recordsPage.Refresh();
            UxContent.Content = _recordsPage;
        }

        private void ShowStatsPage()
        {
            if (_statsPage == null)
                _statsPage = new StatisticsPage(_db);
            _statsPage.Reload();
            UxContent.Content = _statsPage;
        }

        private void ShowTemplatePage()
        {
            if (_templatePage == null)
                _templatePage = new TemplatePage(_db, _settingsMgr, _settings, _template);
            // Removing before adding keeps exactly one subscription, although this runs on every
            // visit to the same page instance.
            _templatePage.TemplateSaved -= OnTemplateChanged;
            _templatePage.TemplateSaved += OnTemplateChanged;
            _templatePage.Reload();
            UxContent.Content = _templatePage;
        }

        private void OnTemplateChanged(LabelTemplate tpl)
        {
            // _template is updated first so that pages not yet created pick up the new template
            // when they are constructed.
            _template = tpl;
            _weighPage?.ApplyTemplate(tpl);
            _recordsPage?.ApplyTemplate(tpl);
        }

        private void ShowProductsPage()
        {
            if (_productsPage == null)
                _productsPage = new ProductsTeamsPage(_db, CurrentUser);
            _productsPage.Reload();
            UxContent.Content = _productsPage;
        }

        private void ShowSettingsPage()
        {
            if (_settingsPage == null)
                _settingsPage = new SettingsPage(_settingsMgr, _settings, _db, CurrentUser?.IsAdmin == true);
            _settingsPage.SettingsSaved -= OnSettingsChanged;
            _settingsPage.SettingsSaved += OnSettingsChanged;
            _settingsPage.Reload();
            UxContent.Content = _settingsPage;
        }

        /// <summary>
        /// Only the weigh page reacts to saved settings, and nothing happens if that page has not
        /// been created yet.
        /// </summary>
        private void OnSettingsChanged() => _weighPage?.ReloadSettings();

        private void ShowAboutPage()
        {
            if (_aboutPage == null)
                _aboutPage = new AboutPage();
            _aboutPage.Registered -= OnLicenseChanged;
            _aboutPage.Registered += OnLicenseChanged;
            _aboutPage.LoadLicense();
            UxContent.Content = _aboutPage;
        }

        private void OnLicenseChanged()
        {
            // A registration re-runs both the local and the online license check before the
            // confirmation is shown.
            UpdateLicenseBadge();
            MessageBox.Show(LanguageManager.Instance.GetString("Msg_RegOkMain"),
                LanguageManager.Instance.GetString("Msg_RegOkTitle"), MessageBoxButton.OK, MessageBoxImage.Information);
        }

        /// <summary>从外部导航到指定页面</summary>
        public void NavigateTo(string page)
        {
            // A name that matches no case leaves the current page unchanged; setting IsChecked
            // raises NavButton_Checked, which does the actual switch.
            switch (page)
            {
                case "weigh":    UxNavWeigh.IsChecked = true; break;
                case "records":    UxNavRecords.IsChecked = true; break;
                case "template":   UxNavTemplate.IsChecked = true; break;
                case "products":   UxNavProducts.IsChecked = true; break;
                case "settings":      UxNavSettings.IsChecked = true; break;
                case "about":      UxNavAbout.IsChecked = true; break;
            }
        }

        protected override void OnClosing(System.ComponentModel.CancelEventArgs e)
        {
            // 关窗前记住最后使用的检验员（与 OnClosed 的 Shutdown 互不影响）
            try { _weighPage?.RememberCurrentInspector(); } catch { }
            base.OnClosing(e);
        }

        protected override void OnClosed(EventArgs e)
        {
            // Each teardown step is wrapped separately so that a failure in one still lets the
            // rest run, and the explicit Shutdown ends the application even if other windows
            // remain open.
            try { _weighPage?.Shutdown(); } catch { }
            try { LookupServer.Stop(); } catch { }
            try { System.Windows.Application.Current.Shutdown(); } catch { }
            base.OnClosed(e);
        }
        /// <summary>
        /// Window content is set once, so this runs once, after the main window is first on screen.
        /// </summary>
        protected override void OnContentRendered(EventArgs e)
        {
            base.OnContentRendered(e);
            // The update check starts only after the first render and only when it is enabled in
            // settings.
            if (_settings.AutoCheckUpdate) _ = CheckUpdateAtStartupAsync();
        }

        // 启动时自动检查更新：服务器不可达或已是最新版本时静默
        private async Task CheckUpdateAtStartupAsync()
        {
            var lang = LanguageManager.Instance;
            // An empty or whitespace UpdateServerUrl falls back to a built-in server address.
            string server = string.IsNullOrWhiteSpace(_settings.UpdateServerUrl) ? "http://203.0.113.10:8081/" : _settings.UpdateServerUrl;
            // The fetch runs on a worker thread so the window stays responsive; a null result or a
            // version not newer than the running one ends here without any message.
            var info = await Task.Run(() => UpdateService.FetchUpdateInfo(server));
            if (info == null || !UpdateService.IsNewerThanCurrent(info)) return;
            if (MessageBox.Show(lang.F("Fmt_UpdateFound", info.CurrentVersion, info.Notes ?? ""), lang.GetString("Update_Title"),
                    MessageBoxButton.YesNo, MessageBoxImage.Information) != MessageBoxResult.Yes) return;
            // The installer URL is preferred and the portable package URL is used when it is
            // blank; the download also runs off the UI thread, and only a false result is reported
            // to the user.
            bool ok = await Task.Run(() => UpdateService.DownloadAndLaunch(string.IsNullOrWhiteSpace(info.UpdateUrl) ? info.PortableUrl : info.UpdateUrl));
            if (!ok) MessageBox.Show(lang.GetString("Update_DownloadFail"), lang.GetString("Update_Title"), MessageBoxButton.OK, MessageBoxImage.Warning);
        }

        private void SignalStartupReady()
        {
            // ReadyTcs can complete only once; TrySetResult returns false on later calls instead
            // of throwing.
            try { ReadyTcs.TrySetResult(null); } catch { }
        }

    }
}
