using System.Windows.Controls;

namespace SteelPipeWeighingSystemWpf.Controls
{
    /// <summary>称重页的大号 LED 重量显示。</summary>
    public partial class LedDisplay : UserControl
    {
        public LedDisplay()
        {
            InitializeComponent();
        }

        public string Text
        {
            get => TxtValue.Text;
            set => TxtValue.Text = value;
        }
    }
}
