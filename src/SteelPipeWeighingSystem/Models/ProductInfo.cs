/*
 * Bindable model that ties a specification code to a product name, a steel grade and an execution
 * standard. Each property setter raises PropertyChanged so bound views refresh. ToString returns
 * ProductName, so list and combo-box items show the name.
 */
using System.ComponentModel;

namespace SteelPipeWeighingSystem.Models
{
    /// <summary>
    /// 规格编码 → 产品名称匹配模型
    /// </summary>
    public class ProductInfo : INotifyPropertyChanged
    {
        private int _id;
        private string _productName = string.Empty;
        private string _specification = string.Empty;
        private string _steelGrade = string.Empty;
        private string _execStandard = string.Empty;

        /// <summary>
        /// Setters notify even when the new value equals the old one, because there is no equality
        /// check.
        /// </summary>
        public int Id { get => _id; set { _id = value; OnPropertyChanged(nameof(Id)); } }
        public string ProductName { get => _productName; set { _productName = value; OnPropertyChanged(nameof(ProductName)); } }
        public string Specification { get => _specification; set { _specification = value; OnPropertyChanged(nameof(Specification)); } }
        public string SteelGrade { get => _steelGrade; set { _steelGrade = value; OnPropertyChanged(nameof(SteelGrade)); } }
        public string ExecStandard { get => _execStandard; set { _execStandard = value; OnPropertyChanged(nameof(ExecStandard)); } }

        /// <summary>
        /// A product with an empty name shows as a blank item.
        /// </summary>
        public override string ToString() => ProductName;
        public event PropertyChangedEventHandler? PropertyChanged;
        protected void OnPropertyChanged(string name) => PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(name));
    }
}
