/*
 * Bindable team account record holding an id, team name, inspector, login name, password and admin
 * flag, and raising PropertyChanged on every set so WPF bindings refresh.
 */
using System.ComponentModel;

namespace SteelPipeWeighingSystem.Models
{
    public class TeamInfo : INotifyPropertyChanged
    {
        private int _id;
        private string _teamName = string.Empty;
        private string _inspector = string.Empty;
        private string _username = string.Empty;
        private string _password = string.Empty;
        private bool _isAdmin;

        /// <summary>
        /// Each setter raises the event even when the value is unchanged, and passes the property
        /// name as a literal string, so renaming a property also needs its string changed.
        /// </summary>
        public int Id { get => _id; set { _id = value; OnPropertyChanged("Id"); } }
        public string TeamName { get => _teamName; set { _teamName = value; OnPropertyChanged("TeamName"); } }
        public string Inspector { get => _inspector; set { _inspector = value; OnPropertyChanged("Inspector"); } }
        public string Username { get => _username; set { _username = value; OnPropertyChanged("Username"); } }
        public string Password { get => _password; set { _password = value; OnPropertyChanged("Password"); } }
        public bool IsAdmin { get => _isAdmin; set { _isAdmin = value; OnPropertyChanged("IsAdmin"); } }

        /// <summary>
        /// Lists and combo boxes that show this object without a display path show the team name.
        /// </summary>
        public override string ToString() => TeamName;

        public event PropertyChangedEventHandler? PropertyChanged;
        protected void OnPropertyChanged(string name) => PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(name));
    }
}
