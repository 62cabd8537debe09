/*
 * License and about dialog. It shows the version, the normalized machine code and the current
 * license state, and accepts a registration code. When opened with forceRegister it becomes a
 * blocking registration dialog: its DialogResult is true only after TryActivate succeeds, and
 * Cancel sets it false. After each successful activation it re-reads the license and redraws the
 * status, so the display always reflects the stored state.
 */
namespace SteelPipeWeighingSystemWpf.Windows
{
    using System;
    using System.Windows;
    using System.Windows.Controls;
    using System.Windows.Media;
    using SteelPipeWeighingSystemWpf;
    using SteelPipeWeighingSystem.Services;
    using SteelPipeWeighingSystem.Models;

    public partial class AboutWindow : Window
    {
        private readonly bool _forceRegister;

        public AboutWindow(bool forceRegister = false)
        {
            // Assigned before LoadMachineCode runs, because that method reads the flag to decide
            // the title and focus.
            _forceRegister = forceRegister;
            InitializeComponent();
            LoadMachineCode();
            LoadVersion();
        }

        private void LoadVersion()
        {
            var version = System.Reflection.Assembly.GetExecutingAssembly().GetName().Version;
            VersionText.Text = LanguageManager.Instance.F("Fmt_Version", version?.ToString(3) ?? "1.0.0");
        }

        /// <summary>
        /// Queries LicenseService on every call, so calling it again after activation moves the
        /// card from the trial or expired style to the registered style.
        /// </summary>
        private void LoadMachineCode()
        {
            var license = LicenseService.CheckLicense();
            MachineCodeBox.Text = LicenseService.NormalizeMachineCode(LicenseService.GetMachineCode());

            switch (license.Type)
            {
                case LicenseType.Registered:
                    StatusCard.Background = (Brush)FindResource("SuccessLightBrush");
                    StatusText.Foreground = (Brush)FindResource("SuccessBrush");
                    StatusText.Text = LanguageManager.Instance.GetString("License_Full");
                    InfoText.Text = LanguageManager.Instance.GetString("License_Registered");
                    InfoDetail.Text = "✓";
                    break;
                case LicenseType.Expired:
                    StatusCard.Background = (Brush)FindResource("DangerLightBrush");
                    StatusText.Foreground = (Brush)FindResource("DangerBrush");
                    StatusText.Text = LanguageManager.Instance.GetString("License_TrialExpired");
                    InfoText.Text = LanguageManager.Instance.GetString("License_TrialExpiredMsg");
                    InfoDetail.Text = "";
                    break;
                // Every license type other than Registered or Expired is shown as a trial, with
                // the total trial days and the days remaining.
                default:
                    StatusCard.Background = (Brush)FindResource("WarningLightBrush");
                    StatusText.Foreground = (Brush)FindResource("WarningBrush");
                    StatusText.Text = LanguageManager.Instance.GetString("License_Trial");
                    InfoText.Text = LanguageManager.Instance.F("Fmt_TrialDays", license.TotalTrialDays);
                    InfoDetail.Text = LanguageManager.Instance.F("Fmt_DaysLeft", license.TrialDaysLeft);
                    break;
            }

            // Uses the same three-way split as the switch above, choosing between full, expired
            // and days-left text.
            LicenseStatusText.Text = license.Type == LicenseType.Registered ? LanguageManager.Instance.GetString("About_FullLicensed") :
                license.Type == LicenseType.Expired ? LanguageManager.Instance.GetString("About_TrialExpired") :
                LanguageManager.Instance.F("Fmt_TrialDaysLeft", license.TrialDaysLeft);
            // Because this runs inside LoadMachineCode, the forced title and the focus on the code
            // box are applied again after each refresh.
            if (_forceRegister)
            {
                Title = LanguageManager.Instance.GetString("About_RegisterTitle");
                RegCodeBox.Focus();
            }
        }

        private void CopyCode_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                // Clipboard access can fail, for instance while another process holds the
                // clipboard; the error is shown in a warning box instead of propagating.
                Clipboard.SetText(MachineCodeBox.Text);
                MessageBox.Show(LanguageManager.Instance.GetString("Msg_Copied"), LanguageManager.Instance.GetString("Common_Info"), MessageBoxButton.OK, MessageBoxImage.Information);
            }
            catch (Exception ex)
            {
                MessageBox.Show(LanguageManager.Instance.F("Fmt_CopyFail", ex.Message), LanguageManager.Instance.GetString("Common_Info"), MessageBoxButton.OK, MessageBoxImage.Warning);
            }
        }

        private void Activate_Click(object sender, RoutedEventArgs e)
        {
            // Trimming turns a whitespace-only entry into an empty string, which is rejected
            // before any activation attempt.
            var code = RegCodeBox.Text.Trim();
            if (string.IsNullOrEmpty(code))
            {
                ShowRegResult(LanguageManager.Instance.GetString("About_EnterRegCode"), false);
                return;
            }

            // On failure, msg carries the service's reason into the Fmt_RegFail text; on success
            // it is not used.
            if (LicenseService.TryActivate(code, out var msg))
            {
                ShowRegResult(LanguageManager.Instance.GetString("About_RegOkMsgWin"), true);
                LoadMachineCode();
                // Without forced mode the window stays open and shows the refreshed status; in
                // forced mode it closes with a true result so startup continues.
                if (_forceRegister)
                {
                    MessageBox.Show(LanguageManager.Instance.GetString("Msg_RegOk"), LanguageManager.Instance.GetString("Msg_RegOkTitle"),
                        MessageBoxButton.OK, MessageBoxImage.Information);
                    DialogResult = true;
                    Close();
                }
            }
            else
            {
                ShowRegResult(LanguageManager.Instance.F("Fmt_RegFail", msg), false);
            }
        }

        private void ShowRegResult(string text, bool success)
        {
            RegResult.Text = text;
            RegResult.Foreground = (Brush)FindResource(success ? "SuccessBrush" : "DangerBrush");
        }

        private void Cancel_Click(object sender, RoutedEventArgs e)
        {
            // A false result tells the startup code to exit without running the application.
            DialogResult = false;
            Close();
        }
    }
}
