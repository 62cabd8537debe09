using System;
using System.Windows;
using System.Windows.Input;
using SteelPipeWeighingSystem.Data;
using SteelPipeWeighingSystem.Models;
using SteelPipeWeighingSystem.Services;

namespace SteelPipeWeighingSystemWpf.Windows
{
    /// <summary>某个产品的规格列表：新增 / 编辑 / 删除，直接写数据库</summary>
    public partial class ProductSpecsWindow : Window
    {
        private readonly DatabaseHelper _db;
        private readonly ProductInfo _product;

        public ProductSpecsWindow(DatabaseHelper db, ProductInfo product)
        {
            _db = db;
            _product = product;
            InitializeComponent();
            UxTitleBar.TitleText = LanguageManager.Instance.F("Fmt_SpecsTitle", product.ProductName);
            Reload();
        }

        private void Reload() => dgSpecs.ItemsSource = _db.GetSpecsByProduct(_product.Id);

        private ProductSpec? SelSpec() => dgSpecs.SelectedItem as ProductSpec;

        private void btnAdd_Click(object sender, RoutedEventArgs e)
        {
            var w = new ProductSpecEditWindow(null) { Owner = this };
            if (w.ShowDialog() == true && w.Spec != null)
            {
                // 新规格归属当前产品
                w.Spec.ProductId = _product.Id;
                _db.InsertSpec(w.Spec);
                LogService.Log("产品", $"新增规格: {_product.ProductName} {w.Spec.DisplayText}", "成功");
                Reload();
            }
        }

        private void btnEdit_Click(object sender, RoutedEventArgs e)
        {
            var sel = SelSpec();
            if (sel == null) { Warn(LanguageManager.Instance.GetString("Msg_SelectSpec")); return; }
            var w = new ProductSpecEditWindow(sel) { Owner = this };
            if (w.ShowDialog() == true && w.Spec != null)
            {
                _db.UpdateSpec(w.Spec);
                LogService.Log("产品", $"修改规格: {_product.ProductName} {w.Spec.DisplayText}", "成功");
                Reload();
            }
        }

        private void btnDel_Click(object sender, RoutedEventArgs e)
        {
            var sel = SelSpec();
            if (sel == null) { Warn(LanguageManager.Instance.GetString("Msg_SelectSpec")); return; }
            if (MessageBox.Show(LanguageManager.Instance.F("Fmt_DelSpecConfirm", sel.DisplayText), LanguageManager.Instance.GetString("Msg_DeleteConfirm"), MessageBoxButton.YesNo, MessageBoxImage.Question) != MessageBoxResult.Yes) return;
            _db.DeleteSpec(sel.Id);
            LogService.Log("产品", $"删除规格: {_product.ProductName} {sel.DisplayText}", "成功");
            Reload();
        }

        private void dgSpecs_DoubleClick(object sender, MouseButtonEventArgs e) => btnEdit_Click(sender, e);

        private void btnClose_Click(object sender, RoutedEventArgs e) => Close();

        private static void Warn(string m) => MessageBox.Show(m, LanguageManager.Instance.GetString("Common_Info"), MessageBoxButton.OK, MessageBoxImage.Information);
    }
}
