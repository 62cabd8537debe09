/*
 * Shows a modal dialog that adds a product when given null or edits the given one, prefilling the
 * four text boxes. On OK it requires a non-blank name, sets Product to a new instance with trimmed
 * values and the old Id (0 for a new product), and closes with DialogResult true. Cancel closes
 * with false and leaves Product unchanged.
 */
using System;
using System.Windows;
using SteelPipeWeighingSystem.Models;

namespace SteelPipeWeighingSystemWpf.Windows
{
    public partial class ProductEditWindow : Window
    {
        public ProductInfo Product { get; private set; }

        public ProductEditWindow(ProductInfo product)
        {
            Product = product;
            InitializeComponent();
            UxTitleBar.TitleText = product == null ? LanguageManager.Instance.GetString("Win_AddProduct") : LanguageManager.Instance.GetString("Win_EditProduct");
            if (product != null)
            {
                UxName.Text = product.ProductName;
                UxSpec.Text = product.Specification;
                UxGrade.Text = product.SteelGrade;
                UxStd.Text = product.ExecStandard;
            }
        }

        private void UxOk_Click(object sender, System.Windows.RoutedEventArgs e)
        {
            if (string.IsNullOrWhiteSpace(UxName.Text))
            {
                MessageBox.Show(LanguageManager.Instance.GetString("Msg_ProductNameReq"), LanguageManager.Instance.GetString("Common_Info"), MessageBoxButton.OK, MessageBoxImage.Information);
                return;
            }
            // A fresh object is built instead of changing the passed one, so the caller's instance
            // stays unchanged even when the dialog succeeds.
            Product = new ProductInfo
            {
                Id = Product?.Id ?? 0,
                ProductName = UxName.Text.Trim(),
                Specification = UxSpec.Text.Trim(),
                SteelGrade = UxGrade.Text.Trim(),
                ExecStandard = UxStd.Text.Trim()
            };
            DialogResult = true;
            Close();
        }

        private void UxCancel_Click(object sender, System.Windows.RoutedEventArgs e)
        {
            DialogResult = false;
            Close();
        }
    }
}
