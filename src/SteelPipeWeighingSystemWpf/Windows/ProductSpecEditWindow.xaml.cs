/*
 * Edits or creates one product specification and keeps a display-name box in step with the DN,
 * outer diameter, wall thickness, length and quantity boxes. A change in any of those boxes
 * rebuilds a spec from the current text and regenerates the display text, which overwrites a
 * manual edit of the display box. On OK a spec must carry at least a DN, diameter, thickness or
 * length; it is then stored in Spec and the dialog returns true.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using SteelPipeWeighingSystem.Models;

namespace SteelPipeWeighingSystemWpf.Windows
{
    /// <summary>编辑/新建单条产品规格</summary>
    public partial class ProductSpecEditWindow : Window
    {
        public ProductSpec Spec { get; private set; }

        public ProductSpecEditWindow(ProductSpec spec)
        {
            Spec = spec;
            InitializeComponent();
            UxTitleBar.TitleText = spec == null ? LanguageManager.Instance.GetString("Win_AddSpec") : LanguageManager.Instance.GetString("Win_EditSpec");

            if (spec != null)
            {
                UxDn.Text = spec.Dn;
                // Values of zero or less show as empty boxes; "0.##" drops trailing zeros, so 10
                // shows as 10 and 12.5 as 12.5.
                UxOd.Text = spec.Od > 0 ? spec.Od.ToString("0.##") : "";
                UxThick.Text = spec.WallThickness > 0 ? spec.WallThickness.ToString("0.##") : "";
                UxLen.Text = spec.Length > 0 ? spec.Length.ToString("0.##") : "";
                UxQty.Text = spec.Quantity > 0 ? spec.Quantity.ToString() : "";
            }

            // 先按当前各字段生成显示文本
            RecalcDisplayText();
            // 只有编辑现有项时才用现成的显示文本；新增时强制自动生成
            if (spec != null && !string.IsNullOrWhiteSpace(spec.DisplayText))
                UxDisplayName.Text = spec.DisplayText;
        }

        private void AutoFill_TextChanged(object sender, TextChangedEventArgs e)
        {
            // 显示文本框自身的变化（手动编辑或载入现成文本）不触发重算
            if (sender == UxDisplayName) return;
            // Any edit to a source field overwrites the display box, so a custom display name
            // lasts only until the next field change.
            RecalcDisplayText();
        }

        private void RecalcDisplayText()
        {
            var s = BuildCurrentSpec();
            UxDisplayName.Text = s.BuildDisplayText();
        }

        private ProductSpec BuildCurrentSpec()
        {
            return new ProductSpec
            {
                Id = Spec?.Id ?? 0,
                ProductId = Spec?.ProductId ?? 0,
                Dn = UxDn.Text.Trim(),
                Od = ParseD(UxOd.Text),
                WallThickness = ParseD(UxThick.Text),
                Length = ParseD(UxLen.Text),
                Quantity = ParseI(UxQty.Text)
            };
        }

        /// <summary>
        /// Empty or unparseable quantity text becomes 0, which the constructor would show as an
        /// empty box.
        /// </summary>
        private static int ParseI(string s) => int.TryParse(s.Trim(), out var v) ? v : 0;
        private static double ParseD(string s)
        {
            // Invariant culture is tried first, so 12.5 parses as twelve and a half even on a
            // comma-decimal system; only if that fails is the user's culture tried, and text that
            // neither accepts gives 0.
            if (double.TryParse(s.Trim(),
                System.Globalization.NumberStyles.Float,
                System.Globalization.CultureInfo.InvariantCulture, out var v))
                return v;
            // 回退为当前文化解析（用户区域设置）
            return double.TryParse(s.Trim(), out v) ? v : 0;
        }

        private void UxOk_Click(object sender, RoutedEventArgs e)
        {
            var s = BuildCurrentSpec();
            // Quantity alone is not enough: the spec is refused when DN is blank and diameter,
            // thickness and length are all zero or less.
            if (s.Od <= 0 && s.WallThickness <= 0 && s.Length <= 0 && string.IsNullOrWhiteSpace(s.Dn))
            {
                MessageBox.Show(LanguageManager.Instance.GetString("Msg_SpecMin"),
                    LanguageManager.Instance.GetString("Common_Info"), MessageBoxButton.OK, MessageBoxImage.Information);
                return;
            }
            // A blank display box falls back to the generated text; otherwise the user's text is
            // kept, trimmed.
            s.DisplayText = string.IsNullOrWhiteSpace(UxDisplayName.Text) ? s.BuildDisplayText() : UxDisplayName.Text.Trim();
            Spec = s;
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
