/*
 * Handles the serial log window's button and key events. A typed command is sent with the selected
 * transmit line ending, and the sent text is logged. The log can be cleared together with the
 * queues, counters, sampling and auto-scroll state, or saved to a UTF-8 text file. Other handlers
 * dock or undock the window, open a data grid window, cycle the sampling rate, and write the
 * display settings to JSON. `_logBuffer` is shared between clearing and saving and is always
 * accessed under its own lock.
 */
using System;
using System.IO;
using System.Text;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Threading;
using System.Collections.Concurrent;
using System.Threading;
using Microsoft.Win32;

namespace zalviNix
{
    public partial class SerialLogWindow : Window
    {
        private void SendButton_Click(object sender, RoutedEventArgs e)
        {
            // Nothing is sent unless the port is connected and the box has text, so pressing Send
            // with an empty box does nothing.
            if (_jaySerial.IsConnected && !string.IsNullOrEmpty(CommandTextBox.Text))
            {
                string command = CommandTextBox.Text;
                string lineEnding = "";
                // A value other than the four listed leaves `lineEnding` empty, which behaves the
                // same as "none"; for example, "AT" with "crlf" sends the four characters
                // "AT\r\n".
                switch (_txLineEnding)
                {
                    case "crlf": lineEnding = "\r\n"; break;
                    case "lf": lineEnding = "\n"; break;
                    case "cr": lineEnding = "\r"; break;
                    case "none": lineEnding = ""; break;
                }
                string textToSend = command + lineEnding;
                _jaySerial.SendString(textToSend);
                // Only the bare command is logged, without the line ending, and the box is cleared
                // only after the send call returns.
                LogMessage(command, LogType.Sent);
                CommandTextBox.Clear();
            }
        }

        private void ClearButton_Click(object sender, RoutedEventArgs e)
        {
            ClearLogsAndReset();
        }
        
