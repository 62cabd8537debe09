/*
 * Holds one row of grouped history statistics: record count, weight totals, average and extremes,
 * quantity, and display values for a proportional bar. Nothing here computes them; the Sum fields
 * carry the totals used by the quality grouping.
 */
namespace SteelPipeWeighingSystem.Models
{
    /// <summary>历史记录分组统计条目</summary>
    public class GroupStat
    {
        public string GroupName { get; set; } = string.Empty;
        public int RecordCount { get; set; }
        public decimal TotalWeight { get; set; }
        public decimal AvgWeight { get; set; }
        public decimal MaxWeight { get; set; }
        public decimal MinWeight { get; set; }
        public int TotalQuantity { get; set; }

        // 百分比 (0~1)
        public double Percent { get; set; }
        /// <summary>
        /// Scales the 0–1 fraction to one decimal, e.g. Percent 0.2567 gives "25.7%".
        /// </summary>
        public string PercentText => (Percent * 100).ToString("0.0") + "%";

        // 图形化占比条宽度
        public double BarWidth { get; set; }

        // 颜色
        public string BarColor { get; set; } = "#2563EB";

        // ---- 按质量统计(编号+重量)专属字段 ----
        /// <summary>该质量记录在当前筛选范围内的总记录数</summary>
        public int SumRecordCount { get; set; }
        /// <summary>该质量记录在当前筛选范围内的总重量</summary>
        public decimal SumTotalWeight { get; set; }
        /// <summary>该质量记录在当前筛选范围内的总根数</summary>
        public int SumTotalQuantity { get; set; }
        /// <summary>该质量记录的平均单根重量</summary>
        public decimal SumAvgWeight { get; set; }
    }
}
