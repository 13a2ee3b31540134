/*
 * Drives a WPF panel for a low-noise amplifier: it refreshes readings once a second from random
 * numbers, tracks edits to setpoint text boxes against a stored baseline, and sends settings as
 * compact JSON commands over the main window's serial link. Edit handlers parse a box, tag it
 * "Changed", rebuild the current snapshot and enable Apply only when some parsed value differs
 * from the baseline. Apply, from the button or Enter, sends one command per differing key and then
 * re-reads the baseline. Channel toggles and the RX bank combo send at once. Change tracking waits
 * for _isInitialized, which turns true only once the dispatcher reaches Loaded priority.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Shapes;
using System.Windows.Threading;
using System.Collections.Generic;
using Newtonsoft.Json;

namespace zalviNix.Controls
{
    public partial class RF_LowNoiseAmpControl : UserControl
    {
        /// <summary>
        /// One shared generator feeds every simulated reading and alarm roll on the UI thread, so
        /// all draws come from one sequence.
        /// </summary>
        private Random _random = new Random();
        /// <summary>
        /// Stays null until StartMonitoring runs, and is null again after Dispose, hence the
        /// null-conditional stop there.
        /// </summary>
        private DispatcherTimer? _monitoringTimer;
        /// <summary>
        /// Only read in the shown code: it picks between the simulated LNA current and a fixed
        /// "0.00 mA", and IsLnaOn returns it.
        /// </summary>
        private bool _isLnaOn = false;

        // 값 변경 추적을 위한 필드들
        private Dictionary<string, object?> _originalValues = new Dictionary<string, object?>();
        /// <summary>
        /// Keyed by the same strings as _originalValues ("AgcAtten", "Ch3Offset" and so on) and
        /// holding boxed int or double values. A key is missing when its box text does not parse,
        /// and such keys are skipped in comparisons.
        /// </summary>
        private Dictionary<string, object?> _currentValues = new Dictionary<string, object?>();
        /// <summary>
        /// Gates every change-tracking path, so text set while the control is being built never
        /// tags boxes or enables Apply.
        /// </summary>
        private bool _isInitialized = false;

        /// <summary>
        /// The order matters: the XAML elements must exist before InitializeControl reads and
        /// writes them, and the baseline is stored before the timer starts.
        /// </summary>
        public RF_LowNoiseAmpControl()
        {
            InitializeComponent();
            InitializeControl();
            StartMonitoring();
        }

        private void InitializeControl()
        {
            // 초기 설정값들
            RxBankComboBox.SelectedIndex = 0;  // Bank 1 선택
            // The text box and its "dB" label are set separately. The box's TextChanged handler
            // would update the label too, but change tracking is still off at this point.
            AgcAttenTextBox.Text = "0.00";
            AgcAttenValue.Text = "0.00 dB";

            // 알람 상태 초기화 - 모두 정상(녹색)
            SetAlarmStatus(InputSwCurrentAlarm, true);
            // Every indicator starts green. The first timer tick, one second later, rolls each one
            // again.
            SetAlarmStatus(OutputSwCurrentAlarm, true);
            SetAlarmStatus(InputSwVoltageAlarm, true);
            SetAlarmStatus(OutputSwVoltageAlarm, true);
            SetAlarmStatus(OutputLevelAlarm, true);
            SetAlarmStatus(LnaCurrentAlarm, true);

            // 받은 데이터 기준으로 원본 값 저장
            StoreOriginalValues();

            // 초기화 완료
            Dispatcher.BeginInvoke(new Action(() => _isInitialized = true),
                DispatcherPriority.Loaded);
        }

        /// <summary>
        /// A single timer ticks on the UI thread, so the tick handler can write to controls
        /// directly. Calling this twice would leave the first timer running, since its reference is
        /// overwritten.
        /// </summary>
        private void StartMonitoring()
        {
            // 유일한 타이머 생성
            _monitoringTimer = new DispatcherTimer();
            // Each one-second tick redraws every reading and re-rolls all six alarms.
            _monitoringTimer.Interval = TimeSpan.FromSeconds(1);
            _monitoringTimer.Tick += UpdateMonitoringValues;
            _monitoringTimer.Start();
        }

        // 모니터링 값 업데이트 메서드
        private void UpdateMonitoringValues(object? sender, EventArgs e)
        {
            // 온도 업데이트
            TemperatureValue.Text = $"{(25.0 + (_random.NextDouble() * 10)):F2}°C";

            // RF 출력 레벨 업데이트
            RfOutputLevelValue.Text = $"{(-15.0 + (_random.NextDouble() * 10)):F2} dBm";

            // 전류 값 업데이트
            InputSwCurrentValue.Text = $"{120 + _random.Next(-20, 20):F2} mA";
            // Random.Next excludes its upper bound, so this yields 110 to 159 mA and the input
            // switch yields 100 to 139 mA. Formatting an int with F2 appends ".00", for example
            // "147.00 mA".
            OutputSwCurrentValue.Text = $"{135 + _random.Next(-25, 25):F2} mA";

            // 전압 값 업데이트
            InputSwVoltageValue.Text = $"{12.0 + (_random.NextDouble() * 0.5):F2} V";
            OutputSwVoltageValue.Text = $"{12.1 + (_random.NextDouble() * 0.4):F2} V";

            // LNA 전류 업데이트 (LNA가 켜져있을 때만)
            if (_isLnaOn)
            {
                // Yields 70 to 99 mA while the flag is set. Otherwise a fixed zero is shown.
                LnaCurrentValue.Text = $"{85 + _random.Next(-15, 15):F2} mA";
            }
            else
            {
                LnaCurrentValue.Text = "0.00 mA";
            }

            // 알람 상태 시뮬레이션 (랜덤하게 일부 항목에 문제 발생)
            SimulateAlarmStatus();
        }

        /// <summary>
        /// Each of the six indicators is rolled on its own, so several can turn red on the same
        /// tick. With a 0.1 threshold, all six stay green on about 53% of ticks (0.9 to the sixth
        /// power).
        /// </summary>
        private void SimulateAlarmStatus()
        {
            // 각 알람을 개별적으로 체크하여 더 현실적인 시뮬레이션
            var alarms = new Ellipse[]
            {
                InputSwCurrentAlarm, OutputSwCurrentAlarm, InputSwVoltageAlarm,
                OutputSwVoltageAlarm, OutputLevelAlarm, LnaCurrentAlarm
            };

            foreach (var alarm in alarms)
            {
                // 90% 확률로 정상, 10% 확률로 이상
                bool isNormal = _random.NextDouble() > 0.1;
                // NextDouble returns values in [0, 1), so a draw of exactly 0.1 or less counts as
                // abnormal.
                SetAlarmStatus(alarm, isNormal);
            }
        }

        /// <summary>
        /// A new brush is created on every call, once per indicator per second. The colour is the
        /// only state; nothing records which alarms are red.
        /// </summary>
        private void SetAlarmStatus(Ellipse alarmIndicator, bool isNormal)
        {
            if (isNormal)
            {
                alarmIndicator.Fill = new System.Windows.Media.SolidColorBrush(System.Windows.Media.Color.FromRgb(76, 175, 80)); // Green
            }
            else
            {
                alarmIndicator.Fill = new System.Windows.Media.SolidColorBrush(System.Windows.Media.Color.FromRgb(244, 67, 54)); // Red
            }
        }

        /// <summary>
        /// Produces a one-line JSON object, for example {"Command":"LNA_CTRL","Ch":3,"Onoff":"ON"},
        /// and sends it straight away without touching the baseline or the Apply button.
        /// </summary>
        private void OnLnaChannelChanged(int channelNumber, bool isOn)
        {
            // JSON 직렬화
            string jsonData = JsonConvert.SerializeObject(new
            {
                Command = "LNA_CTRL",
                Ch = channelNumber,
                Onoff = isOn ? "ON" : "OFF"
            }, Formatting.None);

            // 즉시 전송
            SendJsonData(jsonData);
        }
        /// <summary>
        /// Builds a LNA_STATUS message with only the ON/OFF string and sends it the same way.
        /// </summary>
        private void OnLnaStatusChanged(bool isOn)
        {
            // JSON 직렬화
            string jsonData = JsonConvert.SerializeObject(new
            {
                Command = "LNA_STATUS",
                Onoff = isOn ? "ON" : "OFF"
            }, Formatting.None);

            // 즉시 전송
            SendJsonData(jsonData);
        }

        // 채널별 오프셋 값 가져오기
        public Dictionary<int, double> GetChannelOffsets()
        {
            // A box whose text does not parse reports 0 for its channel, so a blank box cannot be
            // told apart from a real zero offset. The single out variable is reused because each
            // entry is assigned before the next TryParse runs.
            return new Dictionary<int, double>
            {
                { 1, double.TryParse(Ch1OffsetTextBox.Text, out double val) ? val : 0 },
                { 2, double.TryParse(Ch2OffsetTextBox.Text, out val) ? val : 0 },
                { 3, double.TryParse(Ch3OffsetTextBox.Text, out val) ? val : 0 },
                { 4, double.TryParse(Ch4OffsetTextBox.Text, out val) ? val : 0 },
                { 5, double.TryParse(Ch5OffsetTextBox.Text, out val) ? val : 0 },
                { 6, double.TryParse(Ch6OffsetTextBox.Text, out val) ? val : 0 },
                { 7, double.TryParse(Ch7OffsetTextBox.Text, out val) ? val : 0 },
                { 8, double.TryParse(Ch8OffsetTextBox.Text, out val) ? val : 0 },
                { 9, double.TryParse(Ch9OffsetTextBox.Text, out val) ? val : 0 },
                { 10, double.TryParse(Ch10OffsetTextBox.Text, out val) ? val : 0 }
            };
        }

        // LNA 채널 상태 가져오기
        public Dictionary<int, bool> GetLnaChannelStates()
        {
            // A toggle whose IsChecked is null (the indeterminate state) counts as off.
            return new Dictionary<int, bool>
            {
                { 1, LnaCh1Toggle.IsChecked == true },
                { 2, LnaCh2Toggle.IsChecked == true },
                { 3, LnaCh3Toggle.IsChecked == true },
                { 4, LnaCh4Toggle.IsChecked == true },
                { 5, LnaCh5Toggle.IsChecked == true },
                { 6, LnaCh6Toggle.IsChecked == true },
                { 7, LnaCh7Toggle.IsChecked == true },
                { 8, LnaCh8Toggle.IsChecked == true },
                { 9, LnaCh9Toggle.IsChecked == true },
                { 10, LnaCh10Toggle.IsChecked == true }
            };
        }

        // LNA가 켜져 있는지 확인하는 메서드 (전류 계산에 사용)
        public bool IsLnaOn()
        {
            // Reports the cached flag, not any toggle state or the current reading.
            return _isLnaOn;
        }

        /// <summary>
        /// The channel number comes from the control's x:Name, so renaming a toggle in XAML
        /// silently stops its command. Its Content is flipped to ON/OFF before the number is
        /// parsed, so the label changes even when no message goes out.
        /// </summary>
        private void LnaChannelToggle_Click(object sender, RoutedEventArgs e)
        {
            if (sender is System.Windows.Controls.Primitives.ToggleButton toggle)
            {
                bool isOn = toggle.IsChecked ?? false;
                toggle.Content = isOn ? "ON" : "OFF";

                // 채널 번호 추출 (LnaCh1Toggle -> 1)
                string name = toggle.Name;
                if (name.StartsWith("LnaCh") && name.EndsWith("Toggle"))
                {
                    // The prefix "LnaCh" is 5 characters and "LnaCh" plus "Toggle" is 11. For
                    // "LnaCh10Toggle" (13 characters) this takes Substring(5, 2), which is "10".
                    string channelStr = name.Substring(5, name.Length - 11); // "1" 추출
                    if (int.TryParse(channelStr, out int channelNumber))
                    {
                        OnLnaChannelChanged(channelNumber, isOn);
                    }
                }
            }
        }
        /// <summary>
        /// Unlike the other setpoint handlers, this one always refreshes the "dB" label once the
        /// text parses, even before initialization. Text that does not parse leaves the label
        /// showing the last good value.
        /// </summary>
        private void AgcAttenTextBox_TextChanged(object sender, TextChangedEventArgs e)
        {
            if (sender is TextBox textBox)
            {
                if (double.TryParse(textBox.Text, out double attenValue))
                {
                    // TextChanged can fire while InitializeComponent is still creating elements,
                    // before the label field is assigned, so the null check keeps that first event
                    // from throwing.
                    if (AgcAttenValue != null)
                    {
                        // Change tracking runs only after Loaded, so values set during
                        // construction are treated as the baseline rather than as edits.
                        if (_isInitialized)
                        {
                            textBox.Tag = "Changed";
                            UpdateCurrentValues();
                            UpdateApplyButton();
                        }
                        AgcAttenValue.Text = $"{attenValue:F2} dB"; // 표시용 값 업데이트
                    }
                }
            }
        }
  
        /// <summary>
        /// The message carries the bank read at send time. With no selection, GetRxBankSetting
        /// returns 0.
        /// </summary>
        private void OnLnaCardControlChanged(string status, int code)
        {
            // JSON 직렬화
            string jsonData = JsonConvert.SerializeObject(new
            {
                Command = "LNA_CARD_CONTROL",
                Status = status,
                Code = code,
                RxBank = GetRxBankSetting()
            }, Formatting.None);

            // 즉시 전송
            SendJsonData(jsonData);
        }

        /// <summary>
        /// Rounds to 2 decimals before serializing, so 1.234 goes out as 1.23. Math.Round uses
        /// banker's rounding, so 1.125 becomes 1.12.
        /// </summary>
        private void OnAgcAttenChanged(double attenValue)
        {
            // 소수점 2자리에서 반올림
            attenValue = Math.Round(attenValue, 2);

            // JSON 직렬화
            string jsonData = JsonConvert.SerializeObject(new
            {
                Command = "AGC_ATTEN_CHANGED",
                AttenValue = attenValue
            }, Formatting.None);

            // 즉시 전송
            SendJsonData(jsonData);
        }
   
        // Reset 완료 함수
        public void ResetAllChangedBackgrounds()
        {
            // ResetChangedBackground 메서드를 호출하여 Tag를 초기화
            ResetChangedBackground();
        }

        // 원본 값 저장
        private void StoreOriginalValues()
        {
            // The baseline is rebuilt from scratch, so a box that does not parse right now drops
            // out of tracking until the next rebuild.
            _originalValues.Clear();

            if (double.TryParse(AgcAttenTextBox.Text, out double agc)) _originalValues["AgcAtten"] = agc;
            if (int.TryParse(InputSwCurrentSetValue.Text, out int inputCurrent)) _originalValues["InputSwCurrent"] = inputCurrent;
            if (int.TryParse(OutputSwCurrentSetValue.Text, out int outputCurrent)) _originalValues["OutputSwCurrent"] = outputCurrent;
            if (double.TryParse(InputSwVoltageSetValue.Text, out double inputVoltage)) _originalValues["InputSwVoltage"] = inputVoltage;
            if (double.TryParse(OutputSwVoltageSetValue.Text, out double outputVoltage)) _originalValues["OutputSwVoltage"] = outputVoltage;
            if (int.TryParse(LnaCurrentSetValue.Text, out int lnaCurrent)) _originalValues["LnaCurrent"] = lnaCurrent;
            if (double.TryParse(OutputLevelSetValue.Text, out double outputLevel)) _originalValues["OutputLevel"] = outputLevel;

            // 채널별 오프셋 저장
            for (int i = 1; i <= 10; i++)
            {
                // The offset boxes are looked up by name through the XAML name scope. A missing or
                // renamed box is skipped without error.
                var ch = FindName($"Ch{i}OffsetTextBox") as TextBox;
                if (ch != null && double.TryParse(ch.Text, out double offset))
                    _originalValues[$"Ch{i}Offset"] = offset;
            }

            // The current snapshot is refreshed straight away, so both dictionaries match and a
            // later comparison finds no change.
            UpdateCurrentValues();
        }
        // 현재 값 업데이트
        private void UpdateCurrentValues()
        {
            // This is a full rebuild after any single edit, not an incremental one.
            _currentValues.Clear();

            if (double.TryParse(AgcAttenTextBox.Text, out double agc)) _currentValues["AgcAtten"] = agc;
            if (int.TryParse(InputSwCurrentSetValue.Text, out int inputCurrent)) _currentValues["InputSwCurrent"] = inputCurrent;
            if (int.TryParse(OutputSwCurrentSetValue.Text, out int outputCurrent)) _currentValues["OutputSwCurrent"] = outputCurrent;
            if (double.TryParse(InputSwVoltageSetValue.Text, out double inputVoltage)) _currentValues["InputSwVoltage"] = inputVoltage;
            if (double.TryParse(OutputSwVoltageSetValue.Text, out double outputVoltage)) _currentValues["OutputSwVoltage"] = outputVoltage;
            if (int.TryParse(LnaCurrentSetValue.Text, out int lnaCurrent)) _currentValues["LnaCurrent"] = lnaCurrent;
            if (double.TryParse(OutputLevelSetValue.Text, out double outputLevel)) _currentValues["OutputLevel"] = outputLevel;

            // 채널별 오프셋 업데이트
            for (int i = 1; i <= 10; i++)
            {
                var ch = FindName($"Ch{i}OffsetTextBox") as TextBox;
                if (ch != null && double.TryParse(ch.Text, out double offset))
                    _currentValues[$"Ch{i}Offset"] = offset;
            }
        }
        // Apply 버튼 활성화/비활성화
        private void UpdateApplyButton()
        {
            // Before Loaded, the button keeps whatever state XAML gave it.
            if (!_isInitialized || ApplyChangesButton == null) return;

            bool hasChanges = false;

            foreach (var original in _originalValues)
            {
                if (_currentValues.ContainsKey(original.Key))
                {
                    var originalValue = original.Value;
                    var currentValue = _currentValues[original.Key];

                    // Evaluates true only when the original is not null and Equals returns false.
                    // For example, an original boxed 0.0 against a current 0.5 gives !false, which
                    // is true. A null original makes the whole expression false, so that key never
                    // counts as changed.
                    if (!originalValue?.Equals(currentValue) == true)
                    {
                        hasChanges = true;
                        break;
                    }
                }
            }

            ApplyChangesButton.IsEnabled = hasChanges;
        }
        // 엔터키로 적용
        private void NumericControl_KeyDown(object sender, KeyEventArgs e)
        {
            // Enter applies every pending change, not just the one in the focused box, because
            // ApplyChanges walks the whole baseline.
            if (e.Key == Key.Enter)
            {
                ApplyChanges();
            }
        }
        // Apply 버튼 클릭
        private void ApplyChangesButton_Click(object sender, RoutedEventArgs e)
        {
            ApplyChanges();
        }
        // 실제 변경사항 적용
        private void ApplyChanges()
        {
            // The values sent are re-parsed from the boxes at this moment rather than taken from
            // _currentValues. If a box has since become unparsable, its command is skipped.
            if (!_isInitialized) return;

            // 변경된 값들에 대해서만 이벤트 발생
            foreach (var original in _originalValues)
            {
                string key = original.Key;
                var originalValue = original.Value;

                if (_currentValues.ContainsKey(key))
                {
                    var currentValue = _currentValues[key];

                    // This uses the same null-aware test as UpdateApplyButton, so Apply sends
                    // exactly the keys that enabled the button.
                    if (!originalValue?.Equals(currentValue) == true)
                    {
                        switch (key)
                        {
                            case "AgcAtten":
                                // Integer setpoints go through OnAlarmSettingChanged as doubles,
                                // so every alarm setting is rounded and serialized as a double.
                                if (double.TryParse(AgcAttenTextBox.Text, out double agc))
                                    OnAgcAttenChanged(agc);
                                break;
                            case "InputSwCurrent":
                                if (int.TryParse(InputSwCurrentSetValue.Text, out int inputCurrent))
                                    OnAlarmSettingChanged("INPUT_SW_CURRENT", inputCurrent);
                                break;
                            case "OutputSwCurrent":
                                if (int.TryParse(OutputSwCurrentSetValue.Text, out int outputCurrent))
                                    OnAlarmSettingChanged("OUTPUT_SW_CURRENT", outputCurrent);
                                break;
                            case "InputSwVoltage":
                                if (double.TryParse(InputSwVoltageSetValue.Text, out double inputVoltage))
                                    OnAlarmSettingChanged("INPUT_SW_VOLTAGE", inputVoltage);
                                break;
                            case "OutputSwVoltage":
                                if (double.TryParse(OutputSwVoltageSetValue.Text, out double outputVoltage))
                                    OnAlarmSettingChanged("OUTPUT_SW_VOLTAGE", outputVoltage);
                                break;
                            case "LnaCurrent":
                                if (int.TryParse(LnaCurrentSetValue.Text, out int lnaCurrent))
                                    OnAlarmSettingChanged("LNA_CURRENT", lnaCurrent);
                                break;
                            case "OutputLevel":
                                if (double.TryParse(OutputLevelSetValue.Text, out double outputLevel))
                                    OnAlarmSettingChanged("OUTPUT_LEVEL", outputLevel);
                                break;
                        }

                        // 채널 오프셋 처리
                        if (key.StartsWith("Ch") && key.EndsWith("Offset") &&
                            int.TryParse(key.Substring(2, key.Length - 8), out int channel))
                        {
                            // Channel keys look like "Ch7Offset": skipping "Ch" and dropping the
                            // 6-character "Offset" leaves the number, so "Ch10Offset" (10
                            // characters) gives Substring(2, 2), which is "10". No switch case
                            // matches these keys, so they are handled only here.
                            var ch = FindName($"Ch{channel}OffsetTextBox") as TextBox;
                            if (ch != null && double.TryParse(ch.Text, out double newOffset))
                            {
                                OnChannelOffsetChanged(channel, newOffset);
                            }
                        }
                    }
                }
            }

            // 적용 후 원본값 다시 저장
            StoreOriginalValues();
            // The baseline is re-read and the button is disabled whether or not any message
            // reached the serial link, because SendJsonData reports nothing back.
            ApplyChangesButton.IsEnabled = false;
        }
        // RX Bank 설정값 반환 (1부터 시작하는 값으로 변환)
        public int GetRxBankSetting()
        {
            // ComboBox SelectedIndex는 0부터 시작하지만, 필요에 따라 1부터 시작하는 값으로 변환
            return (RxBankComboBox?.SelectedIndex ?? 0) + 1;
        }
        // RX Bank 설정값 설정 (외부에서 설정할 때)
        public void SetRxBankSetting(int bank)
        {
            // Values outside 1 to 10 are ignored without error. An accepted value changes
            // SelectedIndex, which raises SelectionChanged and sends RX_BANK_CHANGED.
            if (bank >= 1 && bank <= 10) // 1-10 범위
            {
                RxBankComboBox.SelectedIndex = bank - 1;
            }
        }
        // AGC 감쇠값 설정
        public void SetAgcAttenSetting(double atten)
        {
            // Out-of-range values are dropped, not clamped. Inside the range, the value snaps to
            // the nearest quarter: 3.13 times 4 is 12.52, which rounds to 13, giving 3.25. Because
            // of banker's rounding, 3.125 times 4 is 12.5, which rounds to 12, giving 3.00.
            if (atten >= 0.0 && atten <= 120.0)
            {
                // 0.25 step으로 반올림하여 처리
                atten = Math.Round(atten * 4) / 4;
                // Setting the text raises AgcAttenTextBox_TextChanged. After initialization that
                // tags the box as changed and may enable Apply, so a value pushed in from outside
                // shows as a pending edit.
                AgcAttenTextBox.Text = atten.ToString("F2");
                AgcAttenValue.Text = $"{atten:F2} dB";
            }
        }

        /// <summary>
        /// Every outgoing command funnels through here as raw UTF-8 bytes with no terminator added.
        /// Nothing is queued: if no main window, serial object or connection is present, the
        /// message is gone.
        /// </summary>
        private void SendJsonData(string jsonData)
        {
            try
            {
                var mainWindow = Application.Current.MainWindow as MainWindow;
                if (mainWindow != null)
                {
                    var jaySerial = mainWindow.GetJaySerial();
                    // The connection is checked before each send, so commands issued while
                    // disconnected are dropped, not retried.
                    if (jaySerial != null && jaySerial.IsConnected)
                    {
                        byte[] data = System.Text.Encoding.UTF8.GetBytes(jsonData);
                        // After a send call that returns without throwing, every "Changed" tag on
                        // the panel is cleared, including those of edits that were not part of
                        // this message. Any exception from the lookup or the send is caught and
                        // discarded.
                        jaySerial.SendData(data);

                        // 전송 성공 후 Tag 초기화
                        ResetChangedBackground();
                    }
                }
            }
            catch (Exception)
            {
            }
        }
        /// <summary>
        /// The "Changed" marker lives only in each control's Tag. Clearing it here does not touch
        /// the baseline or the Apply button state.
        /// </summary>
        private void ResetChangedBackground()
        {
            // 모든 TextBox와 ComboBox의 Tag를 null로 초기화하여 배경색을 초기화
            var controls = new Control[]
            {
        AgcAttenTextBox, InputSwCurrentSetValue, OutputSwCurrentSetValue,
        InputSwVoltageSetValue, OutputSwVoltageSetValue, LnaCurrentSetValue,
        OutputLevelSetValue
            };

            foreach (var control in controls)
            {
                if (control != null)
                    control.Tag = null; // "Changed" Tag 제거
            }

            // Offset boxes are again found by name, so a box missing from the name scope is
            // skipped.
            for (int i = 1; i <= 10; i++)
            {
                var ch = FindName($"Ch{i}OffsetTextBox") as TextBox;
                if (ch != null) ch.Tag = null; // "Changed" Tag 제거
            }
        }
        // RxBankComboBox 선택 변경 이벤트 핸들러
        private void RxBankComboBox_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            // A SelectedIndex of -1 (cleared selection) sends nothing. This handler does not check
            // _isInitialized, so the SelectedIndex set in InitializeControl can send a bank
            // command during construction if the connection is already up.
            if (sender is ComboBox comboBox && comboBox.SelectedIndex >= 0)
            {
                // 실제 뱅크 번호는 1부터 시작
                int bankNumber = comboBox.SelectedIndex + 1;

                // JSON 데이터 생성 및 전송
                OnRxBankChanged(bankNumber);
            }
        }
        // RX Bank 변경 이벤트 핸들러
        private void OnRxBankChanged(int bankNumber)
        {
            // JSON 직렬화
            string jsonData = JsonConvert.SerializeObject(new
            {
                Command = "RX_BANK_CHANGED",
                BankNumber = bankNumber,
            }, Formatting.None);

            // 즉시 전송
            SendJsonData(jsonData);
        }
        /// <summary>
        /// The six setpoint handlers share one pattern: the box is tagged only when its text parses
        /// as the expected type, so "12.5" in an integer box leaves it untagged and out of the
        /// current snapshot.
        /// </summary>
        private void InputSwCurrentSetValue_TextChanged(object sender, TextChangedEventArgs e)
        {
            if (sender is TextBox textBox)
            {
                // The parsed value is not used. The box is re-read inside UpdateCurrentValues.
                if (int.TryParse(textBox.Text, out int value) && _isInitialized)
                {
                    textBox.Tag = "Changed";
                    UpdateCurrentValues();
                    UpdateApplyButton();
                }
            }
        }

        private void OutputSwCurrentSetValue_TextChanged(object sender, TextChangedEventArgs e)
        {
            if (sender is TextBox textBox)
            {
                if (int.TryParse(textBox.Text, out int value) && _isInitialized)
                {
                    textBox.Tag = "Changed";
                    UpdateCurrentValues();
                    UpdateApplyButton();
                }
            }
        }

        private void InputSwVoltageSetValue_TextChanged(object sender, TextChangedEventArgs e)
        {
            if (sender is TextBox textBox)
            {
                if (double.TryParse(textBox.Text, out double value) && _isInitialized)
                {
                    textBox.Tag = "Changed";
                    UpdateCurrentValues();
                    UpdateApplyButton();
                }
            }
        }

        private void OutputSwVoltageSetValue_TextChanged(object sender, TextChangedEventArgs e)
        {
            if (sender is TextBox textBox)
            {
                if (double.TryParse(textBox.Text, out double value) && _isInitialized)
                {
                    textBox.Tag = "Changed";
                    UpdateCurrentValues();
                    UpdateApplyButton();
                }
            }
        }

        private void LnaCurrentSetValue_TextChanged(object sender, TextChangedEventArgs e)
        {
            if (sender is TextBox textBox)
            {
                if (int.TryParse(textBox.Text, out int value) && _isInitialized)
                {
                    textBox.Tag = "Changed";
                    UpdateCurrentValues();
                    UpdateApplyButton();
                }
            }
        }
        private void OutputLevelSetValue_TextChanged(object sender, TextChangedEventArgs e)
        {
            if (sender is TextBox textBox)
            {
                if (double.TryParse(textBox.Text, out double value) && _isInitialized)
                {
                    textBox.Tag = "Changed";
                    UpdateCurrentValues();
                    UpdateApplyButton();
                }
            }
        }        

        // 알람 설정값 변경 이벤트 핸들러
        private void OnAlarmSettingChanged(string settingType, double value)
        {
            // Values are rounded to 2 decimals and sent with the setting name itself as the
            // Command string, for example {"Command":"LNA_CURRENT","Value":85.0}.
            value = Math.Round(value, 2);
            string jsonData = JsonConvert.SerializeObject(new
            {
                Command = settingType,
                Value = value
            }, Formatting.None);

            SendJsonData(jsonData);
        }
        /// <summary>
        /// All ten offset boxes share this handler. Like the others, it tags and re-evaluates only
        /// for text that parses.
        /// </summary>
        private void ChOffsetTextBox_TextChanged(object sender, TextChangedEventArgs e)
        {
            if (sender is TextBox textBox)
            {
                if (double.TryParse(textBox.Text, out double offsetValue))
                {
                    if (_isInitialized)
                    {
                        textBox.Tag = "Changed";
                        UpdateCurrentValues();
                        UpdateApplyButton();
                    }
                }
            }
        }
        // 채널 오프셋 변경 이벤트 핸들러
        private void OnChannelOffsetChanged(int channel, double offsetValue)
        {
            // 소수점 2자리에서 반올림
            offsetValue = Math.Round(offsetValue, 2);

            // The channel number is taken from the baseline key, and the value is re-read from the
            // box and rounded to 2 decimals.
            string jsonData = JsonConvert.SerializeObject(new
            {
                Command = "CH_OFFSET_CHANGED",
                Channel = channel,
                OffsetValue = offsetValue
            }, Formatting.None);

            SendJsonData(jsonData);
        }
        // 컨트롤 정리
        public void Dispose()
        {
            // Stops further ticks from writing to the controls. Nothing in the shown code restarts
            // monitoring afterwards.
            _monitoringTimer?.Stop();
            _monitoringTimer = null;
        }

        /// <summary>
        /// This handler is empty, so checking channel 1 does nothing extra here. Channel commands
        /// are sent from LnaChannelToggle_Click.
        /// </summary>
        private void LnaCh1Toggle_Checked(object sender, RoutedEventArgs e)
        {
        }
    }
}
