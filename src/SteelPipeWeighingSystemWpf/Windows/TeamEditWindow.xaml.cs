using System;
using System.Windows;
using SteelPipeWeighingSystem.Models;

namespace SteelPipeWeighingSystemWpf.Windows
{
    /// <summary>新增/编辑班组及其登录账号</summary>
    public partial class TeamEditWindow : Window
    {
        public TeamInfo? Team { get; private set; }

        /// <summary>team 为 null 时为新增。</summary>
        public TeamEditWindow(TeamInfo? team)
        {
            Team = team;
            InitializeComponent();
            UxTitleBar.TitleText = team == null ? LanguageManager.Instance.GetString("Win_AddTeam") : LanguageManager.Instance.GetString("Win_EditTeam");
            if (team != null)
            {
                UxTeamName.Text = team.TeamName;
                UxInspector.Text = team.Inspector;
                UxUsername.Text = team.Username;
                UxPassword.Password = team.Password;
                UxIsAdmin.IsChecked = team.IsAdmin;
            }
        }

        private void UxOk_Click(object sender, RoutedEventArgs e)
        {
            if (string.IsNullOrWhiteSpace(UxTeamName.Text))
            {
                MessageBox.Show(LanguageManager.Instance.GetString("Msg_TeamNameReq"), LanguageManager.Instance.GetString("Common_Info"), MessageBoxButton.OK, MessageBoxImage.Information);
                return;
            }
            // 新对象，保留原 Id（新增为 0）；只有班组名称必填，密码按原样保存
            Team = new TeamInfo
            {
                Id = Team?.Id ?? 0,
                TeamName = UxTeamName.Text.Trim(),
                Inspector = UxInspector.Text.Trim(),
                Username = UxUsername.Text.Trim(),
                Password = UxPassword.Password,
                IsAdmin = UxIsAdmin.IsChecked == true
            };
            DialogResult = true;
            Close();
        }

        private void UxCancel_Click(object sender, RoutedEventArgs e)
        {
            DialogResult = false;
            Close();
        }
    }
}
