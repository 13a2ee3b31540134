using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Media;
using Newtonsoft.Json;

namespace zalviNix.Controls
{
    /// <summary>
    /// RF_TxRxContrl.xaml에 대한 상호 작용 논리 (송신/수신 RF 통합 컨트롤)
    /// </summary>
    public partial class RF_TxRxContrl : UserControl
    {
        public event EventHandler? StatusUpdateRequested;
        public event EventHandler<LogMessageEventArgs>? LogMessageRequested;
        /// <summary>
        /// Stays true until Loaded fires, so text and selection changes made while XAML builds the
        /// control do not highlight fields.
        /// </summary>
        private bool _isInitialLoad = true; // 초기 로딩 상태 플래그
        /// <summary>
        /// Only ever read in the shown code; nothing here sets it to true, so it does not suppress
        /// anything on its own.
        /// </summary>
        private bool _isComboBoxInitializing = false; // ComboBox 초기화 중인지 확인하는 플래그
        private bool _isDeviceUpdate = false; // 장치 상태로 값을 채우는 중 (편집 표시 안 함)

        /// <summary>
        /// Values pushed in by UpdateFromRfaStatus do not highlight fields, and fields the operator
        /// has edited but not applied keep their text.
        /// </summary>
        public RF_TxRxContrl()
        {
            // InitializeComponent applies the styles, so every TextBox and ComboBox gets the
            // shared change handlers.
            InitializeComponent();
            
            // 초기화가 완료되면 첫 로딩 플래그 해제
            this.Loaded += (s, e) => { _isInitialLoad = false; };
        }
        
        /// <summary>
        /// 텍스트박스 값 변경 이벤트 핸들러
        /// </summary>
        private void TextBox_TextChanged(object sender, TextChangedEventArgs e)
        {
            // 초기 로딩 중이거나 장치 값을 채우는 중이면 이벤트 무시
            if (_isInitialLoad || _isDeviceUpdate)
                return;

            // The handler comes from the implicit TextBox style, so it runs for every styled
            // TextBox in the control, RxFreq included.
            if (sender is TextBox textBox)
            {
                // 배경색을 옅은 노란색으로 변경
                textBox.Background = new SolidColorBrush(Color.FromRgb(255, 255, 208));
                
                // 전체 설정 적용 버튼 표시
                ShowApplyButton();
            }
        }
        
        /// <summary>
        /// ComboBox 선택 변경 이벤트 핸들러
        /// </summary>
        private void ComboBox_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            // 초기화 중이거나 초기 로딩 중이면 이벤트 무시
            if (_isInitialLoad || _isComboBoxInitializing || _isDeviceUpdate)
                return;

            if (sender is ComboBox comboBox)
            {
                // 배경색을 옅은 노란색으로 변경
                comboBox.Background = new SolidColorBrush(Color.FromRgb(255, 255, 208));
                
                // 전체 설정 적용 버튼 표시
                ShowApplyButton();
            }
        }
        
        /// <summary>
        /// 전체 설정 적용 버튼 표시
        /// </summary>
        private void ShowApplyButton()
        {
            ApplyAllButton.Visibility = Visibility.Visible;
        }
        
        /// <summary>
        /// 모든 설정 적용 버튼 클릭 이벤트 핸들러
        /// </summary>
        private void ApplyAllButton_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                // 송신 설정 값 읽기
                string apcAlc = ApcAlc.Text;
                string femConnect = FemConnect.Text;
                string gainOffset = GainOffset.Text;

                // 수신 설정 값 읽기
                string agc1 = AGC1.Text;
                string agc2 = AGC2.Text;
                string agc3 = AGC3.Text;
                string rxGainOffset = RxGainOffset.Text;

                // 수신 주파수 설정 값 읽기
                string rxFreq = RxFreq.Text;
                // Any index other than 0, including -1 when nothing is selected, is logged as mode
                // "2".
                string rxMode = RxMode.SelectedIndex == 0 ? "1" : "2"; // 1=모드1, 2=모드2
                // Logs the raw index; with nothing selected this gives "-1".
                string rxSpeed = $"{RxSpeed.SelectedIndex}";
                
