/*
 * Startup sequence that builds the WPF application and then drives each stage by pumping a
 * DispatcherFrame until a background task ends it. It seeds a login account if needed, gates on
 * the license, and starts the lookup and log services from settings.json. It then shows the login
 * window against a local SQLite file. After login it loads the settings database and label
 * template off the UI thread, then builds the main window and waits for it to report ready. Only
 * after all of that does app.Run start the normal message loop; any exception along the way is
 * written to error.log and shown.
 */
using System;
using System.Linq;
using System.Threading;
using System.Windows;
using System.Threading.Tasks;
using System.Windows.Threading;
using SteelPipeWeighingSystem.Data;
using SteelPipeWeighingSystem.Models;
using SteelPipeWeighingSystemWpf.Windows;

namespace SteelPipeWeighingSystemWpf;

public static class Program
{
    [STAThread]
    public static void Main()
    {
        // Makes relative paths used later, such as a relative database path in settings, resolve
        // against the executable's folder rather than the folder the process was launched from.
        System.Environment.CurrentDirectory = AppDomain.CurrentDomain.BaseDirectory;
        try
        {
            var app = new App();
            // Loads the application resources first, because every window built below, including
            // the license dialog, looks up brushes with FindResource.
            app.InitializeComponent();

            // 数据库路径
            string dataDir = System.IO.Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Data");
            string dbPath = System.IO.Path.Combine(dataDir, "weighing.db");
            // CreateDirectory does nothing when the Data folder already exists, so this is safe on
            // every start.
            System.IO.Directory.CreateDirectory(System.IO.Path.GetDirectoryName(dbPath)!);

            // DB 在 UI 线程最小初始化（用于登录窗构造）
            var db = new DatabaseHelper(dbPath, "Sqlite", "");
            // An admin team is inserted only when no existing team has a login name, so the login
            // window always has at least one usable account.
            if (!db.GetAllTeams().Any(t => !string.IsNullOrEmpty(t.Username)))
            {
                var adminTeam = new TeamInfo
                {
                    TeamName = "管理员", Inspector = "系统管理员",
                    Username = "admin", Password = "admin123", IsAdmin = true
                };
                db.InsertTeam(adminTeam);
            }

            var licCheck = SteelPipeWeighingSystem.Services.LicenseService.CheckLicense();
            // Answering No, or closing the registration dialog without a successful activation,
            // returns from Main before app.Run, so the program simply ends.
            if (licCheck.IsExpired)
            {
                var lang = LanguageManager.Instance;
                if (MessageBox.Show(lang.GetString("License_ExpiredPrompt"), lang.GetString("License_TrialExpired"),
                        MessageBoxButton.YesNo, MessageBoxImage.Warning) != MessageBoxResult.Yes)
                    return;
                // 试用过期时以注册窗口阻断后续流程，直到用户输入有效注册码
                var regWin = new AboutWindow(forceRegister: true) { Owner = null };
                // ShowDialog yields true only when AboutWindow sets DialogResult after a
                // successful activation; Cancel and the title-bar close both give false or null.
                if (!(regWin.ShowDialog() ?? false))
                    return;
            }

            // 初始化 LookupServer 所需的服务（在登录前不依赖 UI）
            try
            {
                string settingsPath = System.IO.Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "settings.json");
                var sm = new SteelPipeWeighingSystem.Data.SettingsManager(settingsPath);
                var st = sm.Load();
                // The lookup service uses the database file, provider and connection from settings,
                // as the main window does, not the local database the login window uses.
                var dbForLookup = new DatabaseHelper(st.DbPath, st.DatabaseProvider, st.SqlServerConnection);
                SteelPipeWeighingSystem.Services.LookupServer.Start(dbForLookup, st.LookupPort);
                SteelPipeWeighingSystem.Services.LogService.Initialize(dbForLookup);
            }
            catch { /* ignore LookupServer startup failure */ }

            // 显示登录窗口
            var login = new LoginWindow(db);
            login.Show();

            // 用 DispatcherFrame 等待登录完成，同时保持 UI 活跃
            var loginFrame = new System.Windows.Threading.DispatcherFrame();
            // A pool thread blocks on the login signal and then ends the frame, while PushFrame
            // keeps the login window responsive on the UI thread.
            _ = Task.Run(() =>
            {
                login.LoginDone.Wait();
                loginFrame.Continue = false;
            });
            Dispatcher.PushFrame(loginFrame);
            // No logged-in user means the login ended without success, so the program exits here.
            if (login.LoggedInUser == null)
            {
                login.Close();
                return;
            }

            // 后台初始化
            DatabaseHelper? asyncDb   = null;
            LabelTemplate?  asyncTpl  = null;
            Exception?      asyncErr  = null;

            var initFrame = new System.Windows.Threading.DispatcherFrame();

            _ = Task.Run(() =>
            {
                try
                {
                    var sm   = new SteelPipeWeighingSystem.Data.SettingsManager(
                                  System.IO.Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "settings.json"));
                    // Settings are loaded a second time here, independently of the lookup-service
                    // block, so a failure there does not affect this load.
                    var s    = sm.Load();
                    asyncDb  = new DatabaseHelper(s.DbPath, s.DatabaseProvider, s.SqlServerConnection);
                    string? tplJson = asyncDb.GetTemplate(s.CurrentTemplate);
                    // A missing or empty stored template falls back to the built-in default, so
                    // asyncTpl is null only when an exception occurs.
                    asyncTpl = !string.IsNullOrEmpty(tplJson)
                        ? SteelPipeWeighingSystem.Services.TemplateSerializer.Deserialize(tplJson)
                        : LabelTemplate.CreateDefault();
                }
                catch (Exception ex) { asyncErr = ex; }
                finally
                {
                    // 始终退出 initFrame，避免 UI 永久挂起
                    Application.Current.Dispatcher.Invoke(() => initFrame.Continue = false);
                }
            });

