/*
 * Describes one element placed on a label: its kind, its fixed text or data key, and its position
 * and size in millimetres. It also holds font, colours, stroke and fill. Colours are stored as
 * packed ARGB integers rather than Color values, and the two helpers build GDI+ drawing objects
 * from the stored font and text colour.
 */
using System;
using System.Drawing;
using System.Drawing.Imaging;

namespace SteelPipeWeighingSystem.Models
{
    [Serializable]
    public class LabelField
    {
        // ---- 基础 ----
        public string Name { get; set; } = string.Empty;
        public string Label { get; set; } = string.Empty;          // 前缀标签如 "制造商:"
        public LabelFieldType FieldType { get; set; } = LabelFieldType.StaticText;
        public string DataBinding { get; set; } = string.Empty;
        public string Text { get; set; } = string.Empty;    // StaticText 内容

        // ---- 位置（mm）----
        public float X { get; set; } = 0;
        public float Y { get; set; } = 0;
        /// <summary>
        /// Defaults give a 40 × 8 mm box at the label origin.
        /// </summary>
        public float Width { get; set; } = 40;
        public float Height { get; set; } = 8;

        // ---- 尺寸智能 ----
        public bool WidthAuto { get; set; } = false;
        public bool HeightAuto { get; set; } = false;

        // ---- 字体 ----
        public string FontName { get; set; } = "宋体";
        public float FontSize { get; set; } = 9;
        public bool Bold { get; set; } = false;
        public int Alignment { get; set; } = 0; // 0=Left 1=Center 2=Right

        // ---- 文字颜色 ----
        public int TextColor { get; set; } = Color.Black.ToArgb();

        // ---- 显示 ----
        public bool ShowLabel { get; set; } = true;
        public float LabelSpacing { get; set; } = 0; // mm

        // ---- 图片 ----
        public string ImagePath { get; set; } = string.Empty;
        public string ImageData { get; set; } = string.Empty;

        // ---- 可见性 ----
        public bool Visible { get; set; } = true;

        // ---- 旋转 ----
        public float Rotation { get; set; } = 0;

        // ---- 预印标记 ----
        public bool IsPreprinted { get; set; } = false;

        // ---- 边线/背景 ----
        public float StrokeWidth { get; set; } = 0;
        public int StrokeDash { get; set; } = 0;
        public int StrokeColor { get; set; } = Color.Black.ToArgb();
        public bool Filled { get; set; } = false;
        public int FillColor { get; set; } = Color.White.ToArgb();
        public bool BackTransparent { get; set; } = true;      // 背景透明
        public int BackColor { get; set; } = Color.White.ToArgb(); // 背景颜色

        /// <summary>
        /// Size is read in points, not millimetres like the layout fields; each call returns a new
        /// Font that the caller must dispose.
        /// </summary>
        public Font GetFont()
        {
            FontStyle style = Bold ? FontStyle.Bold : FontStyle.Regular;
            return new Font(FontName, FontSize, style, GraphicsUnit.Point);
        }

        /// <summary>
        /// Returns a new SolidBrush in TextColor on each call, which the caller owns and must
        /// dispose.
        /// </summary>
        public Brush GetBrush()
        {
            return new SolidBrush(Color.FromArgb(TextColor));
        }
    }
}
