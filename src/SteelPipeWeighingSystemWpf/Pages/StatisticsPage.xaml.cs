/*
 * Shows weight statistics grouped by team, day, product or specification for a chosen date range,
 * and exports them to CSV. LoadData resolves the range from the toggle buttons or the date pickers
 * and fetches grouped rows through the database helper. It then fills the summary totals, a bar
 * chart of weight shares, and the grid. The fetched rows stay in _stats, so the grid, the chart
 * percentages and a later export all use the same list until the next load.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using System.Windows;
using System.Windows.Controls;
using Microsoft.Win32;
using SteelPipeWeighingSystem.Data;
using SteelPipeWeighingSystem.Models;

namespace SteelPipeWeighingSystemWpf.Pages;

/// <summary>
/// 称重统计页
/// </summary>
public partial class StatisticsPage : UserControl
{
    private readonly DatabaseHelper _db;
    /// <summary>
    /// Holds the rows from the last successful query; OnExport writes exactly these rows and
    /// refuses when the list is empty.
    /// </summary>
    private List<GroupStat> _stats = new();

    public StatisticsPage(DatabaseHelper db)
    {
        _db = db;
        InitializeComponent();
        // The controls get their defaults before the first LoadData, because GetDateRange and
        // GroupBy read them.
        _groupCombo.SelectedIndex = 0;
        _pickerFrom.SelectedDate = DateTime.Today;
        _pickerTo.SelectedDate = DateTime.Today;
        LoadData();
    }

    public void Reload() => LoadData();

    private (DateTime? From, DateTime? To) GetDateRange()
    {
        var today = DateTime.Today;
        // Each preset gives inclusive calendar dates; for example, "this month" on the 15th gives
        // the 1st through today.
        if (_btnThisMonth.IsChecked == true) return (new DateTime(today.Year, today.Month, 1), today);
        if (_btnLastMonth.IsChecked == true)
        {
            // Today is 15 March, so first is 1 February, and one month later minus a day is 28 or
            // 29 February.
            var first = new DateTime(today.Year, today.Month, 1).AddMonths(-1);
            return (first, first.AddMonths(1).AddDays(-1));
        }
        // Six days back plus today makes seven days.
        if (_btnLast7.IsChecked == true) return (today.AddDays(-6), today);
        if (_btnLast30.IsChecked == true) return (today.AddDays(-29), today);
        if (_btnCustom.IsChecked == true)
        {
            var a = _pickerFrom.SelectedDate ?? today;
            var b = _pickerTo.SelectedDate ?? today;
            // A reversed custom range is swapped instead of rejected.
            return a <= b ? (a, b) : (b, a);
        }
        // If no range button is checked, the range falls back to today only.
        return (today, today);
    }

    /// <summary>
    /// Returns the grouping key for GetGroupStatistics; index 0 and any unexpected index both mean
    /// Team. OnExport repeats this index mapping for its header, so the two must change together.
    /// </summary>
    private string GroupBy()
    {
        return _groupCombo.SelectedIndex switch
        {
            1 => "Day",
            2 => "ProductName",
            3 => "Specification",
            _ => "Team"
        };
    }

    private void OnRangeClick(object sender, RoutedEventArgs e)
    {
        // This handler can run while InitializeComponent is still building the page, before the
        // pickers exist.
        if (_pickerFrom == null || _pickerTo == null) return;
        var on = _btnCustom.IsChecked == true;
        _pickerFrom.IsEnabled = on;
        _pickerTo.IsEnabled = on;
    }

    private void OnQueryClick(object sender, RoutedEventArgs e) => LoadData();

    /// <summary>
    /// Any failure here, including the query, is shown in a message box, and the controls keep
    /// whatever they showed before.
    /// </summary>
    private void LoadData()
    {
        try
        {
            var (from, to) = GetDateRange();
            _stats = _db.GetGroupStatistics(GroupBy(), from, to);

            int totalCount = 0, totalQty = 0;
            decimal totalWeight = 0, maxW = 0;
            bool any = false;
            foreach (var s in _stats)
            {
                totalCount += s.RecordCount;
                totalQty += s.TotalQuantity;
                totalWeight += s.TotalWeight;
                // The first group always sets maxW, so the running maximum does not depend on the
                // zero start value.
                if (!any || s.MaxWeight > maxW) maxW = s.MaxWeight;
                any = true;
            }

            // The average is per record across all groups, not an average of the group averages;
            // for example, 10 records at 500 kg total give 50 kg.
            var avgSingle = totalCount > 0 ? totalWeight / totalCount : 0;
            var minW = any ? _stats.Min(x => x.MinWeight) : 0;

            _txtTotalRecords.Text = totalCount.ToString("N0");
            _txtTotalWeight.Text = totalWeight.ToString("N2") + " kg";
            _txtAvgWeight.Text = avgSingle.ToString("N2") + " kg";
            _txtMaxWeight.Text = maxW.ToString("N2") + " kg";
            _txtMinWeight.Text = minW.ToString("N2") + " kg";

            // 重量占比图：取前 12 项，其余合并为"其他"
            const int TopN = 12;
            var chartItems = _stats.Take(TopN).ToList();
            if (_stats.Count > TopN)
            {
                var rest = _stats.Skip(TopN).ToList();
                // The extra "other" item combines the groups past the first twelve, so the chart
                // items together still cover the whole weight.
                chartItems.Add(new GroupStat
                {
                    GroupName = LanguageManager.Instance.GetString("Stats_Other"),
                    RecordCount = rest.Sum(x => x.RecordCount),
                    TotalWeight = rest.Sum(x => x.TotalWeight),
                    TotalQuantity = rest.Sum(x => x.TotalQuantity)
                });
                var r = chartItems.Last();
                r.AvgWeight = r.RecordCount > 0 ? r.TotalWeight / r.RecordCount : 0;
                r.MaxWeight = rest.Max(x => x.MaxWeight);
                r.MinWeight = rest.Min(x => x.MinWeight);
            }

            var palette = new[] { "#2563EB", "#0891B2", "#16A34A", "#EA580C", "#7C3AED", "#DB2777", "#CA8A04", "#059669", "#4F46E5", "#DC2626", "#0D9488", "#9333EA" };
            decimal sumW = 0;
            // Because of that combined item, sumW equals the total weight of every group.
            foreach (var it in chartItems) sumW += it.TotalWeight;

            if (sumW > 0)
                foreach (var it in chartItems.Union(_stats))
                    it.Percent = (double)(it.TotalWeight / sumW);

            double maxPercent = 0;
            foreach (var it in chartItems)
                if (it.Percent > maxPercent) maxPercent = it.Percent;

            for (int i = 0; i < chartItems.Count; i++)
            {
                // Colours repeat after the twelve palette entries, so the combined thirteenth item
                // gets the first colour again.
                chartItems[i].BarColor = palette[i % palette.Length];
                // Bars scale so the largest share has width 460, and any non-zero share gets at
                // least 4; for example, shares of 0.6 and 0.3 give 460 and 230.
                chartItems[i].BarWidth = maxPercent > 0
                    ? Math.Max(4, chartItems[i].Percent / maxPercent * 460)
                    : 0;
            }

            _spChart.ItemsSource = chartItems;
            _txtChartEmpty.Visibility = chartItems.Count == 0 ? Visibility.Visible : Visibility.Collapsed;

            // Percent was set above on every group in _stats as well as on the merged chart item, so
            // the grid and the CSV show it for groups past the first TopN too.
            _grid.ItemsSource = _stats;
            _txtGridEmpty.Visibility = _stats.Count == 0 ? Visibility.Visible : Visibility.Collapsed;
        }
        catch (Exception ex)
        {
            MessageBox.Show(ex.Message, LanguageManager.Instance.GetString("Common_Error"), MessageBoxButton.OK, MessageBoxImage.Error);
        }
    }

    private void OnExport(object sender, RoutedEventArgs e)
    {
        if (_stats.Count == 0)
        {
            MessageBox.Show(
                LanguageManager.Instance.GetString("Stats_Empty"),
                LanguageManager.Instance.GetString("Common_Info"),
                MessageBoxButton.OK,
                MessageBoxImage.Information);
            return;
        }

        var dlg = new SaveFileDialog
        {
            Filter = "CSV 文件 (*.csv)|*.csv",
            FileName = $"称重统计_{DateTime.Now:yyyyMMdd_HHmmss}.csv",
            DefaultExt = ".csv"
        };
        if (dlg.ShowDialog() != true) return;

        try
        {
            var title = _groupCombo.SelectedIndex switch
            {
                1 => LanguageManager.Instance.GetString("Stats_ByDay"),
                2 => LanguageManager.Instance.GetString("Stats_ByProduct"),
                3 => LanguageManager.Instance.GetString("Stats_BySpec"),
                _ => LanguageManager.Instance.GetString("Stats_ByTeam")
            };
            var sb = new StringBuilder();
            sb.AppendLine(string.Join(",",
                Csv(title),
                Csv(LanguageManager.Instance.GetString("Stats_RecordCount")),
                Csv(LanguageManager.Instance.GetString("Stats_TotalWeight")),
                Csv(LanguageManager.Instance.GetString("Stats_AvgWeight")),
                Csv(LanguageManager.Instance.GetString("Stats_MaxWeight")),
                Csv(LanguageManager.Instance.GetString("Stats_MinWeight")),
                Csv(LanguageManager.Instance.GetString("Stats_TotalQty")),
                Csv(LanguageManager.Instance.GetString("Stats_Percent"))));
            foreach (var s in _stats)
            {
                // The group name goes through Csv, while numbers use the invariant culture, so the
                // decimal separator is always a point and never clashes with the comma delimiter.
                sb.AppendLine(string.Join(",",
                    Csv(s.GroupName),
                    s.RecordCount.ToString(CultureInfo.InvariantCulture),
                    s.TotalWeight.ToString("0.00", CultureInfo.InvariantCulture),
                    s.AvgWeight.ToString("0.00", CultureInfo.InvariantCulture),
                    s.MaxWeight.ToString("0.00", CultureInfo.InvariantCulture),
                    s.MinWeight.ToString("0.00", CultureInfo.InvariantCulture),
                    s.TotalQuantity.ToString(CultureInfo.InvariantCulture),
                    s.PercentText));
            }
            // Encoding.UTF8 writes a byte-order mark ahead of the text.
            File.WriteAllText(dlg.FileName, sb.ToString(), Encoding.UTF8);
            MessageBox.Show(
                LanguageManager.Instance.F("Fmt_Exported", _stats.Count, dlg.FileName),
                LanguageManager.Instance.GetString("Msg_ExportOk"),
                MessageBoxButton.OK,
                MessageBoxImage.Information);
        }
        catch (Exception ex)
        {
            MessageBox.Show(ex.Message, LanguageManager.Instance.GetString("Common_Error"), MessageBoxButton.OK, MessageBoxImage.Error);
        }
    }

    /// <summary>
    /// Doubles any embedded quotes and wraps the value in quotes, so a comma or quote inside a name
    /// stays in one field; for example, a"b becomes "a""b".
    /// </summary>
    private static string Csv(string s)
    {
        s = s.Replace("\"", "\"\"");
        return "\"" + s + "\"";
    }
}
