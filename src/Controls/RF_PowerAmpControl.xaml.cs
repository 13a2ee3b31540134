/*
 * Presents a power amplifier's live status, its channel and HPA switches and its per-channel alarm
 * thresholds, but never talks to the device itself: every command leaves as a
 * PowerAmpControlEventArgs whose JsonData carries the request, and the owner calls the public
 * Update methods when replies arrive. Most of those Update methods queue their work on the UI
 * thread with Dispatcher.InvokeAsync, so they return before the screen changes. Threshold editing
 * rests on two dictionaries keyed by alarm type and by "Min"/"Max": _originalThresholds holds the
 * last known device values, and _changedThresholds marks boxes whose text differs from them. Apply
 * sends only the marked alarm types, 300 ms apart, and then moves the baselines. Loaded must have
 * run before a channel change sends requests, and threshold replies for any channel other than the
 * selected one are dropped.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Windows.Shapes;
using zalviNix.Models;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace zalviNix.Controls
{
    public partial class RF_PowerAmpControl : UserControl
    {
        /// <summary>
        /// Set only at the end of the Loaded handler; until then a combo box selection change just
        /// records the channel and sends no threshold request.
        /// </summary>
        private bool _isInitialized = false;
        /// <summary>
        /// True from the moment Apply starts until the last threshold command has gone out, so a
        /// second click during the 300 ms gaps returns at once instead of starting a second send.
        /// </summary>
        private bool _isApplyingChanges = false;
        /// <summary>
        /// Local view of the HPA switch. A click flips it before anything is sent, and device
        /// updates through UpdateHpaAndChannelStatus or UpdateFromJsonData overwrite it, so after a
        /// reply it shows what the device reports.
        /// </summary>
        private bool _hpaEnabled = false;


        
        // 원본 값들을 저장하는 딕셔너리
        private Dictionary<string, Dictionary<string, double?>> _originalThresholds = new Dictionary<string, Dictionary<string, double?>>();
        // 변경된 항목들을 추적하는 딕셔너리
        private Dictionary<string, Dictionary<string, bool>> _changedThresholds = new Dictionary<string, Dictionary<string, bool>>();
        
        // 이벤트 정의
        public event PowerAmpControlEventHandler BankNumChanged;
        public event PowerAmpControlEventHandler HpaSetChanged;
        /// <summary>
        /// Raised for the HPA toggle, the channel toggles and each SET_ALARM_THRESHOLD item; the
        /// JSON in the payload tells the receiver which request it is.
        /// </summary>
        public event PowerAmpControlEventHandler AdditionalSettingChanged;
        public event EventHandler StatusRefreshRequested;
        /// <summary>
        /// Raised for threshold reads; the owner is expected to answer by calling
        /// UpdateAlarmThresholds with the device's reply.
        /// </summary>
        public event PowerAmpControlEventHandler AlarmThresholdChanged;

        // 속성
        public int CurrentBankNum
        {
            // These accessors only store a value; setting them changes nothing on screen.
            // UpdateStatus and UpdateFullStatus write them from queued UI-thread callbacks.
            get => _currentBankNum;
            set => _currentBankNum = value;
        }
        public int CurrentHpaSet
        {
            get => _currentHpaSet;
            set => _currentHpaSet = value;
        }

        // 추가 속성들
        public bool MainTrVoltageHigh
        {
            get => _mainTrVoltageHigh;
            set => _mainTrVoltageHigh = value;
        }
        public bool MainTrCurrentHigh
        {
            get => _mainTrCurrentHigh;
            set => _mainTrCurrentHigh = value;
        }
        public bool DriveTrCurrentHigh
        {
            get => _driveTrCurrentHigh;
            set => _driveTrCurrentHigh = value;
        }
        public bool OutputLevelHigh
        {
            get => _outputLevelHigh;
            set => _outputLevelHigh = value;
        }
        public bool LowGainEnabled
        {
            get => _lowGainEnabled;
            set => _lowGainEnabled = value;
        }
        public bool TemperatureThresholdHigh
        {
            get => _temperatureThresholdHigh;
            set => _temperatureThresholdHigh = value;
        }

        // LNA 상태 속성들
        public int LnaRxBankNum
        {
            // Filled as a group by UpdateFullStatus from the receive side of LnaStatusData; until
            // the first update they hold the field defaults below.
            get => _lnaRxBankNum;
            set => _lnaRxBankNum = value;
        }
        public int LnaSet
        {
            get => _lnaSet;
            set => _lnaSet = value;
        }
        public int LnaYear
        {
            get => _lnaYear;
            set => _lnaYear = value;
        }
        public int LnaMonth
        {
            get => _lnaMonth;
            set => _lnaMonth = value;
        }
        public int LnaDay
        {
            get => _lnaDay;
            set => _lnaDay = value;
        }
        public string LnaOutLevel
        {
            get => _lnaOutLevel;
            set => _lnaOutLevel = value;
        }
        public string LnaInSwitchCurrentStatus
        {
            get => _lnaInSwitchCurrentStatus;
            set => _lnaInSwitchCurrentStatus = value;
        }
        public string LnaOutSwitchCurrentStatus
        {
            get => _lnaOutSwitchCurrentStatus;
            set => _lnaOutSwitchCurrentStatus = value;
        }
        public string LnaVoltageStatus
        {
            get => _lnaVoltageStatus;
            set => _lnaVoltageStatus = value;
        }
        public string LnaDcCurrentStatus
        {
            get => _lnaDcCurrentStatus;
            set => _lnaDcCurrentStatus = value;
        }
        public string LnaDeviceStatus
        {
            get => _lnaDeviceStatus;
            set => _lnaDeviceStatus = value;
        }
        /// <summary>
        /// The six offset values are written together by UpdateOffsetSettings and are otherwise
        /// just stored.
        /// </summary>
        public double RfInputOffsetCh1
        {
            get => _rfInputOffsetCh1;
            set => _rfInputOffsetCh1 = value;
        }

        public double RfInputOffsetCh10
        {
            get => _rfInputOffsetCh10;
            set => _rfInputOffsetCh10 = value;
        }

        public double RfOutputOffsetCh1
        {
            get => _rfOutputOffsetCh1;
            set => _rfOutputOffsetCh1 = value;
        }

        public double RfOutputOffsetCh10
        {
            get => _rfOutputOffsetCh10;
            set => _rfOutputOffsetCh10 = value;
        }

        public double DpdOutputOffsetCh1
        {
            get => _dpdOutputOffsetCh1;
            set => _dpdOutputOffsetCh1 = value;
        }

        public double DpdOutputOffsetCh10
        {
            get => _dpdOutputOffsetCh10;
            set => _dpdOutputOffsetCh10 = value;
        }

        // 필드 변수들
        private int _currentBankNum = 0;
        private int _currentHpaSet = 0;
        private bool _mainTrVoltageHigh = false;
        private bool _mainTrCurrentHigh = false;
        private bool _driveTrCurrentHigh = false;
        private bool _outputLevelHigh = false;
        private bool _lowGainEnabled = false;
        private bool _temperatureThresholdHigh = false;
        private int _lnaRxBankNum = 0;
        private int _lnaSet = 0;
        private int _lnaYear = 0;
        private int _lnaMonth = 0;
        private int _lnaDay = 0;
        /// <summary>
        /// The LNA string fields start as these literal texts and keep them until UpdateFullStatus
        /// copies in the device's strings, which may be null if the status data holds null.
        /// </summary>
        private string _lnaOutLevel = "LOW";
        private string _lnaInSwitchCurrentStatus = "NORMAL";
        private string _lnaOutSwitchCurrentStatus = "NORMAL";
        private string _lnaVoltageStatus = "NORMAL";
        private string _lnaDcCurrentStatus = "NORMAL";
        private string _lnaDeviceStatus = "NORMAL";

        private double _rfInputOffsetCh1 = 0.0;
        private double _rfInputOffsetCh10 = 0.0;
        /// <summary>
        /// Output and DPD offsets start at these non-zero defaults rather than zero and stay so
        /// until UpdateOffsetSettings overwrites them.
        /// </summary>
        private double _rfOutputOffsetCh1 = 0.3;
        private double _rfOutputOffsetCh10 = 0.3;
        private double _dpdOutputOffsetCh1 = 1.0;
        private double _dpdOutputOffsetCh10 = 1.0;

        /// <summary>
        /// Derived from the combo box as SelectedIndex + 1, so index 0 is channel 1 and index 9 is
        /// channel 10. It names the channel for threshold reads and writes and filters incoming
        /// threshold replies.
        /// </summary>
        private int _selectedChannel = 1; // 현재 선택된 채널 (1~10)
        /// <summary>
        /// Filled with keys 1 to 10 in the constructor. ChannelToggleButton_Click indexes it
        /// directly, so a button Tag outside that range throws and ends in the error message box.
        /// </summary>
        private Dictionary<int, bool> _channelStates = new Dictionary<int, bool>(); // 채널별 상태 저장


        public RF_PowerAmpControl()
        {
            InitializeComponent();
            // The baselines must exist before the Loaded handler, because it indexes
            // _originalThresholds by alarm type without checking for the key.
            InitializeChangeTracking();

            // 콤보박스 초기값 설정
            ChannelSelectionComboBox.SelectedIndex = 0;
            
            // 초기 채널 상태 설정
            for (int i = 1; i <= 10; i++)
            {
                // Every channel starts OFF locally. The first device report through
                // UpdateHpaAndChannelStatus or UpdateChannelStatus replaces these values.
                _channelStates[i] = false;
            }
            
            // The Loaded handler fills the threshold boxes and only then sets _isInitialized; the
            // selection made just above therefore sends no request.
            Loaded += RF_PowerAmpControl_Loaded;
            // Must follow InitializeComponent because it writes to the named status TextBlocks;
            // each one shows "--" until UpdatePowerAmpStatus supplies a reading.
            InitializeStatusDisplay(); // 상태 표시 초기화
        }

        private void InitializeChangeTracking()
        {
            // 원본 값들 초기화
            foreach (string alarmType in new string[] { "MainTrCurrent", "MainTrVoltage", "DriveTrCurrent", "OverOutput", "LowGain", "Temperature", "InputSwCurrent", "OutputSwCurrent", "InputSwVoltage", "OutputSwVoltage" })
            {
                // Each of the ten alarm types gets a Min and a Max baseline of 0.0 and two cleared
                // change flags. These type names must match what GetAlarmTypeFromControlName
                // returns and the num{Type}Min / num{Type}Max box names that FindName looks up
                // after Apply.
                _originalThresholds[alarmType] = new Dictionary<string, double?>
                {
                    ["Min"] = 0.0,
                    ["Max"] = 0.0
                };
                _changedThresholds[alarmType] = new Dictionary<string, bool>
                {
                    ["Min"] = false,
                    ["Max"] = false
                };
            }
        }

        private void ChannelSelectionComboBox_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            // An index of -1, as when the selection is cleared, is ignored and the previous
            // channel stays selected.
            if (ChannelSelectionComboBox.SelectedIndex >= 0)
            {
                _selectedChannel = ChannelSelectionComboBox.SelectedIndex + 1;

                // 초기화가 완료된 경우에만 채널 변경 처리
                if (_isInitialized)
                {
                    // Selecting the combo box's fourth entry, for example, sets channel 4 and asks
                    // the device for that channel's thresholds.
                    RefreshAlarmThresholdForChannel(_selectedChannel);
                }
            }
        }

        private void RefreshAlarmThresholdForChannel(int channel)
        {
            try
            {
                // Serialized without indentation this gives, for channel 4,
                // {"CommandType":"GetAlarmThresholds","Channel":4}.
                var getRequest = new
                {
                    CommandType = "GetAlarmThresholds",
                    Channel = channel
                };

                var getRequestJson = JsonConvert.SerializeObject(getRequest, Formatting.None);
                // With no subscriber nothing is sent, yet the change flags and styles below are
                // still cleared.
                AlarmThresholdChanged?.Invoke(this, new PowerAmpControlEventArgs
                {
                    CommandType = PowerAmpCommandType.GET_ALARM_THRESHOLD,
                    JsonData = getRequestJson
                });

                // 변경 추적 초기화
                foreach (string alarmType in _changedThresholds.Keys.ToList())
                {
                    // Clearing the flags means an edit that was never applied is forgotten by the
                    // tracker: it goes out with a later Apply only if that box's text changes
                    // again and differs from its baseline. The boxes keep their old text until
                    // UpdateAlarmThresholds writes the reply.
                    _changedThresholds[alarmType]["Min"] = false;
                    _changedThresholds[alarmType]["Max"] = false;
                }
                // Removes the gold marking together with the flags, so the screen matches the
                // cleared tracking state.
                ResetChangedStyles();
            }
            catch (Exception ex)
            {
                // 새로고침 중 오류 발생 시 무시
            }
        }


        /// <summary>
        /// JSON 데이터를 Serial 통신을 통해 전송
        /// </summary>
        /// <param name="jsonData">전송할 JSON 데이터</param>
        private void SendAlarmThresholdToSerial(string jsonData)
        {
            try
            {
                // Sends the given JSON under the GET_ALARM_THRESHOLD command type; with no
                // subscriber, the user sees a warning instead of a silent drop.
                if (AlarmThresholdChanged != null)
                {
                    AlarmThresholdChanged.Invoke(this, new PowerAmpControlEventArgs
                    {
                        CommandType = PowerAmpCommandType.GET_ALARM_THRESHOLD,
                        JsonData = jsonData
                    });
                }
                else
                {
                    MessageBox.Show("Serial 통신이 연결되지 않았습니다.",
                                   "전송 오류",
                                   MessageBoxButton.OK,
                                   MessageBoxImage.Warning);
                }
            }
            catch (Exception ex)
            {
                MessageBox.Show($"Serial 전송 중 오류가 발생했습니다: {ex.Message}",
                               "전송 오류",
                               MessageBoxButton.OK,
                               MessageBoxImage.Error);
            }
        }

        /// <summary>
        /// 임계값 입력 필드 변경 추적
        /// </summary>
        private void OnThresholdValueChanged(object sender, TextChangedEventArgs e)
        {
            try
            {
                // The alarm type comes from the box's name, not from a Tag, so a threshold box has
                // to be named with one of the ten type strings and with "Min" or "Max".
                if (sender is TextBox textBox)
                {
                    string controlName = textBox.Name;
                    string alarmType = GetAlarmTypeFromControlName(controlName);
                    // Any name without "Min" counts as the Max side, so the naming has to be exact
                    // for Min boxes.
                    string thresholdType = controlName.Contains("Min") ? "Min" : "Max";

                    double? currentValue = null;
                    // Empty, blank or unparsable text becomes null. A null never equals a numeric
                    // baseline, so clearing a box whose baseline is 0.0 marks it as changed.
                    if (!string.IsNullOrWhiteSpace(textBox.Text) && double.TryParse(textBox.Text, out double val))
                    {
                        currentValue = val;
                    }

                    // Names that match no alarm type give "" and are skipped, so an unrelated
                    // TextBox wired to this handler is left alone.
                    if (!string.IsNullOrEmpty(alarmType) && _changedThresholds.ContainsKey(alarmType))
                    {
                        var originalValue = _originalThresholds[alarmType][thresholdType];
                        // The comparison is exact on double?. With a baseline of 0.0, typing "1.5"
                        // gives 1.5 != 0.0 and marks the box, while typing "0" or "0.00" parses to
                        // 0.0 and unmarks it.
                        bool isChanged = originalValue != currentValue;

                        _changedThresholds[alarmType][thresholdType] = isChanged;

                        // 변경된 항목 시각적 표시
                        if (isChanged)
                        {
                            // The gold brush is set as a local value, so it overrides any
                            // Background from the box's style until ResetChangedStyles clears it.
                            textBox.Background = new SolidColorBrush(Colors.Gold);
                        }
                        else
                        {
                            textBox.Background = new SolidColorBrush(Colors.White);
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                // 에러 무시
            }
        }

        private string GetAlarmTypeFromControlName(string controlName)
        {
            // Each check is a plain substring test, taken in this order. "numOutputSwCurrentMax"
            // matches only the OutputSwCurrent test, because "InputSwCurrent" does not occur
            // inside it.
            if (controlName.Contains("MainTrCurrent")) return "MainTrCurrent";
            if (controlName.Contains("MainTrVoltage")) return "MainTrVoltage";
            if (controlName.Contains("DriveTrCurrent")) return "DriveTrCurrent";
            if (controlName.Contains("OverOutput")) return "OverOutput";
            if (controlName.Contains("LowGain")) return "LowGain";
            if (controlName.Contains("Temperature")) return "Temperature";
            if (controlName.Contains("InputSwCurrent")) return "InputSwCurrent";
            if (controlName.Contains("OutputSwCurrent")) return "OutputSwCurrent";
            if (controlName.Contains("InputSwVoltage")) return "InputSwVoltage";
            if (controlName.Contains("OutputSwVoltage")) return "OutputSwVoltage";
            // The empty string tells OnThresholdValueChanged that the box belongs to no tracked
            // alarm.
            return "";
        }

        private void HpaToggleButton_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                // The local state and the button change before the command is raised. If no one
                // handles AdditionalSettingChanged, the button shows the new state though nothing
                // reached the device, until a device update resets it.
                _hpaEnabled = !_hpaEnabled;
                
                // 버튼 상태 업데이트
                if (_hpaEnabled)
                {
                    HpaToggleButton.Content = "HPA ON";
                    HpaToggleButton.Background = new SolidColorBrush(Color.FromRgb(40, 167, 69)); // Green
                }
                else
                {
                    HpaToggleButton.Content = "HPA OFF";
                    HpaToggleButton.Background = new SolidColorBrush(Color.FromRgb(220, 53, 69)); // Red
                }
                
                // For switching on this serializes to {"CommandType":"SetHPA","Enabled":true},
                // sent under SET_PAA_HPA.
                var setCommand = new
                {
                    CommandType = "SetHPA",
                    Enabled = _hpaEnabled
                };

                var setRequestJson = JsonConvert.SerializeObject(setCommand, Formatting.None);
                
                AdditionalSettingChanged?.Invoke(this, new PowerAmpControlEventArgs
                {
                    CommandType = PowerAmpCommandType.SET_PAA_HPA,
                    JsonData = setRequestJson
                });
            }
            catch (Exception ex)
            {
                MessageBox.Show($"HPA 설정 중 오류가 발생했습니다: {ex.Message}", "오류", 
                               MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }

        // 채널 ON/OFF 버튼 클릭 이벤트 처리
        private void ChannelToggleButton_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                if (sender is Button button && button.Tag != null)
                {
                    // Convert.ToInt32 accepts both an int Tag and the string Tag that
                    // UpdateChannelIndicator writes, such as "3".
                    int channelNumber = Convert.ToInt32(button.Tag);
                    
                    // 채널 상태 토글
                    _channelStates[channelNumber] = !_channelStates[channelNumber];
                    
                    // 버튼 UI 업데이트
                    if (_channelStates[channelNumber])
                    {
                        button.Content = "ON";
                        button.Background = new SolidColorBrush(Color.FromRgb(40, 167, 69)); // Green
                    }
                    else
                    {
                        button.Content = "OFF";
                        button.Background = new SolidColorBrush(Color.FromRgb(220, 53, 69)); // Red
                    }
                    
                    // 채널 설정 명령어 생성
                    var setChannelCommand = new
                    {
                        CommandType = "SetChannel",
                        Channel = channelNumber,
                        Enabled = _channelStates[channelNumber]
                    };

                    // For channel 3 being switched on this gives
                    // {"CommandType":"SetChannel","Channel":3,"Enabled":true}, raised with
                    // SET_PAA_TX_BANK.
                    var setChannelJson = JsonConvert.SerializeObject(setChannelCommand, Formatting.None);
                    
                    AdditionalSettingChanged?.Invoke(this, new PowerAmpControlEventArgs
                    {
                        CommandType = PowerAmpCommandType.SET_PAA_TX_BANK,
                        JsonData = setChannelJson
                    });
                }
            }
            catch (Exception ex)
            {
                MessageBox.Show($"채널 설정 중 오류가 발생했습니다: {ex.Message}", "오류", 
                               MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }

        // HPA 및 채널 상태 업데이트 (외부에서 호출)
        public void UpdateHpaAndChannelStatus(bool hpaEnabled, Dictionary<int, bool> channelStates)
        {
            // Queued on the UI thread so the owner may call it from a receive thread; the method
            // returns before the buttons change.
            Dispatcher.InvokeAsync(() =>
            {
                // HPA 상태 업데이트
                _hpaEnabled = hpaEnabled;
                if (_hpaEnabled)
                {
                    HpaToggleButton.Content = "HPA ON";
                    HpaToggleButton.Background = new SolidColorBrush(Color.FromRgb(40, 167, 69));
                }
                else
                {
                    HpaToggleButton.Content = "HPA OFF";
                    HpaToggleButton.Background = new SolidColorBrush(Color.FromRgb(220, 53, 69));
                }

                // 채널 상태 업데이트
                foreach (var kvp in channelStates)
                {
                    int channel = kvp.Key;
                    bool isOn = kvp.Value;
                    
                    // Only channels 1 to 10 are applied. Keys outside that range are skipped, and
                    // channels missing from the input keep their current state, so a partial
                    // report updates only the channels it lists.
                    if (_channelStates.ContainsKey(channel))
                    {
                        _channelStates[channel] = isOn;
                        
                        // 해당 채널 버튼 찾기 및 상태 업데이트
                        var button = FindChannelButton(channel);
                        if (button != null)
                        {
                            if (isOn)
                            {
                                button.Content = "ON";
                                button.Background = new SolidColorBrush(Color.FromRgb(40, 167, 69));
                            }
                            else
                            {
                                button.Content = "OFF";
                                button.Background = new SolidColorBrush(Color.FromRgb(220, 53, 69));
                            }
                        }
                    }
                }
            });
        }

        private Button FindChannelButton(int channel)
        {
            switch (channel)
            {
                case 1: return Ch1ToggleButton;
                case 2: return Ch2ToggleButton;
                case 3: return Ch3ToggleButton;
                case 4: return Ch4ToggleButton;
                case 5: return Ch5ToggleButton;
                case 6: return Ch6ToggleButton;
                case 7: return Ch7ToggleButton;
                case 8: return Ch8ToggleButton;
                case 9: return Ch9ToggleButton;
                case 10: return Ch10ToggleButton;
                default: return null;
            }
        }

        /// <summary>
        /// Writing "0.00" raises TextChanged, which compares 0.0 with the 0.0 baseline and leaves
        /// the box unmarked. Loaded can be raised again when the control re-enters a visual tree,
        /// and each time it resets every threshold box and baseline to zero.
        /// </summary>
        private void RF_PowerAmpControl_Loaded(object sender, RoutedEventArgs e)
        {
            try
            {
                // 원본 값 설정
                if (numMainTrCurrentMin != null)
                {
                    // Eighteen boxes are set here: OverOutput has only a Max box and LowGain only
                    // a Min box, so their other baselines stay at the 0.0 from
                    // InitializeChangeTracking.
                    numMainTrCurrentMin.Text = "0.00";
                    _originalThresholds["MainTrCurrent"]["Min"] = 0.0;
                }
                if (numMainTrCurrentMax != null)
                {
                    numMainTrCurrentMax.Text = "0.00";
                    _originalThresholds["MainTrCurrent"]["Max"] = 0.0;
                }
                if (numMainTrVoltageMin != null)
                {
                    numMainTrVoltageMin.Text = "0.00";
                    _originalThresholds["MainTrVoltage"]["Min"] = 0.0;
                }
                if (numMainTrVoltageMax != null)
                {
                    numMainTrVoltageMax.Text = "0.00";
                    _originalThresholds["MainTrVoltage"]["Max"] = 0.0;
                }
                if (numDriveTrCurrentMin != null)
                {
                    numDriveTrCurrentMin.Text = "0.00";
                    _originalThresholds["DriveTrCurrent"]["Min"] = 0.0;
                }
                if (numDriveTrCurrentMax != null)
                {
                    numDriveTrCurrentMax.Text = "0.00";
                    _originalThresholds["DriveTrCurrent"]["Max"] = 0.0;
                }
                if (numOverOutputMax != null)
                {
                    numOverOutputMax.Text = "0.00";
                    _originalThresholds["OverOutput"]["Max"] = 0.0;
                }
                if (numLowGainMin != null)
                {
                    numLowGainMin.Text = "0.00";
                    _originalThresholds["LowGain"]["Min"] = 0.0;
                }
                if (numTemperatureMin != null)
                {
                    numTemperatureMin.Text = "0.00";
                    _originalThresholds["Temperature"]["Min"] = 0.0;
                }

                if (numTemperatureMax != null)
                {
                    numTemperatureMax.Text = "0.00";
                    _originalThresholds["Temperature"]["Max"] = 0.0;
                }

                if (numInputSwCurrentMin != null)
                {
                    numInputSwCurrentMin.Text = "0.00";
                    _originalThresholds["InputSwCurrent"]["Min"] = 0.0;
                }
                if (numInputSwCurrentMax != null)
                {
                    numInputSwCurrentMax.Text = "0.00";
                    _originalThresholds["InputSwCurrent"]["Max"] = 0.0;
                }
                if (numOutputSwCurrentMin != null)
                {
                    numOutputSwCurrentMin.Text = "0.00";
                    _originalThresholds["OutputSwCurrent"]["Min"] = 0.0;
                }
                if (numOutputSwCurrentMax != null)
                {
                    numOutputSwCurrentMax.Text = "0.00";
                    _originalThresholds["OutputSwCurrent"]["Max"] = 0.0;
                }
                
                if (numInputSwVoltageMin != null)
                {
                    numInputSwVoltageMin.Text = "0.00";
                    _originalThresholds["InputSwVoltage"]["Min"] = 0.0;
                }
                if (numInputSwVoltageMax != null)
                {
                    numInputSwVoltageMax.Text = "0.00";
                    _originalThresholds["InputSwVoltage"]["Max"] = 0.0;
                }
                if (numOutputSwVoltageMin != null)
                {
                    numOutputSwVoltageMin.Text = "0.00";
                    _originalThresholds["OutputSwVoltage"]["Min"] = 0.0;
                }
                if (numOutputSwVoltageMax != null)
                {
                    numOutputSwVoltageMax.Text = "0.00";
                    _originalThresholds["OutputSwVoltage"]["Max"] = 0.0;
                }

                // From here on, changing the channel in the combo box sends a threshold request
                // for the new channel.
                _isInitialized = true;

               
            }
            catch (Exception ex)
            {
                // 초기화 오류 무시
            }
        }

        private void InitializeStatusDisplay()
        {
            // 초기값 설정
            txtDeviceId.Text = "--";
            txtTempVoltage.Text = "--";
            txtDriveCurrentVoltage.Text = "--";
            txtPaBiasVoltage.Text = "--";
            txtPaCurrentVoltage.Text = "--";
            txtTxInputVoltage.Text = "--";
            txtTxOutputVoltage.Text = "--";
            txtTxVswrVoltage.Text = "--";
            txtInputSwBiasVoltage.Text = "--";
            txtInputSwCurrentVoltage.Text = "--";
            txtOutputSwBiasVoltage.Text = "--";
            txtOutputSwCurrentVoltage.Text = "--";
            
            txtTempScaled.Text = "--";
            txtDriveCurrentScaled.Text = "--";
            txtPaBiasScaled.Text = "--";
            txtPaCurrentScaled.Text = "--";
            txtTxInputScaled.Text = "--";
            txtTxOutputScaled.Text = "--";
            txtTxVswrScaled.Text = "--";
            txtInputSwBiasScaled.Text = "--";
            txtInputSwCurrentScaled.Text = "--";
            txtOutputSwBiasScaled.Text = "--";
            txtOutputSwCurrentScaled.Text = "--";
        }

        private void BtnRefreshStatus_Click(object sender, RoutedEventArgs e)
        {
            // Carries no payload; what a refresh fetches is up to the subscriber, whose data comes
            // back through the public Update methods.
            StatusRefreshRequested?.Invoke(this, EventArgs.Empty);
        }
        
        // 숫자 입력 도우미 메서드들
        private void IncreaseNumericValue(TextBox textBox, double step, double min, double max, string format = "F1")
        {
            // The value is stepped, clamped and then formatted. With step 0.5 and range -20 to 20,
            // "19.8" becomes 20.3, is clamped to 20 and is shown as "20.0". Unparsable text is
            // reset to "0.0" without a step.
            if (double.TryParse(textBox.Text, out double value))
            {
                value += step;
                value = Math.Max(min, Math.Min(max, value));
                textBox.Text = value.ToString(format);
            }
            else
            {
                textBox.Text = "0.0";
            }
        }
        
        private void DecreaseNumericValue(TextBox textBox, double step, double min, double max, string format = "F1")
        {
            if (double.TryParse(textBox.Text, out double value))
            {
                // Mirror of IncreaseNumericValue: "-19.8" with step 0.5 gives -20.3, which is
                // clamped to -20 and shown as "-20.0".
                value -= step;
                value = Math.Max(min, Math.Min(max, value));
                textBox.Text = value.ToString(format);
            }
            else
            {
                textBox.Text = "0.0";
            }
        }
        
        private void SetupNumericTextBox(TextBox textBox)
        {
            // 숫자와 소수점만 입력 허용
            textBox.PreviewTextInput += (sender, e) =>
            {
                // Each keystroke's text is checked before it reaches the box, and setting Handled
                // to true discards it.
                string inputText = e.Text;
                
                // 숫자, 소수점, 마이너스(맨 앞에만)만 허용
                if (!Regex.IsMatch(inputText, @"^[0-9.-]*$"))
                {
                    e.Handled = true;
                    return;
                }
                
                string currentText = textBox.Text;
                int cursorPosition = textBox.SelectionStart;
                int selectionLength = textBox.SelectionLength;
                
                // 새로운 텍스트 미리보기
                string newText = currentText.Substring(0, cursorPosition) + inputText + 
                               currentText.Substring(cursorPosition + selectionLength);
                
                // 소수점이 중복되지 않도록 체크
                if (inputText == "." && currentText.Contains(".") && !currentText.Substring(cursorPosition, selectionLength).Contains("."))
                {
                    e.Handled = true;
                    return;
                }
                
                // 마이너스가 맨 앞에만 오도록 체크
                if (inputText == "-")
                {
                    // A minus is accepted only at caret position 0, and only if no other "-"
                    // remains outside the selection.
                    if (cursorPosition != 0) // 맨 앞이 아니면
                    {
                        e.Handled = true;
                        return;
                    }
                    if (currentText.Contains("-") && !currentText.Substring(cursorPosition, selectionLength).Contains("-")) // 이미 마이너스가 있으면
                    {
                        e.Handled = true;
                        return;
                    }
                }
            };
            
            // 붙여넣기 검증
            textBox.PreviewKeyDown += (sender, e) =>
            {
                // Ctrl+V is let through only when the whole clipboard text consists of digits, "."
                // and "-" and parses as a double. "-3.5" passes; "12abc" and an empty clipboard
                // are blocked, because the pattern requires at least one character.
                if (e.Key == Key.V && (Keyboard.Modifiers & ModifierKeys.Control) == ModifierKeys.Control)
                {
                    string clipboardText = Clipboard.GetText();
                    if (!Regex.IsMatch(clipboardText, @"^[0-9.-]+$") || 
                        !double.TryParse(clipboardText, out double paste))
                    {
                        e.Handled = true;
                    }
                }
            };
            
            // 포커스 잃을 때 유효성 검사
            textBox.LostFocus += (sender, e) =>
            {
                // Leaving the box clamps and reformats it: "25.37" becomes "20.0" and "-3.456"
                // becomes "-3.5". Text that does not parse, such as a lone "-", becomes "0.0".
                if (double.TryParse(textBox.Text, out double value))
                {
                    value = Math.Max(-20, Math.Min(20, value)); // -20~20 범위로 제한
                    textBox.Text = value.ToString("F1");
                }
                else
                {
                    textBox.Text = "0.0";
                }
            };
        }

        public void UpdateStatus(int bankNum, int hpaSet)
        {
            // Stores the bank number and HPA setting in their properties on the UI thread; no
            // visible element is touched.
            Dispatcher.InvokeAsync(() =>
            {
                CurrentBankNum = bankNum;
                CurrentHpaSet = hpaSet;
            });
        }
        
        public void UpdateFullStatus(LnaStatusData statusData)
        {
            // PAA 상태 업데이트
            Dispatcher.InvokeAsync(() =>
            {
                // 전송방식 뱅크
                CurrentBankNum = statusData.TxBankNum;
                CurrentHpaSet = statusData.HpaSet;

                // 수신방식 뱅크
                LnaRxBankNum = statusData.RxBankNum;
                LnaSet = statusData.LnaSet;

                // 빌드 날짜
                LnaYear = statusData.Year;
                LnaMonth = statusData.Month;
                LnaDay = statusData.Day;
                

                // 출력 레벨
                LnaOutLevel = statusData.OutLevel;

                // 상태 정보들
                LnaInSwitchCurrentStatus = statusData.InSwitchCurrentStatus;
                LnaOutSwitchCurrentStatus = statusData.OutSwitchCurrentStatus;
                LnaVoltageStatus = statusData.VoltageStatus;
                LnaDcCurrentStatus = statusData.DcCurrentStatus;
                LnaDeviceStatus = statusData.DeviceStatus;
            });
        }

        public void UpdateAdditionalSettings(PowerAmpAdditionalSettings settings)
        {
            Dispatcher.InvokeAsync(() =>
            {
                // The six flags are stored only; this method changes no element on screen.
                MainTrVoltageHigh = settings.MainTrVoltageHigh;
                MainTrCurrentHigh = settings.MainTrCurrentHigh;
                DriveTrCurrentHigh = settings.DriveTrCurrentHigh;
                OutputLevelHigh = settings.OutputLevelHigh;
                LowGainEnabled = settings.LowGainEnabled;
                TemperatureThresholdHigh = settings.TemperatureThresholdHigh;
            });
        }

        public void UpdateOffsetSettings(PowerAmpOffsetSettings settings)
        {
            Dispatcher.InvokeAsync(() =>
            {
                // The offsets are copied one to one on the UI thread and replace the defaults
                // given to the fields.
                RfInputOffsetCh1 = settings.RfInputOffsetCh1;
                RfInputOffsetCh10 = settings.RfInputOffsetCh10;
                RfOutputOffsetCh1 = settings.RfOutputOffsetCh1;
                RfOutputOffsetCh10 = settings.RfOutputOffsetCh10;
                DpdOutputOffsetCh1 = settings.DpdOutputOffsetCh1;
                DpdOutputOffsetCh10 = settings.DpdOutputOffsetCh10;
            });
        }
        
        private void AlarmImage_MouseDown(object sender, MouseButtonEventArgs e)
        {
            // The alarm type comes from the image's Tag and must be one of the six keys of
            // _alarmStates; any other Tag does nothing.
            if (sender is Image image && image.Tag != null)
            {
                string alarmType = image.Tag.ToString();
                if (_alarmStates.ContainsKey(alarmType))
                {
                    // The toggle only changes local state and the picture; no command is raised. A
                    // later UpdateAlarmStates call overwrites the state and redraws the ellipse
                    // and text, but not this image.
                    _alarmStates[alarmType] = !_alarmStates[alarmType];

                    string imagePath = _alarmStates[alarmType]
                        ? "pack://application:,,,/zalviNix;component/Resources/Images/alarm_on.png"
                        : "pack://application:,,,/zalviNix;component/Resources/Images/alarm_off.png";

                    image.Source = new BitmapImage(new Uri(imagePath, UriKind.Absolute));

                    MessageBox.Show($"{alarmType} 알람이 {(_alarmStates[alarmType] ? "활성화" : "비활성화")}되었습니다.");
                }
            }
        }

        /// <summary>
        /// Six alarm types, a subset of the ten threshold types. The same keys are used for image
        /// Tags, for the ell{Key}Alarm and txt{Key}Status element names, and by
        /// UpdateAlarmFromStatusBits.
        /// </summary>
        private Dictionary<string, bool> _alarmStates = new Dictionary<string, bool>
        {
            { "MainTrVoltage", false },
            { "MainTrCurrent", false },
            { "DriveTrCurrent", false },
            { "OverOutput", false },
            { "LowGain", false },
            { "Temperature", false }        
        };

        /// <summary>
        /// Only known keys are copied; unknown keys in the input are dropped. Each state is then
        /// shown on its ell&lt;Type&gt;Alarm light and txt&lt;Type&gt;Status text.
        /// </summary>
        public void UpdateAlarmStates(Dictionary<string, bool> states)
        {
            // This method touches elements directly without the dispatcher, so it must run on the
            // UI thread; UpdateAlarmFromStatusBits calls it from within UpdatePowerAmpStatus's
            // queued callback.
            foreach (var kvp in states)
            {
                if (_alarmStates.ContainsKey(kvp.Key))
                {
                    _alarmStates[kvp.Key] = kvp.Value;
                }
            }

            // All six entries are redrawn, not only the ones in the input, and an element that
            // FindName cannot find is skipped.
            foreach (var kvp in _alarmStates)
            {
                if (FindName($"ell{kvp.Key}Alarm") is Ellipse alarmIndicator)
                {
                    alarmIndicator.Fill = new SolidColorBrush(kvp.Value ? Color.FromRgb(244, 67, 54) : Color.FromRgb(76, 175, 80)); // Red : Green
                }
                if (FindName($"txt{kvp.Key}Status") is TextBlock statusText)
                {
                    statusText.Text = kvp.Value ? "ALARM" : "NORMAL";
                }
            }
        }

        public void UpdateFromJsonData(string jsonData)
        {
            try
            {
                // Any parse error is swallowed by the catch below, and the display then stays as
                // it was.
                var message = JsonConvert.DeserializeObject<PowerAmpMessage>(jsonData);

                if (message?.PaaStatus != null)
                {
                    // This call only queues its work, so the ADC readings can appear after the
                    // channel and HPA changes below.
                    UpdatePowerAmpStatus(message.PaaStatus);

                    // 채널 상태 업데이트
                    if (message.PaaStatus.ActiveChannel.HasValue)
                    {
                        UpdateChannelStatus(message.PaaStatus.ActiveChannel.Value);
                    }

                    // HPA 상태 업데이트
                    if (message.PaaStatus.HpaEnabled.HasValue)
                    {
                        // Unlike the other updates, UpdateHpaButton is called directly, so this
                        // path must run on the UI thread. Because the button changes before the
                        // field, an exception from it leaves _hpaEnabled unchanged, and the catch
                        // swallows it.
                        UpdateHpaButton(message.PaaStatus.HpaEnabled.Value);
                        _hpaEnabled = message.PaaStatus.HpaEnabled.Value;
                    }
                }
            }
            catch (Exception ex)
            {
                // 에러 무시
            }
        }

        public void UpdateChannelStatus(int activeChannel)
        {
            this.Dispatcher.InvokeAsync(() =>
            {
                try
                {
                    // 1. 간단한 텍스트 상태 업데이트
                    string channelStatusText = activeChannel == 0 ? "All Channels OFF" : $"Channel {activeChannel} ON";

                    var txtChannelStatus = this.FindName("txtChannelStatus") as TextBlock;
                    if (txtChannelStatus != null)
                    {
                        txtChannelStatus.Text = channelStatusText;
                        txtChannelStatus.Foreground = activeChannel == 0 ?
                            new SolidColorBrush(Colors.Gray) : new SolidColorBrush(Colors.Green);
                    }

                    // 2. 모든 채널 표시체 상태 업데이트
                    for (int i = 1; i <= 10; i++)
                    {
                        // Exactly one channel is set ON. A value outside 1 to 10, such as 12,
                        // still shows "Channel 12 ON" but turns all ten indicators and local
                        // states OFF.
                        bool isChannelOn = (activeChannel == i);
                        _channelStates[i] = isChannelOn;  // 내부 상태도 업데이트
                        UpdateChannelIndicator(i, isChannelOn);
                    }
                }
                catch (Exception ex)
                {
                    // 일부 UI 요소가 없을 수 있으므로 에러 무시
                }
            });
        }

        private void UpdateChannelIndicator(int channelNumber, bool isOn)
        {
            // Button 컨트롤들 검색
            string buttonName = $"Ch{channelNumber}ToggleButton";
            // Every indicator is looked up by name, and a missing button, check box or LED is
            // skipped. A button, a check box and an LED can therefore coexist for the same
            // channel.
            var chBtn = this.FindName(buttonName) as Button;
            if (chBtn != null)
            {
                chBtn.Content = isOn ? "ON" : "OFF";
                chBtn.Background = isOn ? new SolidColorBrush((Color)ColorConverter.ConvertFromString("#007BFF")) : new SolidColorBrush((Color)ColorConverter.ConvertFromString("#DC3545"));
                // Rewriting the Tag as a string keeps it usable by ChannelToggleButton_Click,
                // which converts it back with Convert.ToInt32.
                chBtn.Tag = channelNumber.ToString(); // Channel 번호를 Tag에 저장
            }

            string chkBoxName = $"chkChannel{channelNumber}";
            var chkBox = this.FindName(chkBoxName) as CheckBox;
            if (chkBox != null)
            {
                chkBox.IsChecked = isOn;
            }

            string ledName = $"ledChannel{channelNumber}";
            var led = this.FindName(ledName) as Ellipse;
            if (led != null)
            {
                led.Fill = isOn ? new SolidColorBrush(Colors.LimeGreen) : new SolidColorBrush(Colors.Gray);
            }
        }

        private void UpdateHpaButton(bool isEnabled)
        {
            // Changes only the button; the caller keeps _hpaEnabled in step. It runs without the
            // dispatcher, so it must be called on the UI thread.
            var hpaButton = this.FindName("HpaToggleButton") as Button;
            if (hpaButton != null)
            {
                hpaButton.Content = isEnabled ? "HPA ON" : "HPA OFF";
                hpaButton.Background = isEnabled ?
                    new SolidColorBrush((Color)ColorConverter.ConvertFromString("#007BFF")) :
                    new SolidColorBrush((Color)ColorConverter.ConvertFromString("#DC3545"));
            }
        }


        public void UpdatePowerAmpStatus(PowerAmpStatus status)
        {
            // Queued on the UI thread. A null DeviceId shows "--", and an ADC entry that is null
            // leaves its two TextBlocks at their previous text.
            Dispatcher.InvokeAsync(() =>
            {
                // Device ID
                txtDeviceId.Text = status.DeviceId ?? "--";
                
                // 상태 비트를 통한 알람 상태 업데이트 (LED)
                if (!string.IsNullOrEmpty(status.StatusBits))
                {
                    // An empty or null StatusBits string leaves the alarm lights as they were
                    // rather than clearing them.
                    UpdateAlarmFromStatusBits(status.StatusBits);
                }
                
                // ADC 값들 업데이트
                if (status.AdcValues != null)
                {
                    // Temperature
                    if (status.AdcValues.Temperature != null)
                    {
                        // Voltages show three decimals and scaled values two, formatted with the
                        // current culture. A Voltage of 1.23456 is shown as "1.235 V", and a
                        // Scaled of 45.678 as "45.68°C".
                        txtTempVoltage.Text = $"{status.AdcValues.Temperature.Voltage:F3} V";
                        txtTempScaled.Text = $"{status.AdcValues.Temperature.Scaled:F2}°C";
                    }
                    
                    // Drive Current
                    if (status.AdcValues.DriveCurrent != null)
                    {
                        txtDriveCurrentVoltage.Text = $"{status.AdcValues.DriveCurrent.Voltage:F3} V";
                        txtDriveCurrentScaled.Text = $"{status.AdcValues.DriveCurrent.Scaled:F2} mA";
                    }
                    
                    // PA Bias
                    if (status.AdcValues.PaBias != null)
                    {
                        txtPaBiasVoltage.Text = $"{status.AdcValues.PaBias.Voltage:F3} V";
                        txtPaBiasScaled.Text = $"{status.AdcValues.PaBias.Scaled:F2}";
                    }
                    
                    // PA Current
                    if (status.AdcValues.PaCurrent != null)
                    {
                        txtPaCurrentVoltage.Text = $"{status.AdcValues.PaCurrent.Voltage:F3} V";
                        txtPaCurrentScaled.Text = $"{status.AdcValues.PaCurrent.Scaled:F2} mA";
                    }
                    
                    // TX Input Det
                    if (status.AdcValues.TxInputDet != null)
                    {
                        txtTxInputVoltage.Text = $"{status.AdcValues.TxInputDet.Voltage:F3} V";
                        txtTxInputScaled.Text = $"{status.AdcValues.TxInputDet.Scaled:F2} dBm";
                    }
                    
                    // TX Output Det
                    if (status.AdcValues.TxOutputDet != null)
                    {
                        txtTxOutputVoltage.Text = $"{status.AdcValues.TxOutputDet.Voltage:F3} V";
                        txtTxOutputScaled.Text = $"{status.AdcValues.TxOutputDet.Scaled:F2} dBm";
                    }

                    // TX VSWR Det
                    if (status.AdcValues.TxVswrDet != null)
                    {
                        txtTxVswrVoltage.Text = $"{status.AdcValues.TxVswrDet.Voltage:F3} V";
                        txtTxVswrScaled.Text = $"{status.AdcValues.TxVswrDet.Scaled:F2} dBm";
                    }

                    // Input SW Bias
                    if (status.AdcValues.InputSwBias != null)
                    {
                        txtInputSwBiasVoltage.Text = $"{status.AdcValues.InputSwBias.Voltage:F3} V";
                        txtInputSwBiasScaled.Text = $"{status.AdcValues.InputSwBias.Scaled:F2} V";
                    }

                    // Input SW Current
                    if (status.AdcValues.InputSwCurrent != null)
                    {
                        txtInputSwCurrentVoltage.Text = $"{status.AdcValues.InputSwCurrent.Voltage:F3} V";
                        txtInputSwCurrentScaled.Text = $"{status.AdcValues.InputSwCurrent.Scaled:F2} mA";
                    }
                    
                    // Output SW Bias
                    if (status.AdcValues.OutputSwBias != null)
                    {
                        txtOutputSwBiasVoltage.Text = $"{status.AdcValues.OutputSwBias.Voltage:F3} V";
                        txtOutputSwBiasScaled.Text = $"{status.AdcValues.OutputSwBias.Scaled:F2} V";
                    }

                    // Output SW Current
                    if (status.AdcValues.OutputSwCurrent != null)
                    {
                        txtOutputSwCurrentVoltage.Text = $"{status.AdcValues.OutputSwCurrent.Voltage:F3} V";
                        txtOutputSwCurrentScaled.Text = $"{status.AdcValues.OutputSwCurrent.Scaled:F2} mA";
                    }
                }
            });
        }
        
        /// <summary>
        /// 모든 알람임계값 적용 버튼 클릭 이벤트
        /// </summary>
        private void ApplyAllThresholdsButton_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                // A send already in progress wins; the flag is released by
                // SendChangedSettingsSequentially when it finishes or fails, by the no-change
                // branch, or by the catch below.
                if (_isApplyingChanges)
                    return;

                _isApplyingChanges = true;

                // MainTrCurrent
                var changedSettings = new Dictionary<string, AlarmThresholdSettings>();
                // An alarm type is sent when either of its sides is flagged, and both sides go out
                // together even if only one was edited.
                if (numMainTrCurrentMin != null && numMainTrCurrentMax != null && IsThresholdChanged("MainTrCurrent"))
                {
                    changedSettings["MainTrCurrent"] = CreateThresholdSettings("MainTrCurrent", numMainTrCurrentMin, numMainTrCurrentMax, "V");
                }
                // MainTrVoltage
                if (numMainTrVoltageMin != null && numMainTrVoltageMax != null && IsThresholdChanged("MainTrVoltage"))
                {
                    changedSettings["MainTrVoltage"] = CreateThresholdSettings("MainTrVoltage", numMainTrVoltageMin, numMainTrVoltageMax, "A");
                }
                // DriveTrCurrent
                if (numDriveTrCurrentMin != null && numDriveTrCurrentMax != null && IsThresholdChanged("DriveTrCurrent"))
                {
                    changedSettings["DriveTrCurrent"] = CreateThresholdSettings("DriveTrCurrent", numDriveTrCurrentMin, numDriveTrCurrentMax, "A");
                }
                // OverOutput
                if (numOverOutputMax != null && IsThresholdChanged("OverOutput"))
                {
                    // The Min side of OverOutput, and the Max side of LowGain below, are passed as
                    // they are. CreateThresholdSettings turns a null or disabled box into a null
                    // value, and that null is serialized with the rest.
                    changedSettings["OverOutput"] = CreateThresholdSettings("OverOutput", numOverOutputMin, numOverOutputMax, "dBm");
                }
                // LowGain
                if (numLowGainMin != null && IsThresholdChanged("LowGain"))
                {
                    changedSettings["LowGain"] = CreateThresholdSettings("LowGain", numLowGainMin, numLowGainMax, "dB");
                }
                // Temperature
                if (numTemperatureMin != null && numTemperatureMax != null && IsThresholdChanged("Temperature"))
                {
                    changedSettings["Temperature"] = CreateThresholdSettings("Temperature", numTemperatureMin, numTemperatureMax, "°C");
                }
                // InputSwCurrent
                if (numInputSwCurrentMin != null && numInputSwCurrentMax != null && IsThresholdChanged("InputSwCurrent"))
                {
                    changedSettings["InputSwCurrent"] = CreateThresholdSettings("InputSwCurrent", numInputSwCurrentMin, numInputSwCurrentMax, "V");
                }
                // OutputSwCurrent
                if (numOutputSwCurrentMin != null && numOutputSwCurrentMax != null && IsThresholdChanged("OutputSwCurrent"))
                {
                    changedSettings["OutputSwCurrent"] = CreateThresholdSettings("OutputSwCurrent", numOutputSwCurrentMin, numOutputSwCurrentMax, "V");
                }
                // InputSwVoltage
                if (numInputSwVoltageMin != null && numInputSwVoltageMax != null && IsThresholdChanged("InputSwVoltage"))
                {
                    changedSettings["InputSwVoltage"] = CreateThresholdSettings("InputSwVoltage", numInputSwVoltageMin, numInputSwVoltageMax, "A");
                }
                // OutputSwVoltage
                if (numOutputSwVoltageMin != null && numOutputSwVoltageMax != null && IsThresholdChanged("OutputSwVoltage"))
                {
                    changedSettings["OutputSwVoltage"] = CreateThresholdSettings("OutputSwVoltage", numOutputSwVoltageMin, numOutputSwVoltageMax, "A");
                }

                // Control returns here at the first await inside the async void method, so the
                // click handler ends while the later items are still waiting to be sent.
                if (changedSettings.Count > 0)
                {
                    // 순차적 전송
                    SendChangedSettingsSequentially(changedSettings);
                }
                else
                {
                    MessageBox.Show("변경된 임계값이 없습니다.\n\n값을 변경한 후 다시 시도해주세요.",
                                   "알림",
                                   MessageBoxButton.OK,
                                   MessageBoxImage.Information);
                    // Nothing was sent, so the flag is released here; otherwise Apply would stay
                    // locked.
                    _isApplyingChanges = false;
                }
            }
            catch (Exception ex)
            {
                // Releases the flag so that a failure while collecting the settings does not lock
                // Apply.
                _isApplyingChanges = false;
                MessageBox.Show($"알람 임계값 적용 중 오류가 발생했습니다:\n{ex.Message}",
                               "오류",
                               MessageBoxButton.OK,
                               MessageBoxImage.Error);
            }
        }

        private bool IsThresholdChanged(string alarmType)
        {
            // An unknown type gives false instead of throwing, because ContainsKey is checked
            // first.
            return _changedThresholds.ContainsKey(alarmType) &&
                   (_changedThresholds[alarmType]["Min"] || _changedThresholds[alarmType]["Max"]);
        }

        private AlarmThresholdSettings CreateThresholdSettings(string alarmType, TextBox minControl, TextBox maxControl, string unit)
        {
            double? minValue = null;
            double? maxValue = null;

            // A disabled, empty or unparsable box gives null for that side. When the settings are
            // sent, the null keeps the previous baseline for that side instead of replacing it.
            if (minControl != null && minControl.IsEnabled && double.TryParse(minControl.Text, out double min))
            {
                minValue = min;
            }

            if (maxControl != null && maxControl.IsEnabled && double.TryParse(maxControl.Text, out double max))
            {
                maxValue = max;
            }

            // The returned settings carry the unrounded values; SendChangedSettingsSequentially
            // rounds them to two decimals when it serializes.
            return new AlarmThresholdSettings
            {
                AlarmType = alarmType,
                MinValue = minValue,
                MaxValue = maxValue
            };
        }

        /// <summary>
        /// 원본 값 업데이트 (적용 후 호출)
        /// </summary>
        private void UpdateOriginalValues()
        {
            // MainTrCurrent
            if (numMainTrCurrentMin != null && double.TryParse(numMainTrCurrentMin.Text, out double mainCurrentMin))
                _originalThresholds["MainTrCurrent"]["Min"] = mainCurrentMin;
            // Each box that parses becomes its alarm type's new baseline, and a box that does not
            // parse keeps the old baseline. Gold backgrounds are left as they are.
            if (numMainTrCurrentMax != null && double.TryParse(numMainTrCurrentMax.Text, out double mainCurrentMax))
                _originalThresholds["MainTrCurrent"]["Max"] = mainCurrentMax;

            // MainTrVoltage
            if (numMainTrVoltageMin != null && double.TryParse(numMainTrVoltageMin.Text, out double mainVoltageMin))
                _originalThresholds["MainTrVoltage"]["Min"] = mainVoltageMin;
            if (numMainTrVoltageMax != null && double.TryParse(numMainTrVoltageMax.Text, out double mainVoltageMax))
                _originalThresholds["MainTrVoltage"]["Max"] = mainVoltageMax;

            // DriveTrCurrent
            if (numDriveTrCurrentMin != null && double.TryParse(numDriveTrCurrentMin.Text, out double driveMin))
                _originalThresholds["DriveTrCurrent"]["Min"] = driveMin;
            if (numDriveTrCurrentMax != null && double.TryParse(numDriveTrCurrentMax.Text, out double driveMax))
                _originalThresholds["DriveTrCurrent"]["Max"] = driveMax;

            // OverOutput
            if (numOverOutputMax != null && double.TryParse(numOverOutputMax.Text, out double overOutputMax))
                _originalThresholds["OverOutput"]["Max"] = overOutputMax;

            // LowGain
            if (numLowGainMin != null && double.TryParse(numLowGainMin.Text, out double lowGainMin))
                _originalThresholds["LowGain"]["Min"] = lowGainMin;

            // Temperature
            if (numTemperatureMin != null && double.TryParse(numTemperatureMin.Text, out double tempMin))
                _originalThresholds["Temperature"]["Min"] = tempMin;
            if (numTemperatureMax != null && double.TryParse(numTemperatureMax.Text, out double tempMax))
                _originalThresholds["Temperature"]["Max"] = tempMax;

            // InputSwCurrent
            if (numInputSwCurrentMin != null && double.TryParse(numInputSwCurrentMin.Text, out double inputSwCurrentMin))
                _originalThresholds["InputSwCurrent"]["Min"] = inputSwCurrentMin;
            if (numInputSwCurrentMax != null && double.TryParse(numInputSwCurrentMax.Text, out double inputSwCurrentMax))
                _originalThresholds["InputSwCurrent"]["Max"] = inputSwCurrentMax;
            
            // OutputSwCurrent
            if (numOutputSwCurrentMin != null && double.TryParse(numOutputSwCurrentMin.Text, out double outputSwCurrentMin))
                _originalThresholds["OutputSwCurrent"]["Min"] = outputSwCurrentMin;
            if (numOutputSwCurrentMax != null && double.TryParse(numOutputSwCurrentMax.Text, out double outputSwCurrentMax))
                _originalThresholds["OutputSwCurrent"]["Max"] = outputSwCurrentMax;

            // InputSwVoltage
            if (numInputSwVoltageMin != null && double.TryParse(numInputSwVoltageMin.Text, out double inputSwVoltageMin))
                _originalThresholds["InputSwVoltage"]["Min"] = inputSwVoltageMin;
            if (numInputSwVoltageMax != null && double.TryParse(numInputSwVoltageMax.Text, out double inputSwVoltageMax))
                _originalThresholds["InputSwVoltage"]["Max"] = inputSwVoltageMax;

            // OutputSwVoltage
            if (numOutputSwVoltageMin != null && double.TryParse(numOutputSwVoltageMin.Text, out double outputSwVoltageMin))
                _originalThresholds["OutputSwVoltage"]["Min"] = outputSwVoltageMin;
            if (numOutputSwVoltageMax != null && double.TryParse(numOutputSwVoltageMax.Text, out double outputSwVoltageMax))
                _originalThresholds["OutputSwVoltage"]["Max"] = outputSwVoltageMax;

            // 변경 추적 초기화
            foreach (string alarmType in _changedThresholds.Keys.ToList())
            {
                // All flags are cleared whatever the text, so every box counts as unchanged until
                // its text changes again.
                _changedThresholds[alarmType]["Min"] = false;
                _changedThresholds[alarmType]["Max"] = false;
            }
        }

        /// <summary>
        /// 변경된 항목 스타일 초기화
        /// </summary>
        private void ResetChangedStyles()
        {
            try
            {
                // FindResource throws when the key is missing; the catch then skips every line
                // below, including the background clearing.
                var normalStyle = (Style)FindResource("ThresholdNumericStyle");

                if (numMainTrCurrentMin != null) numMainTrCurrentMin.Style = normalStyle;
                if (numMainTrCurrentMax != null) numMainTrCurrentMax.Style = normalStyle;
                if (numMainTrVoltageMin != null) numMainTrVoltageMin.Style = normalStyle;
                if (numMainTrVoltageMax != null) numMainTrVoltageMax.Style = normalStyle;
                if (numDriveTrCurrentMin != null) numDriveTrCurrentMin.Style = normalStyle;
                if (numDriveTrCurrentMax != null) numDriveTrCurrentMax.Style = normalStyle;
                if (numOverOutputMax != null) numOverOutputMax.Style = normalStyle;
                if (numLowGainMin != null) numLowGainMin.Style = normalStyle;
                if (numTemperatureMin != null) numTemperatureMin.Style = normalStyle;
                if (numTemperatureMax != null) numTemperatureMax.Style = normalStyle;
                if (numInputSwCurrentMin != null) numInputSwCurrentMin.Style = normalStyle;
                if (numInputSwCurrentMax != null) numInputSwCurrentMax.Style = normalStyle;
                if (numOutputSwCurrentMin != null) numOutputSwCurrentMin.Style = normalStyle;
                if (numOutputSwCurrentMax != null) numOutputSwCurrentMax.Style = normalStyle;
                if (numInputSwVoltageMin != null) numInputSwVoltageMin.Style = normalStyle;
                if (numInputSwVoltageMax != null) numInputSwVoltageMax.Style = normalStyle;
                if (numOutputSwVoltageMin != null) numOutputSwVoltageMin.Style = normalStyle;
                if (numOutputSwVoltageMax != null) numOutputSwVoltageMax.Style = normalStyle;

                // 변경 표시(Gold)는 로컬 Background라 스타일보다 우선하므로 지운다
                foreach (var box in new[] { numMainTrCurrentMin, numMainTrCurrentMax, numMainTrVoltageMin, numMainTrVoltageMax,
                    numDriveTrCurrentMin, numDriveTrCurrentMax, numOverOutputMax, numLowGainMin, numTemperatureMin, numTemperatureMax,
                    numInputSwCurrentMin, numInputSwCurrentMax, numOutputSwCurrentMin, numOutputSwCurrentMax,
                    numInputSwVoltageMin, numInputSwVoltageMax, numOutputSwVoltageMin, numOutputSwVoltageMax })
                {
                    // ClearValue removes the local gold brush, so the Background from the style
                    // shows again; a box that does not exist is skipped.
                    box?.ClearValue(BackgroundProperty);
                }
                
                

            }
            catch (Exception ex)
            {
                // 스타일 오류 무시
            }
        }

        /// <summary>
        /// 채널별 알람 임계값 새로고침 버튼 클릭 이벤트
        /// </summary>
        private void RefreshAlarmThresholdButton_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                // Re-reads the thresholds of the channel already selected; the method it calls
                // handles its own errors.
                RefreshAlarmThresholdForChannel(_selectedChannel);
            }
            catch (Exception ex)
            {
                
                MessageBox.Show($"알람 임계값 새로고침 중 오류가 발생했습니다: {ex.Message}",
                               "오류",
                               MessageBoxButton.OK,
                               MessageBoxImage.Error);
            }
        }

        public void UpdateAlarmThresholds(string jsonData)
        {
            try
            {
                // The expected reply looks like
                // {"alarm_thresholds":{"Channel":2,"MainTrCurrent":{"MinValue":1.0,"MaxValue":2.5},...}}.
                // A reply without "alarm_thresholds" is ignored silently. This method writes the
                // boxes directly and so must run on the UI thread.
                var message = JsonConvert.DeserializeObject<Dictionary<string, object>>(jsonData);

                // alarm_thresholds 데이터 추출
                if (message.ContainsKey("alarm_thresholds"))
                {
                    // The nested object is turned back into JSON text and parsed again, giving a
                    // plain dictionary keyed by alarm type.
                    var thresholds = JsonConvert.DeserializeObject<Dictionary<string, object>>(message["alarm_thresholds"].ToString());

                    // 받은 채널과 현재 선택된 채널이 다르면 무시
                    if (thresholds.ContainsKey("Channel"))
                    {
                        // Integers parsed into object come back from Newtonsoft as long, which
                        // Convert.ToInt32 handles.
                        int receivedChannel = Convert.ToInt32(thresholds["Channel"]);

                        // Replies for another channel are dropped, so a late answer for channel 2
                        // cannot fill the boxes after the user has switched to channel 3. A reply
                        // without "Channel" is applied to whatever channel is selected.
                        if (receivedChannel != _selectedChannel)
                        {
                            return; // 채널이 다르면 UI 업데이트 안함
                        }
                    }

                    // 각 알람 타입별로 UI 업데이트 (Channel 제외)
                    UpdateThresholdFromJson(thresholds, "MainTrCurrent", numMainTrCurrentMin, numMainTrCurrentMax);
                    // Each type is handled on its own; one malformed entry does not stop the
                    // others, because UpdateThresholdFromJson catches its own errors.
                    UpdateThresholdFromJson(thresholds, "MainTrVoltage", numMainTrVoltageMin, numMainTrVoltageMax);
                    UpdateThresholdFromJson(thresholds, "DriveTrCurrent", numDriveTrCurrentMin, numDriveTrCurrentMax);

                    // OverOutput (Max 값만)
                    UpdateThresholdFromJson(thresholds, "OverOutput", null, numOverOutputMax);

                    // LowGain (Min 값만)
                    UpdateThresholdFromJson(thresholds, "LowGain", numLowGainMin, null);

                    // Types absent from the reply keep both their box text and their baseline.
                    UpdateThresholdFromJson(thresholds, "Temperature", numTemperatureMin, numTemperatureMax);
                    UpdateThresholdFromJson(thresholds, "InputSwCurrent", numInputSwCurrentMin, numInputSwCurrentMax);
                    UpdateThresholdFromJson(thresholds, "InputSwVoltage", numInputSwVoltageMin, numInputSwVoltageMax);
                    UpdateThresholdFromJson(thresholds, "OutputSwCurrent", numOutputSwCurrentMin, numOutputSwCurrentMax);
                    UpdateThresholdFromJson(thresholds, "OutputSwVoltage", numOutputSwVoltageMin, numOutputSwVoltageMax);

                    // 업데이트 후 스타일 초기화
                    ResetChangedStyles();
                }
            }
            catch (Exception ex)
            {
                // Only errors at the outer level, such as malformed JSON or a non-numeric Channel,
                // reach this message box.
                MessageBox.Show($"알람 임계값 업데이트 중 오류가 발생했습니다: {ex.Message}",
                               "오류",
                               MessageBoxButton.OK,
                               MessageBoxImage.Error);
            }
        }

        // UpdateAlarmThresholds 메서드 안에서 호출할 헬퍼 메서드
        private void UpdateThresholdFromJson(Dictionary<string, object> thresholds, string alarmType, TextBox minControl, TextBox maxControl)
        {
            try
            {
                if (thresholds.ContainsKey(alarmType))
                {
                    // Every value in the entry has to be a number; a non-numeric one makes this
                    // whole alarm type fail and be skipped by the catch below.
                    var thresholdData = JsonConvert.DeserializeObject<Dictionary<string, double>>(thresholds[alarmType].ToString());

                    if (thresholdData.ContainsKey("MinValue") && minControl != null)
                    {
                        // 기준값을 먼저 바꿔야 OnThresholdValueChanged가 장치 값을 변경으로 표시하지 않는다
                        _originalThresholds[alarmType]["Min"] = thresholdData["MinValue"];
                        // A reply of 2.5 becomes baseline 2.5 and text "2.50"; TextChanged parses
                        // that back to 2.5, equal to the baseline, so the box stays unmarked.
                        minControl.Text = thresholdData["MinValue"].ToString("F2");
                    }

                    if (thresholdData.ContainsKey("MaxValue") && maxControl != null)
                    {
                        // Same rule for the Max side: baseline first, then text, so that the
                        // TextChanged this raises compares against the device value.
                        _originalThresholds[alarmType]["Max"] = thresholdData["MaxValue"];
                        maxControl.Text = thresholdData["MaxValue"].ToString("F2");
                    }
                }
            }
            catch (Exception ex)
            {
                // 개별 항목 오류는 무시하고 계속 진행
            }
        }

        // LED 알람 상태 업데이트
        private void UpdateAlarmFromStatusBits(string statusBits)
        {
            try
            {
                // 16진수 문자열을 정수로 변환
                int bits = Convert.ToInt32(statusBits.Replace("0x", ""), 16);

                // The string is read as hexadecimal after any "0x" is removed. "0x21" gives 33,
                // which sets bits 0 and 5, so MainTrVoltage and Temperature show ALARM and the
                // other four show NORMAL. Bits above 5 are not read.
                var alarmStates = new Dictionary<string, bool>
                {
                    { "MainTrVoltage", (bits & 0x01) != 0 },  // Bit 0
                    { "MainTrCurrent", (bits & 0x02) != 0 },  // Bit 1
                    { "DriveTrCurrent", (bits & 0x04) != 0 }, // Bit 2
                    { "OverOutput", (bits & 0x08) != 0 },     // Bit 3
                    { "LowGain", (bits & 0x10) != 0 },        // Bit 4
                    { "Temperature", (bits & 0x20) != 0 }     // Bit 5
                };

                // UpdateAlarmStates 메서드를 사용하여 업데이트
                UpdateAlarmStates(alarmStates);
            }
            catch (Exception ex)
            {
                // 파싱 오류 무시
            }
        }

        /// <summary>
        /// 변경된 설정들을 순차적으로 전송
        /// </summary>
        private async void SendChangedSettingsSequentially(Dictionary<string, AlarmThresholdSettings> changedSettings)
        {
            try
            {
                // One-based position used to skip the wait after the last item: with three items
                // the waits come after items 1 and 2 only, about 600 ms in all.
                int currentIndex = 1;
                // The channel is captured once, so switching channels during the delays still
                // sends the remaining items to the channel that was edited.
                int selectedChannel = _selectedChannel;
                // Each changed alarm type becomes its own SET_ALARM_THRESHOLD event, one at a
                // time.
                foreach (var setting in changedSettings)
                {
                    string alarmType = setting.Key;

                    // Values are rounded to two decimals; for channel 3, a MainTrCurrent edit with
                    // Min 1.236 and Max 2.5 serializes to
                    // {"AlarmType":"MainTrCurrent","Channel":3,"MinValue":1.24,"MaxValue":2.5}. A
                    // null side is written as null.
                    string thresholdJson = JsonConvert.SerializeObject(new
                    {
                        AlarmType = alarmType,
                        Channel = selectedChannel,
                        MinValue = setting.Value.MinValue.HasValue ? Math.Round(setting.Value.MinValue.Value, 2) : (double?)null,
                        MaxValue = setting.Value.MaxValue.HasValue ? Math.Round(setting.Value.MaxValue.Value, 2) : (double?)null
                    }, Newtonsoft.Json.Formatting.None);

                    // Serial 통신으로 즉시 전송
                    AdditionalSettingChanged?.Invoke(this, new PowerAmpControlEventArgs
                    {
                        CommandType = PowerAmpCommandType.SET_ALARM_THRESHOLD,
                        JsonData = thresholdJson
                    });

                    // 마지막이 아니면 잠시 대기
                    if (currentIndex < changedSettings.Count)
                    {
                        // Started from a UI event, the method resumes after each delay on the UI
                        // thread, so the UI can respond between items.
                        await Task.Delay(300);
                    }

                    currentIndex++;
                }

                // 모든 명령 전송 완료 후 UI 업데이트
                Dispatcher.Invoke(() =>
                {
                    // Only the values sent become the baseline, without any device
                    // acknowledgement. A box edited during the delays is checked again against it,
                    // so its edit stays marked and goes out with the next apply.
                    foreach (var setting in changedSettings)
                    {
                        // A null side, from a disabled or unparsable box, keeps its previous
                        // baseline because of ??.
                        _originalThresholds[setting.Key]["Min"] = setting.Value.MinValue ?? _originalThresholds[setting.Key]["Min"];
                        _originalThresholds[setting.Key]["Max"] = setting.Value.MaxValue ?? _originalThresholds[setting.Key]["Max"];
                    }
                    ResetChangedStyles();
                    foreach (string alarmType in _changedThresholds.Keys.ToList())
                    {
                        // Running the change handler again with a null event argument, which it
                        // does not use, rebuilds the flags and gold marks against the new
                        // baselines. This is what keeps edits made during the delays marked.
                        if (FindName($"num{alarmType}Min") is TextBox minBox && minBox.IsEnabled) OnThresholdValueChanged(minBox, null);
                        if (FindName($"num{alarmType}Max") is TextBox maxBox && maxBox.IsEnabled) OnThresholdValueChanged(maxBox, null);
                    }
                    // Released only once the baselines are updated, so another Apply cannot read
                    // stale flags while the send is still in progress.
                    _isApplyingChanges = false;
                });
            }
            catch (Exception ex)
            {
                // Any failure while sending also unlocks Apply and is shown to the user; items
                // sent before the failure have already been raised.
                Dispatcher.Invoke(() =>
                {
                    _isApplyingChanges = false;
                    MessageBox.Show($"데이터 전송 중 오류가 발생했습니다: {ex.Message}",
                                   "전송 오류",
                                   MessageBoxButton.OK,
                                   MessageBoxImage.Error);
                });
            }
        }

        /// <summary>
        /// Every event that carries a command uses this signature; StatusRefreshRequested is the
        /// only event that uses plain EventHandler.
        /// </summary>
        public delegate void PowerAmpControlEventHandler(object sender, PowerAmpControlEventArgs e);
    }
}
