using System;
using System.Linq;
using System.Windows;
using SteelPipeWeighingSystem.Data;
using SteelPipeWeighingSystem.Models;
using SteelPipeWeighingSystem.Services;

namespace SteelPipeWeighingSystemWpf.Windows
{
    /// <summary>新增/编辑单条称重记录</summary>
    public partial class RecordEditWindow : Window
    {
        private readonly SystemSettings _settings;
        private readonly DatabaseHelper _db;

        public SteelPipeRecord? Record { get; private set; }

        /// <summary>record 为 null 时为新增。</summary>
        public RecordEditWindow(SteelPipeRecord? record, SystemSettings settings, DatabaseHelper db)
        {
            Record = record;
            _settings = settings;
            _db = db;
            InitializeComponent();
            UxTitleBar.TitleText = record == null ? LanguageManager.Instance.GetString("Win_AddRecord") : LanguageManager.Instance.GetString("Win_EditRecord");
            var products = db.GetAllProducts();
            UxProduct.ItemsSource = products;

            if (record != null)
            {
                // 同名产品在列表中则选中（带出产品 Id），否则只填文字
                UxProduct.SelectedItem = products.FirstOrDefault(p => p.ProductName == record.ProductName);
                UxProduct.Text = record.ProductName;
                UxSpec.Text = record.Specification;
                UxGrade.Text = record.SteelGrade;
                UxBatch.Text = record.BatchNo;
                UxSerial.Text = record.SerialNo;
                UxQty.Text = record.Quantity.ToString();
                UxWeight.Text = record.Weight.ToString();
                UxUnit.Text = record.Unit;
                UxDate.SelectedDate = record.ProductionDate;
                UxTeam.Text = record.Team;
                UxInspector.Text = record.Inspector;
                UxStd.Text = record.ExecStandard;
                UxRemark.Text = record.Remark;
            }
            else
            {
                // 新记录：按设置的格式取批次号与流水号
                UxBatch.Text = CodeGeneratorService.GenerateBatchNo(db, settings.BatchNoFormat);
                UxSerial.Text = CodeGeneratorService.GenerateSerialNo(db, settings.SerialNoFormat);
                UxQty.Text = "1";
                UxWeight.Text = "0";
                UxUnit.Text = "kg";
                UxDate.SelectedDate = DateTime.Today;
            }
        }

        private void UxOk_Click(object sender, RoutedEventArgs e)
        {
            if (string.IsNullOrWhiteSpace(UxProduct.Text))
            {
                MessageBox.Show(LanguageManager.Instance.GetString("Msg_ProductNameReq"), LanguageManager.Instance.GetString("Common_Info"), MessageBoxButton.OK, MessageBoxImage.Information);
                return;
            }
            // 新对象，保留原记录的 Id、秤号、创建时间与打印状态；新增时 Id 为 0。
            // 数量不能解析或小于 1 时按 1，重量不能解析时按 0。
            int qty = int.TryParse(UxQty.Text.Trim(), out var q) ? q : 0;
            var r = new SteelPipeRecord
            {
                Id = Record?.Id ?? 0,
                ProductId = (UxProduct.SelectedItem as ProductInfo)?.Id ?? 0,
                ProductName = UxProduct.Text.Trim(),
                Specification = UxSpec.Text.Trim(),
                SteelGrade = UxGrade.Text.Trim(),
                BatchNo = UxBatch.Text.Trim(),
                SerialNo = UxSerial.Text.Trim(),
                Quantity = qty < 1 ? 1 : qty,
                Weight = decimal.TryParse(UxWeight.Text.Trim(), out var w) ? w : 0m,
                Unit = string.IsNullOrWhiteSpace(UxUnit.Text) ? "kg" : UxUnit.Text.Trim(),
                ProductionDate = UxDate.SelectedDate ?? DateTime.Today,
                Team = UxTeam.Text.Trim(),
                Inspector = UxInspector.Text.Trim(),
                ScaleNo = Record?.ScaleNo ?? "",
                ExecStandard = UxStd.Text.Trim(),
                Remark = UxRemark.Text.Trim(),
                CreateTime = Record?.CreateTime ?? DateTime.Now,
                IsPrinted = Record?.IsPrinted ?? false
            };
            if (string.IsNullOrEmpty(r.SerialNo))
                r.SerialNo = CodeGeneratorService.GenerateSerialNo(_db, _settings.SerialNoFormat);
            if (string.IsNullOrEmpty(r.BatchNo))
                r.BatchNo = CodeGeneratorService.GenerateBatchNo(_db, _settings.BatchNoFormat);
            // 二维码与条码内容最后由完整记录生成（与称重页相同）
            r.QrCode = CodeGeneratorService.GenerateQrCode(_settings, r, App.QrLangCode());
            r.Barcode = CodeGeneratorService.GenerateBarcode(_settings, r);
            Record = r;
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
