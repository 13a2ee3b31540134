using System.ComponentModel;

namespace BE_controlLib.Class
{
    /// <summary>
    /// 바이트 필드 정의 (패킷 안의 위치, 데이터 타입, 표시 형식)
    /// </summary>
    public class ByteFieldDefinition : INotifyPropertyChanged
    {
        private int _startIndex;

        public int Index { get; set; }
        public string FieldName { get; set; } = "Field";

        /// <summary>
        /// 드래그로 순서를 바꾸면 코드에서 다시 계산되므로 목록에 반영되도록 알림
        /// </summary>
        public int StartIndex
        {
            get => _startIndex;
            set { _startIndex = value; OnPropertyChanged("StartIndex"); }
        }

        public int ByteCount { get; set; } = 1;
        public string SelectedDataType { get; set; } = "Byte (UINT8)";
        public string SelectedDisplayFormat { get; set; } = "Hex";
        public string Unit { get; set; }
        public string Description { get; set; }
        public bool IsVisible { get; set; } = true;

        public event PropertyChangedEventHandler PropertyChanged;
        protected virtual void OnPropertyChanged(string propertyName)
        {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
        }
    }
}