            // 20 秒超时守护（初始化应早已完成）
            _ = Task.Run(() =>
            {
                Thread.Sleep(20000);
                Application.Current.Dispatcher.Invoke(() => initFrame.Continue = false);
            });

            Dispatcher.PushFrame(initFrame);

            // Example: if loading times out with no exception, asyncErr is null, so the message
            // falls back to the unknown-error text.
            if (asyncErr != null || asyncDb == null || asyncTpl == null)
            {
                MessageBox.Show($"数据库初始化失败：{asyncErr?.Message ?? "未知错误"}", "错误",
                                MessageBoxButton.OK, MessageBoxImage.Error);
                login.Close();
                return;
            }

            var window = new MainWindow(login.LoggedInUser, asyncDb, asyncTpl);
            app.MainWindow = window;

            window.InitializeMainContent();

            // 等待主窗口就绪（最多 15 秒）
            var readyFrame = new System.Windows.Threading.DispatcherFrame();
            _ = Task.Run(() =>
            {
                // If the 15-second wait times out, the frame is still ended and the window is
                // shown even though it has not signalled ready.
                window.ReadyTcs.Task.Wait(TimeSpan.FromSeconds(15));
                Application.Current.Dispatcher.Invoke(() => readyFrame.Continue = false);
            });
            Dispatcher.PushFrame(readyFrame);

            // The main window is shown before the login window is closed, and app.Run then runs
            // the message loop until the application shuts down.
            window.Show();
            login.Close();
            app.Run();
        }
        catch (Exception ex)
        {
            try
            {
                string errLog = System.IO.Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "error.log");
                // WriteAllText replaces the previous error.log, so only the most recent startup
                // failure is kept.
                System.IO.File.WriteAllText(errLog, $"[Main] {DateTime.Now}\n{ex}\n");
            }
            catch { }
            MessageBox.Show(LanguageManager.Instance.F("Fmt_StartupFail", ex.Message), LanguageManager.Instance.GetString("Common_Error"),
                System.Windows.MessageBoxButton.OK, System.Windows.MessageBoxImage.Error);
        }
    }
}
