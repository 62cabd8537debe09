/*
 * At startup, copies the current language's strings into application resources and recopies them
 * on each language change. It also installs handlers that append unhandled exceptions to error.log
 * in the base directory. UI-thread exceptions are additionally shown in a message box and marked
 * handled so the app keeps running.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Windows;
using SteelPipeWeighingSystem.Models;

namespace SteelPipeWeighingSystemWpf
{
    public partial class App : Application
    {
        /// <summary>
        /// Records which resource keys came from the language table, so a switch removes exactly
        /// those and leaves other resources alone.
        /// </summary>
        private readonly HashSet<string> _langKeysAdded = new HashSet<string>();

        protected override void OnStartup(StartupEventArgs e)
        {
            base.OnStartup(e);

            // 1) 加载语言资源（跟随当前语言）
            var lm = LanguageManager.Instance;
            ApplyLanguageResources();
            lm.LanguageChanged += (s, args) => ApplyLanguageResources();

            // 2) WPF 全局异常 & 非 WPF 异常兜底，避免静默闪退
            DispatcherUnhandledException += (s, ex) =>
            {
                LogUnhandled("DispatcherUnhandledException", ex.Exception);
                MessageBox.Show(
                    LanguageManager.Instance.GetString("Common_Error_Fatal", "程序异常:")
                    + "\n" + ex.Exception.Message,
                    LanguageManager.Instance.GetString("Common_Error",
                        LanguageManager.Instance.GetString("Common_Error", null)),
                    MessageBoxButton.OK, MessageBoxImage.Error);
                // Marking the exception handled stops WPF from ending the process after the dialog
                // closes.
                ex.Handled = true;
            };
            AppDomain.CurrentDomain.UnhandledException += (s, ex) =>
            {
                // Objects that are not an Exception are not logged, and this handler cannot stop
                // the process from terminating.
                if (ex.ExceptionObject is Exception err) LogUnhandled("UnhandledException", err);
            };
        }

        private void ApplyLanguageResources()
        {
            var lm = LanguageManager.Instance;
            // 只移除上次注入的 key，再统一补齐（效率最高、不会残留）
            foreach (var key in _langKeysAdded) // _langKeysAdded 为 HashSet<string>
            {
                if (Resources.Contains(key))
                    Resources.Remove(key);
            }
            _langKeysAdded.Clear();
            // Because removal runs first, a key the new language lacks disappears instead of
            // keeping the previous language's text.
            foreach (var kv in lm.GetAllStrings())
            {
                Resources[kv.Key] = kv.Value;
                _langKeysAdded.Add(kv.Key);
            }
        }

        /// <summary>
        /// 当前语言的二维码页 lang 码（如 "en"/"ru"/"zh"）。
        /// </summary>
        public static string QrLangCode()
        {
            try
            {
                var code = LanguageManager.Instance.CurrentLanguage ?? "zh-CN";
                var i = code.IndexOf('-');
                // Keeps the text before the first hyphen, lowercased: "zh-CN" gives "zh", and "EN"
                // gives "en". A hyphen at index 0 keeps the whole code.
                return (i > 0 ? code.Substring(0, i) : code).ToLowerInvariant();
            }
            catch { return "zh"; }
        }

        /// <summary>
        /// The log write sits in a catch-all block, so a failure while logging never throws out of
        /// the exception handlers.
        /// </summary>
        private static void LogUnhandled(string source, Exception ex)
        {
            try
            {
                var path = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "error.log");
                File.AppendAllText(path, $"[{source}] {DateTime.Now}\n{ex}\n\n");
            }
            catch { /* 日志失败不影响主流程 */ }
        }
    }
}
