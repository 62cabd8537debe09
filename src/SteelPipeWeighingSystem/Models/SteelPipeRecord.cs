/*
 * Bindable record for one weighed steel-pipe item. It holds the product's identity, batch and
 * serial numbers, quantity, and weight with its unit. It also carries production details, the
 * scale number, QR and barcode text, a remark and a printed flag. Setters raise PropertyChanged
 * with the property's name so a bound grid or form can refresh that field.
 */
using System.ComponentModel;

namespace SteelPipeWeighingSystem.Models
{
    public class SteelPipeRecord : INotifyPropertyChanged
    {
        private int _id;
        private string _productName = string.Empty;
        private string _specification = string.Empty;
        private string _steelGrade = string.Empty;
        private string _batchNo = string.Empty;
        private string _serialNo = string.Empty;
        private int _quantity;
        /// <summary>
        /// Weight is decimal, so a value like 12.35 keeps its exact decimal digits instead of
        /// picking up binary rounding.
        /// </summary>
        private decimal _weight;
        /// <summary>
        /// Unit is stored apart from Weight and defaults to "kg"; nothing here converts Weight when
        /// Unit changes.
        /// </summary>
        private string _unit = "kg";
        /// <summary>
        /// Both dates default to DateTime.Now in local time, so a new record is stamped with the
        /// moment the object was constructed unless a caller overwrites it.
        /// </summary>
        private DateTime _productionDate = DateTime.Now;
        private string _team = string.Empty;
        private string _inspector = string.Empty;
        private string _scaleNo = string.Empty;
        private string _execStandard = string.Empty;
        private string _qrCode = string.Empty;
        private string _barcode = string.Empty;
        private DateTime _createTime = DateTime.Now;
        private string _remark = string.Empty;
        /// <summary>
        /// A new record starts as not printed.
        /// </summary>
        private bool _isPrinted;
        private int _productId;

        public int Id { get => _id; set { _id = value; OnPropertyChanged(nameof(Id)); } }
        public int ProductId { get => _productId; set => _productId = value; }
        public string ProductName { get => _productName; set { _productName = value; OnPropertyChanged(nameof(ProductName)); } }
        public string Specification { get => _specification; set { _specification = value; OnPropertyChanged(nameof(Specification)); } }
        public string SteelGrade { get => _steelGrade; set { _steelGrade = value; OnPropertyChanged(nameof(SteelGrade)); } }
        public string BatchNo { get => _batchNo; set { _batchNo = value; OnPropertyChanged(nameof(BatchNo)); } }
        public string SerialNo { get => _serialNo; set { _serialNo = value; OnPropertyChanged(nameof(SerialNo)); } }
        public int Quantity { get => _quantity; set { _quantity = value; OnPropertyChanged(nameof(Quantity)); } }
        public decimal Weight { get => _weight; set { _weight = value; OnPropertyChanged(nameof(Weight)); } }
        public string Unit { get => _unit; set { _unit = value; OnPropertyChanged(nameof(Unit)); } }
        public DateTime ProductionDate { get => _productionDate; set { _productionDate = value; OnPropertyChanged(nameof(ProductionDate)); } }
        public string Team { get => _team; set { _team = value; OnPropertyChanged(nameof(Team)); } }
        public string Inspector { get => _inspector; set { _inspector = value; OnPropertyChanged(nameof(Inspector)); } }
        public string ScaleNo { get => _scaleNo; set { _scaleNo = value; OnPropertyChanged(nameof(ScaleNo)); } }
        public string ExecStandard { get => _execStandard; set { _execStandard = value; OnPropertyChanged(nameof(ExecStandard)); } }
        public string QrCode { get => _qrCode; set { _qrCode = value; OnPropertyChanged(nameof(QrCode)); } }
        public string Barcode { get => _barcode; set { _barcode = value; OnPropertyChanged(nameof(Barcode)); } }
        public DateTime CreateTime { get => _createTime; set { _createTime = value; OnPropertyChanged(nameof(CreateTime)); } }
        public string Remark { get => _remark; set { _remark = value; OnPropertyChanged(nameof(Remark)); } }
        public bool IsPrinted { get => _isPrinted; set { _isPrinted = value; OnPropertyChanged(nameof(IsPrinted)); } }

        public event PropertyChangedEventHandler? PropertyChanged;
        /// <summary>
        /// The name comes from nameof in each setter, which keeps the notified names in step when a
        /// property is renamed.
        /// </summary>
        protected void OnPropertyChanged(string name) => PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(name));
    }
}
