/*
 * Lists the kinds a LabelField can take; a new LabelField starts as StaticText.
 */
namespace SteelPipeWeighingSystem.Models
{
    /// <summary>
    /// 标签字段类型
    /// </summary>
    public enum LabelFieldType
    {
        DataField,
        StaticText,
        EditableText,
        DataTable,
        Barcode,
        QrCode,
        Line,
        Image,
        Rectangle,
        Ellipse
    }
}
