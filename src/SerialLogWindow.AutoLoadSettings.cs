/*
 * Restores the serial log window's display options from a JSON file next to the executable. Each
 * setting present in the file is copied into its backing field, then the matching menu check mark
 * or UI update routine is refreshed. Missing keys leave the current values untouched, and any
 * failure silently ends the restore.
 */
namespace zalviNix {
    public partial class SerialLogWindow : System.Windows.Window {

        private void LoadSettingsAutomatically() {
            try {
                // The file is looked up in the application's base directory, so each install
                // location keeps its own settings.
                string logWindowSettingsPath = System.IO.Path.Combine(System.AppDomain.CurrentDomain.BaseDirectory, "SerialLogSettings.json");
                if (!System.IO.File.Exists(logWindowSettingsPath)) return;

                var json = System.IO.File.ReadAllText(logWindowSettingsPath, System.Text.Encoding.UTF8);
                // Parsed as dynamic, so each key is read by name; if the file holds only null, the
                // null-conditional checks below skip every setting.
                dynamic settings = Newtonsoft.Json.JsonConvert.DeserializeObject(json);
                
                // 줄바꿈 설정 복원
                if (settings?.RxLineEnding != null) {
                    _rxLineEnding = settings.RxLineEnding.ToString();
                    // The field is assigned before the UI refresh so that the update routine sees
                    // the restored value.
                    UpdateRxLineEndingUI();
                }
                if (settings?.TxLineEnding != null) {
                    _txLineEnding = settings.TxLineEnding.ToString();
                    UpdateTxLineEndingUI();
                }
                
                // HEX 표시 복원
                if (settings?.ShowHexData != null) {
                    // A non-boolean value makes this cast throw, which jumps to the catch and
                    // skips every later setting, while earlier ones stay applied.
                    _showHexData = (bool)settings.ShowHexData;
                    if (MenuShowHex != null) MenuShowHex.IsChecked = _showHexData;
                }
                
                // 시간 표시 복원
                if (settings?.ShowTimestamp != null) {
                    _showTimestamp = (bool)settings.ShowTimestamp;
                    if (MenuShowTimestamp != null) MenuShowTimestamp.IsChecked = _showTimestamp;
                }
                
                // 송수신 표시 복원
                if (settings?.ShowDirection != null) {
                    _showDirection = (bool)settings.ShowDirection;
                    if (MenuShowDirection != null) MenuShowDirection.IsChecked = _showDirection;
                }
                
                // JSON(Formatted) 복원
                if (settings?.ShowJsonFormatted != null) {
                    _showJsonFormatted = (bool)settings.ShowJsonFormatted;
                    if (MenuShowJsonFormatted != null) MenuShowJsonFormatted.IsChecked = _showJsonFormatted;
                }
                
                // 데이터 형식 복원
                if (settings?.DataFormat != null) {
                    _dataFormat = settings.DataFormat.ToString();
                    UpdateDataFormatUI();
                }
                
                // 폰트 크기 복원
                if (settings?.FontSize != null && LogTextBox != null) {
                    // Font size is restored only when the text box already exists; otherwise it is
                    // skipped without error.
                    LogTextBox.FontSize = (double)settings.FontSize;
                }
                
                // 자동스크롤 복원
                if (settings?.AutoScroll != null) {
                    _autoscroll = (bool)settings.AutoScroll;
                    if (MenuAutoScroll != null) MenuAutoScroll.IsChecked = _autoscroll;
                }
            } catch (System.Exception) { }
        }
    }
}