        /// <summary>
        /// 모든 로그와 성능 상태를 완전히 초기화하는 메서드
        /// </summary>
        private void ClearLogsAndReset()
        {
            try
            {
                // 🚀 큐들을 재생성하여 완전히 초기화
                _receivedDataQueue = new ConcurrentQueue<LogEntry>();
                // Assigning new queue instances drops any pending entries in one step, instead of
                // dequeuing them one by one.
                _uiUpdateQueue = new ConcurrentQueue<LogEntry>();
                
                // UI 로그 지우기
                LogTextBox.Document.Blocks.Clear();
                
                // 로그 버퍼 지우기  
                lock(_logBuffer)
                {
                    // This is the same lock `SaveButton_Click` takes when reading the buffer, so a
                    // save cannot read it halfway through a clear.
                    _logBuffer.Clear();
                }
                
                // 로그 개수 초기화
                _displayedLogCount = 0;
                
                // 성능 지표 초기화
                Interlocked.Exchange(ref _receivedCount, 0);
                // The counters are reset with `Interlocked.Exchange`, so each write is atomic with
                // respect to other `Interlocked` operations on the same field.
                Interlocked.Exchange(ref _processedCount, 0);
                Interlocked.Exchange(ref _displayedCount, 0);
                
                // 성능 보호 상태 초기화 - 항상 정상 상태로 시작
                _isPerformanceCritical = false;
                _lastUIUpdateTime = DateTime.MinValue;
                _lastPerformanceCheck = DateTime.Now;
                // A rate of 1 means every entry is shown, which is the "sampling off" case in
                // `SamplingRateButton_Click`.
                _samplingRate = 1;
                
                // 자동 스크롤 상태 초기화  
                _autoscroll = true;
                _userScrolledUp = false;
                // The menu is refreshed after both flags are set, so it shows the restored
                // auto-scroll state.
                UpdateAutoScrollMenuState();
                
                // 메모리 정리 (가벼운 버전)
                System.GC.Collect(0, System.GCCollectionMode.Optimized);
                
                // 초기화 완료 메시지
                LogMessage("🔄 로그 및 성능 상태가 완전히 초기화되었습니다.", LogType.System);
                // The event is signalled only if it exists; the null-conditional call skips it
                // when `_newDataEvent` is null.
                _newDataEvent?.Set(); // 처리 스레드에 신호 전송
            }
            catch (Exception ex)
            {
                // There is no rollback, so steps that ran before the exception stay reset.
                Console.WriteLine($"Clear logs error: {ex.Message}");
                MessageBox.Show($"로그 초기화 중 오류가 발생했습니다: {ex.Message}", "오류", 
                    MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }

        private void SaveButton_Click(object sender, RoutedEventArgs e)
        {
            // The default name is "SerialLog_" followed by a yyyyMMdd_HHmmss stamp, so repeated
            // saves get distinct names unless they fall within the same second.
            SaveFileDialog saveFileDialog = new SaveFileDialog
            {
                FileName = "SerialLog_" + DateTime.Now.ToString("yyyyMMdd_HHmmss"),
                DefaultExt = ".txt",
                Filter = "Text documents (.txt)|*.txt"
            };

            // `ShowDialog` returns `bool?`, so comparing with `true` treats both cancel (false)
            // and null as "do not save".
            if (saveFileDialog.ShowDialog() == true)
            {
                string logContent;
                // The buffer is copied to a string while locked and written to disk after the lock
                // is released, so file I/O never holds the lock.
                lock (_logBuffer)
                {
                    logContent = _logBuffer.ToString();
                }
                try
                {
                    File.WriteAllText(saveFileDialog.FileName, logContent, Encoding.UTF8);
                    LogMessage($"Log saved to {saveFileDialog.FileName}", LogType.System);
                }
                catch (Exception ex)
                {
                    MessageBox.Show($"로그 저장 중 오류가 발생했습니다: {ex.Message}", "오류",
                        MessageBoxButton.OK, MessageBoxImage.Error);
                }
            }
        }
        
        private void DockButton_Click(object sender, RoutedEventArgs e)
        {
            // The state is toggled before branching, so the docked branch runs when the window was
            // previously floating.
            _isDocked = !_isDocked;
            if (_isDocked)
            {
                DockButton.Content = "창 분리";
                this.WindowStyle = WindowStyle.None;
                this.ResizeMode = ResizeMode.NoResize;
                // This will be updated by the positioning logic
                UpdateDockedPosition();
            }
            else
            {
                DockButton.Content = "창 도킹";
                this.WindowStyle = WindowStyle.SingleBorderWindow;
                this.ResizeMode = ResizeMode.CanResize;
                // When undocking, the window is shifted 20 pixels right from its docked position.
                this.Left += 20; // Set explicit location on undock
            }
        }
        
        private void DataGridButton_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                // Each click creates a separate window, offset 50 pixels right and down from this
                // one.
                var dataGridWindow = new SerialDataGridWindow();
                dataGridWindow.Left = this.Left + 50;
                dataGridWindow.Top = this.Top + 50;
                dataGridWindow.Show();
                
                LogMessage("📊 데이터 그리드 창이 열렸습니다.", LogType.System);
            }
            catch (Exception ex)
            {
                LogMessage($"❌ 데이터 그리드 창 열기 실패: {ex.Message}", LogType.Error);
                MessageBox.Show($"데이터 그리드 창을 열 수 없습니다.\n\n오류: {ex.Message}", "오류", 
                               MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }
        
        /// <summary>
        /// 샘플링 레이트 버튼 클릭 이벤트 - 샘플링 레이트 간단 변경
        /// </summary>
        private void SamplingRateButton_Click(object sender, RoutedEventArgs e)
        {
            var rates = new int[] { 1, 2, 5, 10, 25, 50 };
            int currentIndex = Array.IndexOf(rates, _samplingRate);
            // `IndexOf` returns -1 for a rate not in the list, so (-1+1)%6 = 0 resets it to 1;
            // from 50, index 5 gives 6%6 = 0, which wraps back to 1.
            int nextIndex = (currentIndex + 1) % rates.Length;
            _samplingRate = rates[nextIndex];
            
            string message = _samplingRate == 1 
                ? "샘플링 해제: 모든 데이터 표시 (데이터 손실 없음)"
                : $"샘플링 레이트 1:{_samplingRate} (성능 향상을 위해 {_samplingRate}개 중 1개만 표시)";
            
            LogMessage($"📊 {message}", LogType.System);
        }
        
        private void CommandTextBox_KeyDown(object sender, KeyEventArgs e)
        {
            if (e.Key == Key.Enter)
            {
                // The autoscroll lines below run even when the send was skipped because the port
                // was disconnected or the text was empty.
                SendButton_Click(sender, new RoutedEventArgs());
                this._autoscroll = true; // Force autoscroll back on after sending
                _userScrolledUp = false;
                UpdateAutoScrollMenuState();
            }
        }
        
        private void SaveSettings_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                // The anonymous type's property names become the JSON keys. `FontSize` falls back
                // to 12 when `LogTextBox` is null.
                var settings = new
                {
                    RxLineEnding = _rxLineEnding,
                    TxLineEnding = _txLineEnding,
                    ShowHexData = _showHexData,
                    ShowTimestamp = _showTimestamp,
                    ShowDirection = _showDirection,
                    FontSize = LogTextBox?.FontSize ?? 12,
                    AutoScroll = _autoscroll,
                    ShowJsonFormatted = _showJsonFormatted,
                    DataFormat = _dataFormat
                };

                // The file sits in the application base directory and is overwritten on every
                // save.
                string settingsPath = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "SerialLogSettings.json");
                string json = Newtonsoft.Json.JsonConvert.SerializeObject(settings, Newtonsoft.Json.Formatting.Indented);
                File.WriteAllText(settingsPath, json, Encoding.UTF8);
                
                MessageBox.Show($"설정이 저장되었습니다.", "설정 저장", MessageBoxButton.OK, MessageBoxImage.Information);
            }
            catch (Exception ex)
            {
                MessageBox.Show($"설정 저장 중 오류가 발생했습니다: {ex.Message}", "오류", MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }
    }
}
