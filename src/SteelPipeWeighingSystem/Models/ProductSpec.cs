/*
 * Bindable size specification of a product, linked to it by ProductId, with a setter that raises
 * PropertyChanged for each field. BuildDisplayText composes a label from Dn, Od, WallThickness and
 * Length. ToString uses the stored DisplayText when one is set and otherwise that built label.
 */
using System.ComponentModel;

namespace SteelPipeWeighingSystem.Models
{
    /// <summary>产品规格（如 1/4 × 11.11 × 25）</summary>
    public class ProductSpec : INotifyPropertyChanged
    {
        private int    _id;
        private int    _productId;
        private string _dn = string.Empty;
        private double _od;
        private double _wallThickness;
        private double _length;
        private int    _quantity;
        private string _displayText = string.Empty;

        public int    Id             { get => _id;            set { _id            = value; OnPropertyChanged(nameof(Id)); } }
        public int    ProductId      { get => _productId;     set { _productId     = value; OnPropertyChanged(nameof(ProductId)); } }
        public string Dn             { get => _dn;            set { _dn            = value; OnPropertyChanged(nameof(Dn)); } }
        public double Od             { get => _od;            set { _od            = value; OnPropertyChanged(nameof(Od)); } }
        public double WallThickness  { get => _wallThickness; set { _wallThickness = value; OnPropertyChanged(nameof(WallThickness)); } }
        public double Length         { get => _length;        set { _length        = value; OnPropertyChanged(nameof(Length)); } }
        public int    Quantity       { get => _quantity;      set { _quantity      = value; OnPropertyChanged(nameof(Quantity)); } }
        public string DisplayText    { get => _displayText;   set { _displayText   = value; OnPropertyChanged(nameof(DisplayText)); } }

        /// <summary>拼接规格显示文本</summary>
        public string BuildDisplayText()
        {
            // Both ASCII x and X become ×, so "1/4x11" turns into "1/4×11"; a null Dn is treated
            // as empty.
            var dn = (Dn ?? "").Trim().Replace('x', '×').Replace('X', '×');
            var sizeParts = new List<string>();
            if (dn.Length > 0) sizeParts.Add(dn);
            // OD is added only when Dn has no ×, since a Dn such as "1/4×11.11" already carries
            // its sizes; zero or negative values are left out.
            if (Od > 0 && !dn.Contains('×')) sizeParts.Add("OD" + FormatD(Od));

            var wallLengthParts = new List<string>();
            if (WallThickness > 0) wallLengthParts.Add(FormatD(WallThickness));
            if (Length > 0) wallLengthParts.Add(FormatD(Length) + "mm");

            // Example: Dn "DN50", Od 60.3, WallThickness 3.5 and Length 6000 give
            // "DN50/OD60.3×3.5×6000mm". With no size parts and only a wall thickness of 2, the
            // result is "×2".
            var body = string.Join("/", sizeParts);
            if (wallLengthParts.Count > 0)
                body = body + "×" + string.Join("×", wallLengthParts);

            return body;
        }

        /// <summary>
        /// Whole numbers print without decimals and others with up to two, e.g. 25 gives "25" and
        /// 11.111 gives "11.11". The current culture's decimal separator is used.
        /// </summary>
        private static string FormatD(double d) => d == Math.Floor(d) ? d.ToString("0") : d.ToString("0.##");

        /// <summary>
        /// A DisplayText that is only whitespace counts as unset.
        /// </summary>
        public override string ToString() => string.IsNullOrWhiteSpace(DisplayText) ? BuildDisplayText() : DisplayText;

        public event PropertyChangedEventHandler? PropertyChanged;
        protected void OnPropertyChanged(string name) => PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(name));
    }
}
