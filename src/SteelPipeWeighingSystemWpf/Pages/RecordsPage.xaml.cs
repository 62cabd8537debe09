/*
 * Lists weighing records filtered by product, batch and date range, and lets the user add, edit,
 * delete, preview, print and export them. LoadData queries up to 200000 rows into _records, binds
 * them to the grid and fills the count and statistics lines. Every data-changing handler ends with
 * LoadData, so the grid and totals always show the database state after the change. Preview and
 * print render the selected record through PrintService using the current template, which
 * ApplyTemplate can replace. Export writes _records, which is the result of the last load and not
 * whatever the filter boxes hold now.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using Microsoft.Win32;
using SteelPipeWeighingSystem.Data;
using SteelPipeWeighingSystem.Models;
using SteelPipeWeighingSystem.Services;
using SteelPipeWeighingSystemWpf.Windows;

namespace SteelPipeWeighingSystemWpf.Pages
{
    public partial class RecordsPage : UserControl
    {
        private readonly DatabaseHelper db;
        private readonly SystemSettings settings;
        private LabelTemplate template;
        /// <summary>
        /// Starts empty, so exporting before any load reports that there is nothing to export.
        /// </summary>
        private List<SteelPipeRecord> _records = new List<SteelPipeRecord>();

        public RecordsPage(DatabaseHelper db, SystemSettings settings, LabelTemplate template)
        {
            this.db = db; this.settings = settings; this.template = template;
            InitializeComponent();
            // The default range runs from one year ago to today; Reset and LoadData fall back to
            // the same range.
            dpFrom.SelectedDate = DateTime.Today.AddYears(-1);
            dpTo.SelectedDate = DateTime.Today;
        }
        /// <summary>
        /// Only swaps the template used by later preview and print calls, and nothing is reloaded.
        /// </summary>
        public void ApplyTemplate(LabelTemplate tpl) => template = tpl;
        /// <summary>
        /// The constructor does not query anything, so the owner must call Refresh to fill the
        /// grid.
        /// </summary>
        public void Refresh() => LoadData();

        private void LoadData()
        {
            var from = dpFrom.SelectedDate ?? DateTime.Today.AddYears(-1);
            var to = dpTo.SelectedDate ?? DateTime.Today;
            // Whitespace-only filter text is passed as null and other text is trimmed;
            // QueryRecords decides how a null filter is treated.
            _records = db.QueryRecords(
                string.IsNullOrWhiteSpace(txtProduct.Text) ? null : txtProduct.Text.Trim(),
                string.IsNullOrWhiteSpace(txtBatch.Text) ? null : txtBatch.Text.Trim(),
                from, to, limit: 200000);
            // Clearing ItemsSource first makes the grid drop its old binding, so it reads the list
            // again even if the same list instance comes back.
            dgRecords.ItemsSource = null;
            dgRecords.ItemsSource = _records;
            // A result that reaches limit is taken as cut off, so exactly 200000 rows shows the
            // limit message. Keep this number equal to limit above.
            txtCount.Text = _records.Count >= 200000 ? LanguageManager.Instance.GetString("Msg_QueryLimit") : LanguageManager.Instance.F("Fmt_RecordCount", _records.Count);
            // Statistics take only the date range, so with a batch filter the grid may show 5 rows
            // while the count and sum cover every record in the range.
            var (cnt, sum) = db.GetStatistics(from, to);
            txtStat.Text = LanguageManager.Instance.F("Fmt_Stats", cnt, sum);
        }
        private SteelPipeRecord SelRec() => dgRecords.SelectedItem as SteelPipeRecord;

        private void btnSearch_Click(object sender, RoutedEventArgs e) => LoadData();
        private void btnReset_Click(object sender, RoutedEventArgs e)
        {
            txtBatch.Clear(); txtProduct.Clear();
            dpFrom.SelectedDate = DateTime.Today.AddYears(-1); dpTo.SelectedDate = DateTime.Today;
            LoadData();
        }
        private void dgRecords_DoubleClick(object sender, MouseButtonEventArgs e) => btnEdit_Click(sender, e);

        private void btnAdd_Click(object sender, RoutedEventArgs e)
        {
            var w = new RecordEditWindow(null, settings, db) { Owner = Window.GetWindow(this) };
            if (w.ShowDialog() == true && w.Record != null)
            {
                int newId = db.InsertRecord(w.Record);
                // The new Id is copied onto the record so the log line can show it; the grid is
                // then rebuilt from the database anyway.
                w.Record.Id = newId;
                LogService.Log("称重", $"新增称重记录 ID:{newId} 批号:{w.Record.BatchNo}", "成功");
                LoadData();
            }
        }
        private void btnEdit_Click(object sender, RoutedEventArgs e)
        {
            var sel = SelRec();
            if (sel == null) { MessageBox.Show(LanguageManager.Instance.GetString("Msg_SelectRecord"), LanguageManager.Instance.GetString("Common_Info"), MessageBoxButton.OK, MessageBoxImage.Information); return; }
            var w = new RecordEditWindow(sel, settings, db) { Owner = Window.GetWindow(this) };
            if (w.ShowDialog() == true && w.Record != null)
            {
                db.UpdateRecord(w.Record);
                LogService.Log("称重", $"修改称重记录 ID:{sel.Id} 批号:{sel.BatchNo}", "成功");
                LoadData();
            }
        }
        private void btnDel_Click(object sender, RoutedEventArgs e)
        {
            var sel = SelRec();
            if (sel == null) { MessageBox.Show(LanguageManager.Instance.GetString("Msg_SelectRecord"), LanguageManager.Instance.GetString("Common_Info"), MessageBoxButton.OK, MessageBoxImage.Information); return; }
            var r = MessageBox.Show(LanguageManager.Instance.F("Fmt_DelRecordConfirm", sel.Id, sel.BatchNo), LanguageManager.Instance.GetString("Msg_DeleteConfirm"), MessageBoxButton.YesNo, MessageBoxImage.Question);
            if (r != MessageBoxResult.Yes) return;
            db.DeleteRecord(sel.Id);
            LogService.Log("删除", $"删除称重记录 ID:{sel.Id} 批号:{sel.BatchNo}", "成功");
            LoadData();
        }
        private void btnView_Click(object sender, RoutedEventArgs e)
        {
            var sel = SelRec();
            if (sel == null) { MessageBox.Show(LanguageManager.Instance.GetString("Msg_SelectRecord"), LanguageManager.Instance.GetString("Common_Info"), MessageBoxButton.OK, MessageBoxImage.Information); return; }
            try
            {
                var ps = new PrintService(template, sel, settings);
                // ShowDialog blocks until the preview closes, so the bitmap rendered at scale 4 is
                // disposed only after the user has seen it. An exception from building the service
                // or rendering is shown as a print error.
                using (var bmp = ps.RenderLabel(4f))
                {
                    var w = new LabelPreviewWindow(bmp) { Owner = Window.GetWindow(this) };
                    w.ShowDialog();
                }
            }
            catch (Exception ex)
            {
                MessageBox.Show(ex.Message, LanguageManager.Instance.GetString("Msg_PrintError"), MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }
        private void btnPrint_Click(object sender, RoutedEventArgs e)
        {
            var sel = SelRec();
            if (sel == null) { MessageBox.Show(LanguageManager.Instance.GetString("Msg_SelectRecord"), LanguageManager.Instance.GetString("Common_Info"), MessageBoxButton.OK, MessageBoxImage.Information); return; }
            var ps = new PrintService(template, sel, settings);
            // Print reports success as a bool. Only on true is IsPrinted set and saved with
            // UpdateRecord before the grid reloads; on false the record is left unchanged.
            bool ok = ps.Print(settings.PrintCopies);
            if (ok)
            {
                sel.IsPrinted = true;
                db.UpdateRecord(sel);
                LogService.Log("打印", $"打印标签 ID:{sel.Id} 份数:{settings.PrintCopies}", "成功");
                LoadData();
                MessageBox.Show(LanguageManager.Instance.GetString("Msg_LabelSent"), LanguageManager.Instance.GetString("Msg_PrintOk"), MessageBoxButton.OK, MessageBoxImage.Information);
            }
            else
            {
                MessageBox.Show(LanguageManager.Instance.GetString("Msg_PrintFail2"), LanguageManager.Instance.GetString("Msg_PrintError"), MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }
        private void btnExport_Click(object sender, RoutedEventArgs e)
        {
            if (_records.Count == 0) { MessageBox.Show(LanguageManager.Instance.GetString("Msg_NoExport"), LanguageManager.Instance.GetString("Common_Info"), MessageBoxButton.OK, MessageBoxImage.Information); return; }
            // The suggested file name comes from a localized format string applied to the current
            // time.
            var dlg = new SaveFileDialog { Filter = LanguageManager.Instance.GetString("Csv_Filter"), FileName = LanguageManager.Instance.F("Fmt_ExportFile", DateTime.Now) };
            if (dlg.ShowDialog() != true) return;
            try
            {
                // false overwrites any existing file, and Encoding.UTF8 makes StreamWriter write a
                // byte-order mark at the start.
                using (var sw = new StreamWriter(dlg.FileName, false, Encoding.UTF8))
                {
                    sw.WriteLine(LanguageManager.Instance.GetString("Csv_Header"));
                    foreach (var r in _records)
                    {
                        // The column order must match the localized Csv_Header. Text fields go
                        // through Esc, while Id, Quantity and Unit are written unescaped. Weight
                        // uses two decimals, so 12.345 becomes 12.35, and both dates use fixed
                        // patterns.
                        sw.WriteLine($"{r.Id}," +
                            $"{Esc(r.ProductName)},{Esc(r.Specification)},{Esc(r.SteelGrade)},{Esc(r.BatchNo)},{Esc(r.SerialNo)}," +
                            $"{r.Quantity},{r.Weight:F2},{r.Unit},{r.ProductionDate:yyyy-MM-dd}," +
                            $"{Esc(r.Team)},{Esc(r.Inspector)},{Esc(r.ExecStandard)},{Esc(r.QrCode)},{Esc(r.Barcode)}," +
                            $"{r.CreateTime:yyyy-MM-dd HH:mm:ss},{Esc(r.Remark)},{(r.IsPrinted ? LanguageManager.Instance.GetString("Common_Yes") : LanguageManager.Instance.GetString("Common_No"))}");
                    }
                    MessageBox.Show(LanguageManager.Instance.F("Fmt_Exported", _records.Count, dlg.FileName), LanguageManager.Instance.GetString("Msg_ExportOk"), MessageBoxButton.OK, MessageBoxImage.Information);
                }
            }
            catch (Exception ex)
            {
                // Any failure while creating or writing the file is reported with its message, and
                // the rows written so far stay in whatever was written.
                MessageBox.Show(LanguageManager.Instance.F("Fmt_ExportFail", ex.Message), LanguageManager.Instance.GetString("Common_Error"), MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }
        /// <summary>
        /// Applies CSV quoting. Null or empty gives an empty field. A value containing a comma, a
        /// double quote or a newline is wrapped in quotes with its inner quotes doubled, so a,"b"
        /// becomes "a,""b""". Any other value is returned unchanged.
        /// </summary>
        private static string Esc(string s)
        {
            if (string.IsNullOrEmpty(s)) return "";
            if (s.Contains(',') || s.Contains('"') || s.Contains('\n'))
                return "\"" + s.Replace("\"", "\"\"") + "\"";
            return s;
        }
    }
}