                // 설정 변경 내용 로그에 기록
                string logMessage = $"[{DateTime.Now:yyyy-MM-dd HH:mm:ss}] 송수신RF 모든 설정을 적용합니다.\n";
                logMessage += $"송신 설정: APC(ALC)={apcAlc}, FEM 연동={femConnect}, Gain Offset={gainOffset}\n";
                logMessage += $"수신 설정: AGC1={agc1}, AGC2={agc2}, AGC3={agc3}, Gain Offset={rxGainOffset}\n";
                logMessage += $"수신 주파수: {rxFreq}kHz, 모드={rxMode}, 전송속도={rxSpeed}\n";
                // This handler only logs, clears highlights and raises the event; it sends nothing
                // over the serial link.
                OnLogMessageRequested(logMessage);
                
                // 배경색 하이라이트 리셋
                ResetHighlightedBackgrounds();
                
                // 상태 업데이트 이벤트 발생
                OnStatusUpdateRequested();
                
                MessageBox.Show($"송수신RF 모든 설정이 적용되었습니다.", "설정 적용", MessageBoxButton.OK, MessageBoxImage.Information);
            }
            catch (Exception ex)
            {
                MessageBox.Show($"설정 적용 중 오류가 발생했습니다: {ex.Message}", "오류", MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }
        
        /// <summary>
        /// 모든 하이라이트된 배경색 초기화
        /// </summary>
        private void ResetHighlightedBackgrounds()
        {
            // TextBox 배경색 초기화
            foreach (TextBox textBox in FindVisualChildren<TextBox>(this))
            {
                // The colours here must match the implicit styles (White and #F5F8FF) so that a
                // reset field looks unedited.
                textBox.Background = new SolidColorBrush(Colors.White);
            }
            
            // ComboBox 배경색 초기화
            foreach (ComboBox comboBox in FindVisualChildren<ComboBox>(this))
            {
                // A new brush is parsed for each ComboBox; this sets a local value that overrides
                // the style setter.
                comboBox.Background = new SolidColorBrush((Color)ColorConverter.ConvertFromString("#F5F8FF"));
            }
        }
        
        /// <summary>
        /// 특정 타입의 자식 컨트롤 찾기
        /// </summary>
        private static IEnumerable<T> FindVisualChildren<T>(DependencyObject depObj) where T : DependencyObject
        {
            // Yields nothing for null input, so a detached control resets no fields.
            if (depObj != null)
            {
                // Depth-first and lazy: a match is yielded before its own descendants are
                // searched, and the tree is walked while the caller enumerates.
                for (int i = 0; i < VisualTreeHelper.GetChildrenCount(depObj); i++)
                {
                    DependencyObject child = VisualTreeHelper.GetChild(depObj, i);
                    if (child is T match)
                    {
                        yield return match;
                    }

                    // Also searches inside matched elements, so controls nested in a template are
                    // found too.
                    foreach (T childOfChild in FindVisualChildren<T>(child))
                    {
                        yield return childOfChild;
                    }
                }
            }
        }
        
        /// <summary>
        /// Raised after each apply, so the host can query the device again and refresh the shown
        /// values.
        /// </summary>
        protected virtual void OnStatusUpdateRequested()
        {
            StatusUpdateRequested?.Invoke(this, EventArgs.Empty);
        }

        /// <summary>
        /// 로그 메시지를 메인 창에 전달하는 메서드
        /// </summary>
        protected virtual void OnLogMessageRequested(string message)
        {
            // Passes nothing to the host when no handler is attached.
            LogMessageRequested?.Invoke(this, new LogMessageEventArgs(message));
        }

        /// <summary>
        /// 송신 설정 적용 버튼 클릭
        /// </summary>
        private void ApplyTxSettings_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                // 송신 설정 값 읽기
                string apcAlc = ApcAlc.Text;
                string femConnect = FemConnect.Text;
                string gainOffset = GainOffset.Text;
                
                // 설정 변경 내용 로그에 기록
                string logMessage = $"[{DateTime.Now:yyyy-MM-dd HH:mm:ss}] 송신 설정을 적용합니다.\n";
                logMessage += $"APC(ALC): {apcAlc}, FEM 연동: {femConnect}, Gain Offset: {gainOffset}\n";
                OnLogMessageRequested(logMessage);
                
                // Unlike ApplyAllButton_Click, this blocks on the message box before raising
                // StatusUpdateRequested and does not reset the highlights.
                MessageBox.Show("송신 설정이 적용되었습니다.", "설정 적용", MessageBoxButton.OK, MessageBoxImage.Information);
                
                // 상태 업데이트 이벤트 발생
                OnStatusUpdateRequested();
            }
            catch (Exception ex)
            {
                MessageBox.Show($"송신 설정 적용 중 오류가 발생했습니다: {ex.Message}", "오류", MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }

        /// <summary>
        /// 수신 AGC 설정 적용 버튼 클릭
        /// </summary>
        private void ApplyRxSettings_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                // 수신 설정 값 읽기
                string agc1 = AGC1.Text;
                string agc2 = AGC2.Text;
                string agc3 = AGC3.Text;
                string rxGainOffset = RxGainOffset.Text;
                
                // 설정 변경 내용 로그에 기록
                string logMessage = $"[{DateTime.Now:yyyy-MM-dd HH:mm:ss}] 수신 설정을 적용합니다.\n";
                logMessage += $"AGC1: {agc1}, AGC2: {agc2}, AGC3: {agc3}, Gain Offset: {rxGainOffset}\n";
                OnLogMessageRequested(logMessage);
                
                // Field highlights stay in place after this apply.
                MessageBox.Show("수신 설정이 적용되었습니다.", "설정 적용", MessageBoxButton.OK, MessageBoxImage.Information);
                
                // 상태 업데이트 이벤트 발생
                OnStatusUpdateRequested();
            }
            catch (Exception ex)
            {
                MessageBox.Show($"수신 설정 적용 중 오류가 발생했습니다: {ex.Message}", "오류", MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }

        /// <summary>
        /// 수신 주파수 설정 적용 버튼 클릭
        /// </summary>
        private void ApplyRxFreqSettings_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                // 수신 주파수 설정 값 읽기
                string rxFreq = RxFreq.Text;
                string rxMode = RxMode.SelectedIndex == 0 ? "1" : "2"; // 1=모드1, 2=모드2
                string rxSpeed = $"{RxSpeed.SelectedIndex}";
                
                // 설정 변경 내용 로그에 기록
                string logMessage = $"[{DateTime.Now:yyyy-MM-dd HH:mm:ss}] 수신 주파수 설정을 적용합니다.\n";
                logMessage += $"주파수: {rxFreq}kHz, 모드: {rxMode}, 전송속도: {rxSpeed}\n";
                OnLogMessageRequested(logMessage);
                
                // The entered frequency is logged as typed, with no range or number check beyond
                // the cap applied while typing.
                MessageBox.Show("수신 주파수 설정이 적용되었습니다.", "설정 적용", MessageBoxButton.OK, MessageBoxImage.Information);
                
                // 상태 업데이트 이벤트 발생
                OnStatusUpdateRequested();
            }
            catch (Exception ex)
            {
                MessageBox.Show($"수신 주파수 설정 적용 중 오류가 발생했습니다: {ex.Message}", "오류", MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }

        // 수신 주파수 입력 최대값 제한
        private void RxFreq_TextChanged(object sender, TextChangedEventArgs e)
        {
            // 최대값 검증
            var textBox = sender as TextBox;
            // Clamps only text that parses as an int and is above 5000, e.g. "7000" becomes
            // "5000"; negative, decimal and non-numeric text is left as it is.
            if (int.TryParse(textBox.Text, out int value) && value > 5000)
            {
                // Setting Text raises TextChanged again; the second pass parses 5000, which is not
                // above the cap, so the handler stops.
                textBox.Text = "5000";
                // Replacing Text would put the caret back at the start, so it is moved to the end
                // to let typing continue.
                textBox.CaretIndex = textBox.Text.Length; // 커서 위치 조정
            }
        }

        /// <summary>
        /// 대차함 옥외 버튼 클릭
        /// </summary>
        private void ShelterOutside_Click(object sender, RoutedEventArgs e)
        {
            // 기능 비활성화
            return;
        }
        
        /// <summary>
        /// 대차함 옥내 버튼 클릭
        /// </summary>
        private void ShelterInside_Click(object sender, RoutedEventArgs e)
        {
            // 기능 비활성화
            return;
        }
        
        /// <summary>
        /// 루프백 Off 버튼 클릭
        /// </summary>
        private void LoopbackOff_Click(object sender, RoutedEventArgs e)
        {
            // 기능 비활성화
            return;
        }
        
        /// <summary>
        /// 루프백 On 버튼 클릭
        /// </summary>
        private void LoopbackOn_Click(object sender, RoutedEventArgs e)
        {
            // 기능 비활성화
            return;
        }

        // 테이블관리 모달 호출 - MainWindow로 이벤트 전달
        public void ShowTableManagementModal()
        {
            // JaySerial 인스턴스를 전달하여 TableManagementWindow 열기
            var mainWindow = Window.GetWindow(this) as MainWindow;
            // Null when the control is hosted somewhere other than MainWindow or has no window
            // yet; the parameterless window is opened in that case.
            JaySerial? jaySerial = mainWindow?.GetJaySerial();
            
            TableManagementWindow tableManagementWindow = jaySerial != null 
                ? new TableManagementWindow(jaySerial) 
                : new TableManagementWindow();
                
            // Show is modeless, so calling this again opens one more window each time.
            tableManagementWindow.Owner = Window.GetWindow(this);
            tableManagementWindow.Show();
        }

        #region GPIO 제어 이벤트 핸들러
        
        // GPIO 버튼 클릭 이벤트 핸들러들
        private void BtnHpaEn_Click(object sender, RoutedEventArgs e)
        {
            // All eleven GPIO handlers go through ToggleGpioButton, and the button text decides
            // the next state.
            ToggleGpioButton(sender as Button, "HPA_EN");
        }

        private void BtnAttEnRx1_Click(object sender, RoutedEventArgs e)
        {
            ToggleGpioButton(sender as Button, "ATT_EN_RX1");
        }

        private void BtnAttEnRx2_Click(object sender, RoutedEventArgs e)
        {
            ToggleGpioButton(sender as Button, "ATT_EN_RX2");
        }

        private void BtnAttEnRx3_Click(object sender, RoutedEventArgs e)
        {
            ToggleGpioButton(sender as Button, "ATT_EN_RX3");
        }

        private void BtnAttEnTx1_Click(object sender, RoutedEventArgs e)
        {
            ToggleGpioButton(sender as Button, "ATT_EN_TX1");
        }

        private void BtnAttEnTx2_Click(object sender, RoutedEventArgs e)
        {
            ToggleGpioButton(sender as Button, "ATT_EN_TX2");
        }

        private void BtnAttEnDpd_Click(object sender, RoutedEventArgs e)
        {
            ToggleGpioButton(sender as Button, "ATT_EN_DPD");
        }

        private void BtnPllClk_Click(object sender, RoutedEventArgs e)
        {
            ToggleGpioButton(sender as Button, "PLL_CLK");
        }

        private void BtnPllData_Click(object sender, RoutedEventArgs e)
        {
            ToggleGpioButton(sender as Button, "PLL_DATA");
        }

        private void BtnPllEnTx_Click(object sender, RoutedEventArgs e)
        {
            ToggleGpioButton(sender as Button, "PLL_EN_TX");
        }

        private void BtnPllEnRx_Click(object sender, RoutedEventArgs e)
        {
            ToggleGpioButton(sender as Button, "PLL_EN_RX");
        }

        /// <summary>
        /// GPIO 버튼 토글 처리 및 시리얼 명령 전송
        /// </summary>
        private void ToggleGpioButton(Button? button, string gpioName)
        {
            // A null sender means no button to read state from, so nothing is sent.
            if (button == null) return;

            // 현재 버튼의 상태 확인 (Content 텍스트로 ON/OFF 판단)
            bool isCurrentlyOn = button.Content.ToString() == "ON";
            
            // 상태 토글
            string newState = isCurrentlyOn ? "OFF" : "ON";
            // The device gets the new state: true when the button just switched to ON.
            bool actionState = !isCurrentlyOn; // ON이면 true, OFF면 false

            // JSON 명령 생성 및 전송 (보내지 못하면 버튼은 그대로)
            if (!SendGpioCommand(gpioName, actionState))
                return;

            // UI 업데이트
            button.Content = newState;
            // The button text is treated as the true line state, so it changes only after the
            // command was sent.
            button.Background = isCurrentlyOn 
                ? new SolidColorBrush(Color.FromRgb(93, 109, 126))  // #5d6d7e (OFF 색상)
                : new SolidColorBrush(Color.FromRgb(67, 97, 238));   // #4361ee (ON 색상)
        }

        /// <summary>
        /// GPIO 제어 JSON 명령 전송, 보냈으면 true
        /// </summary>
        private bool SendGpioCommand(string gpioName, bool action)
        {
            try
            {
                // GPIO 제어 JSON 명령 생성
                var command = new { name = gpioName, action = action };
                // Gives e.g. {"name":"HPA_EN","action":true}; the lower-case keys come from the
                // anonymous type member names.
                string jsonCommand = System.Text.Json.JsonSerializer.Serialize(command);
                
                // MainWindow의 JaySerial 인스턴스를 통해 시리얼 포트로 명령 전송
                var mainWindow = Window.GetWindow(this) as MainWindow;
                // Without a MainWindow host nothing is sent and nothing is logged.
                if (mainWindow != null)
                {
                    var jaySerial = mainWindow.GetJaySerial();
                    // Checks IsConnected first so a closed port gives a log line instead of a send
                    // attempt.
                    if (jaySerial != null && jaySerial.IsConnected)
                    {
                        bool success = jaySerial.SendString(jsonCommand);
                        // Only the boolean result decides success; whether the device carried out
                        // the command is not confirmed here.
                        if (success)
                        {
                            // 이벤트 발생시켜 MainWindow에서 로그 처리
                            LogMessageRequested?.Invoke(this, new LogMessageEventArgs($"GPIO 제어: {gpioName} {action} 명령 전송"));
                            return true;
                        }
                        else
                        {
                            LogMessageRequested?.Invoke(this, new LogMessageEventArgs($"GPIO 제어 실패: {gpioName} "));
                        }
                    }
                    else
                    {
                        LogMessageRequested?.Invoke(this, new LogMessageEventArgs("시리얼 포트가 연결되지 않았습니다."));
                    }
                }
            }
            catch (Exception ex)
            {
                // Errors become log lines instead of message boxes, so a GPIO click never blocks
                // the UI.
                LogMessageRequested?.Invoke(this, new LogMessageEventArgs($"GPIO 제어 오류 ({gpioName}): {ex.Message}"));
            }
            return false;
        }
        
        /// <summary>
        /// RFA 상태 응답을 처리하여 UI 업데이트
        /// </summary>
        public void UpdateFromRfaStatus(string jsonData)
        {
            try
            {
                _isDeviceUpdate = true;
                // Nested objects are deserialized as JObject, so ToString() below turns them back
                // into JSON text to parse one level further down.
                var jsonDict = JsonConvert.DeserializeObject<Dictionary<string, object>>(jsonData);
                
                // A null result from "null" input throws here and is caught below.
                if (!jsonDict.ContainsKey("rfa_status"))
                    return;

                // Each nested level goes through a JSON round trip; a sub-object that is not an
                // object throws and skips the rest of the update.
                var rfaStatus = JsonConvert.DeserializeObject<Dictionary<string, object>>(jsonDict["rfa_status"].ToString());

                // 온도 정보 업데이트
                if (rfaStatus.ContainsKey("temperature"))
                {
                    // An exception here also skips the tx and rx updates, because the three
                    // sections share one try.
                    double temperature = Convert.ToDouble(rfaStatus["temperature"]);
                    // Keys are optional; a missing key leaves the last value on screen.
                    UpdateTemperature(temperature);
                }
                
                // 송신 정보 업데이트
                if (rfaStatus.ContainsKey("tx"))
                {
                    var txStatus = JsonConvert.DeserializeObject<Dictionary<string, object>>(rfaStatus["tx"].ToString());
                    // UpdateTxStatus and UpdateRxStatus catch their own errors, so a fault in tx
                    // does not stop the rx update.
                    UpdateTxStatus(txStatus);
                }
                
                // 수신 정보 업데이트
                if (rfaStatus.ContainsKey("rx"))
                {
                    var rxStatus = JsonConvert.DeserializeObject<Dictionary<string, object>>(rfaStatus["rx"].ToString());
                    UpdateRxStatus(rxStatus);
                }
            }
            catch (Exception)
            {
                // JSON 파싱 오류는 조용히 넘어감 (주기적 폴링이므로)
            }
            finally
            {
                _isDeviceUpdate = false;
            }
        }

        /// <summary>
        /// 운용자가 고치고 아직 적용하지 않은 필드 (옅은 노란색 배경)
        /// </summary>
        private static bool IsEdited(Control control)
        {
            return control.Background is SolidColorBrush brush && brush.Color == Color.FromRgb(255, 255, 208);
        }
        
        /// <summary>
        /// 온도 정보 업데이트
        /// </summary>
        private void UpdateTemperature(double temperature)
        {
            try
            {
                // 온도 표시 업데이트
                if (TemperatureStatus != null)
                {
                    // One decimal place, e.g. 41.25 shows as "41.3°C".
                    TemperatureStatus.Text = $"{temperature:F1}°C";
                }
            }
            catch (Exception)
            {
                // UI 업데이트 오류는 조용히 넘어감
            }
        }
        
        /// <summary>
        /// 송신 상태 정보 업데이트
        /// </summary>
        private void UpdateTxStatus(Dictionary<string, object> txStatus)
        {
            try
            {
                // 출력 레벨 업데이트
                if (txStatus.ContainsKey("output_level") && TxPowerStatus != null)
                {
                    // Fields are filled in order, and a bad value stops the ones after it while
                    // the ones before keep their new text.
                    double outputLevel = Convert.ToDouble(txStatus["output_level"]);
                    TxPowerStatus.Text = $"{outputLevel:F1} dBm";
                }
                
                // ALC 상태 업데이트
                if (txStatus.ContainsKey("alc_status") && AlcStatus != null)
                {
                    // Only 1 counts as active; 0, 2 or any other value shows as inactive.
                    int alcStatus = Convert.ToInt32(txStatus["alc_status"]);
                    AlcStatus.Text = alcStatus == 1 ? "활성화" : "비활성화";
                }
                
                // APC(ALC) 설정값 업데이트
                if (txStatus.ContainsKey("apc_alc") && ApcAlc != null && !IsEdited(ApcAlc))
                {
                    double apcAlc = Convert.ToDouble(txStatus["apc_alc"]);
                    // Setting Text raises TextChanged, which ignores it while _isDeviceUpdate is set.
                    ApcAlc.Text = apcAlc.ToString("F1");
                }
                
                // FEM 연결 설정값 업데이트
                if (txStatus.ContainsKey("fem_connect") && FemConnect != null && !IsEdited(FemConnect))
                {
                    double femConnect = Convert.ToDouble(txStatus["fem_connect"]);
                    FemConnect.Text = femConnect.ToString("F1");
                }
                
                // Gain Offset 설정값 업데이트
                if (txStatus.ContainsKey("gain_offset") && GainOffset != null && !IsEdited(GainOffset))
                {
                    double gainOffset = Convert.ToDouble(txStatus["gain_offset"]);
                    GainOffset.Text = gainOffset.ToString("F1");
                }
            }
            catch (Exception)
            {
            }
        }
        
        /// <summary>
        /// 수신 상태 정보 업데이트
        /// </summary>
        private void UpdateRxStatus(Dictionary<string, object> rxStatus)
        {
            try
            {
                // 주파수 업데이트
                if (rxStatus.ContainsKey("frequency") && RxFreq != null && !IsEdited(RxFreq))
                {
                    // The device reports Hz while the box shows kHz, e.g. 2400000 becomes "2400".
                    double frequency = Convert.ToDouble(rxStatus["frequency"]);
                    // Hz를 kHz로 변환하여 표시 (2400000 -> 2400)
                    double kHzValue = frequency / 1000.0;
                    // F0 rounds to whole kHz, e.g. 2400600 Hz shows "2401". The text is then
                    // clamped at 5000 by RxFreq_TextChanged.
                    RxFreq.Text = kHzValue.ToString("F0");
                }
                
                // 수신 상태 업데이트 - RSSI나 input_level 기반으로
                if (RxStatus != null)
                {
                    // rssi takes precedence over input_level when both are present.
                    if (rxStatus.ContainsKey("rssi"))
                    {
                        double rssi = Convert.ToDouble(rxStatus["rssi"]);
                        RxStatus.Text = $"수신 중 ({rssi:F1} dBm)";
                    }
                    else if (rxStatus.ContainsKey("input_level"))
                    {
                        double inputLevel = Convert.ToDouble(rxStatus["input_level"]);
                        RxStatus.Text = $"입력: {inputLevel:F1} dBm";
                    }
                    else
                    {
                        // Without either key the status goes back to idle, unlike the other
                        // fields, which keep their old value.
                        RxStatus.Text = "대기중";
                    }
                }
                
                // AGC1 값 업데이트
                if (rxStatus.ContainsKey("agc1") && AGC1 != null && !IsEdited(AGC1))
                {
                    double agc1 = Convert.ToDouble(rxStatus["agc1"]);
                    // Shown with two decimals, while the tx fields use one.
                    AGC1.Text = agc1.ToString("F2");
                }
                
                // AGC2 값 업데이트
                if (rxStatus.ContainsKey("agc2") && AGC2 != null && !IsEdited(AGC2))
                {
                    double agc2 = Convert.ToDouble(rxStatus["agc2"]);
                    AGC2.Text = agc2.ToString("F2");
                }
                
                // AGC3 값 업데이트
                if (rxStatus.ContainsKey("agc3") && AGC3 != null && !IsEdited(AGC3))
                {
                    double agc3 = Convert.ToDouble(rxStatus["agc3"]);
                    AGC3.Text = agc3.ToString("F2");
                }
                
                // Gain Offset 값 업데이트
                if (rxStatus.ContainsKey("rx_gain_offset") && RxGainOffset != null && !IsEdited(RxGainOffset))
                {
                    double rxGainOffset = Convert.ToDouble(rxStatus["rx_gain_offset"]);
                    RxGainOffset.Text = rxGainOffset.ToString("F2");
                }
                
                // 모드 업데이트
                if (rxStatus.ContainsKey("mode") && RxMode != null && !IsEdited(RxMode))
                {
                    int mode = Convert.ToInt32(rxStatus["mode"]);
                    // Out-of-range indexes are ignored, so the current selection stays.
                    if (mode >= 0 && mode < RxMode.Items.Count)
                    {
                        // The device index is used as the item index as it stands, while the apply
                        // handlers log index 0 as mode "1".
                        RxMode.SelectedIndex = mode;
                    }
                }

                // 전송 속도 업데이트
                if (rxStatus.ContainsKey("speed") && RxSpeed != null && !IsEdited(RxSpeed))
                {
                    int speed = Convert.ToInt32(rxStatus["speed"]);
                    if (speed >= 0 && speed < RxSpeed.Items.Count)
                    {
                        // Speed is logged and shown as the same index, so the two sides agree.
                        RxSpeed.SelectedIndex = speed;
                    }
                }
            }
            catch (Exception)
            {
            }
        }
        #endregion
    }
} 
