/*
 * Bindable inspector record. Each setter raises PropertyChanged even when the value is unchanged,
 * and ToString returns Name so list controls display it.
 */
using System.ComponentModel;

namespace SteelPipeWeighingSystem.Models
{
    /// <summary>检验员信息</summary>
    public class InspectorInfo : INotifyPropertyChanged
    {
        private int _id;
        public int Id
        {
            get { return _id; }
            set { _id = value; OnPropertyChanged("Id"); }
        }

        private string _name = string.Empty;
        public string Name
        {
            get { return _name; }
            set { _name = value; OnPropertyChanged("Name"); }
        }

        public override string ToString() { return Name; }

        public event PropertyChangedEventHandler PropertyChanged;
        protected void OnPropertyChanged(string name)
        {
            // Skipping the call when no handler is subscribed avoids a null reference.
            if (PropertyChanged != null)
                PropertyChanged(this, new PropertyChangedEventArgs(name));
        }
    }
}
