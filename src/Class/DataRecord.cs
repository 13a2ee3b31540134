/*
 * Holds one sent or received packet as a grid row. Decoded field text is kept by name in
 * ParsedFields. Only ParsedFields raises a change notice; the plain properties do not.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;

namespace BE_controlLib.Class
{
    /// <summary>
    /// 데이터 그리드의 한 행 (송수신 패킷 1개)
    /// </summary>
    public class DataRecord : INotifyPropertyChanged
    {
        public int Number { get; set; }
        public DateTime Timestamp { get; set; }
        public string Direction { get; set; }
        public byte[] RawData { get; set; }
        public Dictionary<string, string> ParsedFields { get; } = new Dictionary<string, string>();

        /// <summary>
        /// Adds the entry or overwrites an existing one with the same name. Writing into
        /// ParsedFields directly raises no notice.
        /// </summary>
        public void SetParsedField(string name, string value)
        {
            ParsedFields[name] = value;
            // 이미 표시된 행도 그리드가 ParsedFields를 다시 읽도록 알림
            OnPropertyChanged("ParsedFields");
        }

        public event PropertyChangedEventHandler PropertyChanged;
        protected virtual void OnPropertyChanged(string propertyName)
        {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
        }
    }
}
