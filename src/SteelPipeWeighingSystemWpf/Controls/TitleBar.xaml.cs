using System;
using System.Diagnostics;
using System.IO;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using SteelPipeWeighingSystem.Models;

namespace SteelPipeWeighingSystemWpf.Controls
{
    /// <summary>
    /// 无边框窗口的标题栏：标题文字、拖动移动窗口、帮助/最小化/最大化(还原)/关闭按钮。
    /// </summary>
    public partial class TitleBar : UserControl
    {
        public TitleBar()
        {
            InitializeComponent();
            Loaded += (s, e) =>
            {
                // 不可调整大小的窗口（编辑窗口）不显示最小化/最大化
                var w = Window.GetWindow(this);
                if (w != null && w.ResizeMode == ResizeMode.NoResize)
                {
                    BtnMinimize.Visibility = Visibility.Collapsed;
                    BtnMaximize.Visibility = Visibility.Collapsed;
                }
            };
        }

        public string TitleText
        {
            get => TxtTitle.Text;
            set => TxtTitle.Text = value;
        }

        /// <summary>用系统默认程序打开程序目录下的使用手册 Docs/manual.html。</summary>
        public static void OpenManual()
        {
            try
            {
                string path = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Docs", "manual.html");
                Process.Start(new ProcessStartInfo(path) { UseShellExecute = true });
            }
            catch (Exception ex)
            {
                MessageBox.Show(LanguageManager.Instance.F("Fmt_OpenFail", ex.Message),
                    LanguageManager.Instance.GetString("Common_Error"), MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }

        private void OnDragArea_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            if (e.ButtonState == MouseButtonState.Pressed)
            {
                try { Window.GetWindow(this)?.DragMove(); } catch { }
            }
        }

        private void OnHelpClick(object sender, RoutedEventArgs e) => OpenManual();

        private void OnMinimizeClick(object sender, RoutedEventArgs e)
        {
            var w = Window.GetWindow(this);
            if (w != null) w.WindowState = WindowState.Minimized;
        }

        private void OnMaximizeClick(object sender, RoutedEventArgs e)
        {
            var w = Window.GetWindow(this);
            if (w != null)
                w.WindowState = w.WindowState == WindowState.Maximized ? WindowState.Normal : WindowState.Maximized;
        }

        private void OnCloseClick(object sender, RoutedEventArgs e)
        {
            Window.GetWindow(this)?.Close();
        }
    }
}
