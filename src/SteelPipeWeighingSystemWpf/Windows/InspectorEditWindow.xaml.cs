/*
 * Modal dialog for adding or renaming an inspector. A null input means add, and that choice sets
 * the title. On OK it replaces the Inspector property with a new object holding the trimmed name
 * and the original Id, or 0 for a new inspector. The caller reads Inspector after DialogResult is
 * true.
 */
namespace SteelPipeWeighingSystemWpf.Windows
{
    using System;
    using System.Text;
    using System.Windows;
    using System.Windows.Controls;
    using SteelPipeWeighingSystemWpf;
    using SteelPipeWeighingSystem.Models;

    public partial class InspectorEditWindow : Window
    {
        public SteelPipeWeighingSystem.Models.InspectorInfo Inspector { get; private set; }

        public InspectorEditWindow(SteelPipeWeighingSystem.Models.InspectorInfo inspector)
        {
            this.Inspector = inspector;
            this.InitializeComponent();
            // A null inspector selects the add title; any other value selects the edit title and
            // prefills the name.
            TitleBarControl.TitleText = inspector == null ? LanguageManager.Instance.GetString("Win_AddInspector") : LanguageManager.Instance.GetString("Win_EditInspector");
            if (inspector != null)
            {
                NameBox.Text = inspector.Name;
            }
        }

        private void Ok_Click(object sender, RoutedEventArgs e)
        {
            // A blank or whitespace-only name keeps the dialog open after the message, with no
            // result set.
            if (string.IsNullOrWhiteSpace(NameBox.Text))
            {
                System.Windows.MessageBox.Show(LanguageManager.Instance.GetString("Msg_InspectorNameReq"), LanguageManager.Instance.GetString("Common_Info"), System.Windows.MessageBoxButton.OK, System.Windows.MessageBoxImage.Information);
            }
            else
            {
                // A new object is built instead of changing the passed one, so the caller's
                // instance stays untouched. For example, editing Id 7 from "Li " gives Id 7 and
                // the name "Li".
                this.Inspector = new SteelPipeWeighingSystem.Models.InspectorInfo
                {
                    Id = this.Inspector?.Id ?? 0,
                    Name = NameBox.Text.Trim()
                };
                base.DialogResult = true;
                base.Close();
            }
        }

        private void Cancel_Click(object sender, RoutedEventArgs e)
        {
            // Cancel leaves Inspector as it was passed in.
            base.DialogResult = false;
            base.Close();
        }
    }
}
