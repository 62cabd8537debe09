/*
 * Defines a label as a page size, margins, background, border and an ordered list of LabelFields,
 * and builds the stock 100 × 58 mm certificate layout. CreateDefault stacks rows by advancing a
 * running y coordinate. Resizing one row only needs its own increment changed, and every later row
 * shifts with it.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace SteelPipeWeighingSystem.Models
{
    /// <summary>
    /// 标签模板 = 一张“标签”上所有字段的集合。
    /// </summary>
    [Serializable]
    public class LabelTemplate
    {
        public string Name { get; set; } = "默认模板";
        public float LabelWidth { get; set; } = 100;
        public float LabelHeight { get; set; } = 58;
        public float MarginLeft { get; set; } = 3;
        public float MarginTop { get; set; } = 3;
        public float MarginRight { get; set; } = 3;
        public float MarginBottom { get; set; } = 3;

        // ---- 背景色 ----
        public int BackColor { get; set; } = Color.White.ToArgb();

        // ---- 标签边线 ----
        public bool PrintBorder { get; set; } = true;
        public int BorderColor { get; set; } = Color.Red.ToArgb();
        public float BorderWidth { get; set; } = 0.5f;

        public bool OverlayMode { get; set; } = false;

        /// <summary>
        /// Starts empty rather than null, so fields can be added directly; list order is insertion
        /// order.
        /// </summary>
        public List<LabelField> Fields { get; set; } = new List<LabelField>();

        /// <summary>生成默认模板 — 100×58 mm</summary>
        public static LabelTemplate CreateDefault()
        {
            // Only BorderWidth differs from the property defaults here, set to 0.8.
            var t = new LabelTemplate
            {
                Name = "钢管合格证默认模板",
                LabelWidth = 100, LabelHeight = 58,
                BorderColor = Color.Red.ToArgb(), BorderWidth = 0.8f, PrintBorder = true,
            };

            // Logo + 标题 + 二维码
            t.Fields.Add(new LabelField { Name = "CompanyLogo", FieldType = LabelFieldType.Image, ImagePath = "Images\\logo.png",
                X = 3, Y = 2, Width = 22, Height = 8, ShowLabel = false });
            // Centred (Alignment 1) across x 28–75, filling the gap between the logo at 3–25 and
            // the QR code.
            t.Fields.Add(new LabelField { Name = "CompanyTitle", FieldType = LabelFieldType.StaticText, Text = "中国千万吨级钢管制造企业",
                X = 28, Y = 4, Width = 47, Height = 5, FontName = "黑体", FontSize = 10, Bold = true, Alignment = 1, ShowLabel = false });
            // The 17 mm square covers x 78–95 and y 2–19, so the text rows beside it stop at x 75.
            t.Fields.Add(new LabelField { Name = "QrCode", FieldType = LabelFieldType.QrCode, DataBinding = "QrCode",
                X = 78, Y = 2, Width = 17, Height = 17, ShowLabel = false });

            // 厂商信息
            float y = 11;
            // Rows start at y 11, below the logo, which ends at y 10; each row uses the current y,
            // and the increment after it sets the next row's top.
            t.Fields.Add(new LabelField { Name = "Manufacturer", FieldType = LabelFieldType.StaticText,
                Label = "制造商", Text = "示例钢管制造有限公司",
                X = 5, Y = y, Width = 70, Height = 3.5f, FontSize = 7, ShowLabel = true });
            // 4 mm steps leave 0.5 mm between the 3.5 mm rows: 11, 15, 19.
            y += 4;
            t.Fields.Add(new LabelField { Name = "SalesHotline", FieldType = LabelFieldType.StaticText,
                Label = "销售服务热线", Text = "400-000-0000",
                X = 5, Y = y, Width = 70, Height = 3.5f, FontSize = 7, ShowLabel = true });
            y += 4;
            // At y 19 this row begins where the QR code ends, so it can run 90 mm wide to x 95.
            t.Fields.Add(new LabelField { Name = "CompanyAddress", FieldType = LabelFieldType.StaticText,
                Label = "公司地址", Text = "示例市示例区工业园示例路1号",
                X = 5, Y = y, Width = 90, Height = 3.5f, FontSize = 7, ShowLabel = true });
            y += 4.5f;

            // Height 0 and width 94 give a horizontal rule from x 3 to 97, the label width less
            // both 3 mm side margins.
            t.Fields.Add(new LabelField { Name = "Divider1", FieldType = LabelFieldType.Line,
                X = 3, Y = y, Width = 94, Height = 0, ShowLabel = false });
            y += 1;

            // 产品信息
            t.Fields.Add(new LabelField { Name = "ProductName", FieldType = LabelFieldType.DataField,
                Label = "产品名称", DataBinding = "ProductName",
                X = 5, Y = y, Width = 55, Height = 5, FontSize = 9, Bold = true, ShowLabel = true });
            // The right column spans x 62–95, ending 5 mm from the edge to match the left column's
            // 5 mm inset.
            t.Fields.Add(new LabelField { Name = "ExecStandard", FieldType = LabelFieldType.DataField,
                Label = "执行标准", DataBinding = "ExecStandard",
                X = 62, Y = y, Width = 33, Height = 5, FontSize = 8, ShowLabel = true });
            // Row tops continue 24.5, 29.5, 34, 38.5, 43, as y advances by each row's height plus
            // 0 or 0.5 mm.
            y += 5;

            t.Fields.Add(new LabelField { Name = "Specification", FieldType = LabelFieldType.DataField,
                Label = "规格", DataBinding = "Specification",
                X = 5, Y = y, Width = 55, Height = 4, FontSize = 8, ShowLabel = true });
            t.Fields.Add(new LabelField { Name = "SteelGrade", FieldType = LabelFieldType.DataField,
                Label = "钢号", DataBinding = "SteelGrade",
                X = 62, Y = y, Width = 33, Height = 4, FontSize = 8, ShowLabel = true });
            y += 4.5f;

            t.Fields.Add(new LabelField { Name = "BatchNo", FieldType = LabelFieldType.DataField,
                Label = "批号", DataBinding = "BatchNo",
                X = 5, Y = y, Width = 55, Height = 4, FontSize = 8, ShowLabel = true });
            t.Fields.Add(new LabelField { Name = "SerialNo", FieldType = LabelFieldType.DataField,
                Label = "序列号", DataBinding = "SerialNo",
                X = 62, Y = y, Width = 33, Height = 4, FontSize = 8, ShowLabel = true });
            y += 4.5f;

            // Three columns share this row: x 5–23, 25–43 and 45–95.
            t.Fields.Add(new LabelField { Name = "Quantity", FieldType = LabelFieldType.DataField,
                Label = "数量/支", DataBinding = "Quantity",
                X = 5, Y = y, Width = 18, Height = 4, FontSize = 8, ShowLabel = true });
            t.Fields.Add(new LabelField { Name = "Weight", FieldType = LabelFieldType.DataField,
                Label = "重量", DataBinding = "Weight",
                X = 25, Y = y, Width = 18, Height = 4, FontSize = 8, ShowLabel = true });
            t.Fields.Add(new LabelField { Name = "ProductionDate", FieldType = LabelFieldType.DataField,
                Label = "生产日期", DataBinding = "ProductionDate",
                X = 45, Y = y, Width = 50, Height = 4, FontSize = 8, ShowLabel = true });
            y += 4.5f;

            t.Fields.Add(new LabelField { Name = "Team", FieldType = LabelFieldType.DataField,
                Label = "班组", DataBinding = "Team",
                X = 5, Y = y, Width = 20, Height = 4, FontSize = 8, ShowLabel = true });
            t.Fields.Add(new LabelField { Name = "Inspector", FieldType = LabelFieldType.DataField,
                Label = "检验员", DataBinding = "Inspector",
                X = 28, Y = y, Width = 30, Height = 4, FontSize = 8, ShowLabel = true });
            // y reaches 48 for the second divider, then 49 for the barcode.
            y += 5;

            t.Fields.Add(new LabelField { Name = "Divider2", FieldType = LabelFieldType.Line,
                X = 3, Y = y, Width = 94, Height = 0, ShowLabel = false });
            y += 1;

            // A 60 mm barcode at x 20 is centred on the 100 mm width, and its bottom lands at y
            // 56, 2 mm above the label edge.
            t.Fields.Add(new LabelField { Name = "Barcode", FieldType = LabelFieldType.Barcode, DataBinding = "Barcode",
                X = 20, Y = y, Width = 60, Height = 7, ShowLabel = false });

            return t;
        }
    }
}
