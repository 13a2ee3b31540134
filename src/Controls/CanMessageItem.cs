/*
 * One row of the CAN send list. Each of its five properties raises PropertyChanged with its own
 * name on every set, even when the value is unchanged, so a bound list redraws that cell.
 */
using System.ComponentModel;

namespace zalviNix.Controls
{
    /// <summary>
    /// CAN 송신 메시지 리스트의 한 행
    /// </summary>
    public class CanMessageItem : INotifyPropertyChanged
    {
        private int _index;
        private string _canId;
        private string _data;
        private string _description;
        private bool _isSelected;

        public int Index
        {
            get => _index;
            set { _index = value; OnPropertyChanged("Index"); }
        }

        public string CanId
        {
            get => _canId;
            set { _canId = value; OnPropertyChanged("CanId"); }
        }

        public string Data
        {
            get => _data;
            set { _data = value; OnPropertyChanged("Data"); }
        }

        public string Description
        {
            get => _description;
            set { _description = value; OnPropertyChanged("Description"); }
        }

        public bool IsSelected
        {
            get => _isSelected;
            set { _isSelected = value; OnPropertyChanged("IsSelected"); }
        }

        public event PropertyChangedEventHandler PropertyChanged;
        /// <summary>
        /// The null-conditional call means a set made before anything subscribes only stores the
        /// value.
        /// </summary>
        protected virtual void OnPropertyChanged(string propertyName)
        {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
        }
    }
}
