using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Text.Json;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Threading;
using System.Text.Json.Serialization;
using System.IO;
using System.Collections.ObjectModel;

namespace zalviNix.Controls
{
    public partial class IntegratedControl : UserControl
    {
        private DispatcherTimer? _periodicSendTimer;
        private bool _isPeriodicSending = false;
        private int _sendCounter = 0;  // 송신 카운터
        private const string CAN_SETTINGS_FILE = "can_settings.json";

        // 메시지 리스트 ObservableCollection
        private ObservableCollection<CanMessageItem> _canMessages;

        // 순차 송신을 위한 타이머
        private int _sequentialSendIndex = 0;
        private DispatcherTimer? _sequentialSendTimer;

        // 초기화 여부 확인
        private bool _isInitialized = false;

        /// <summary>
        /// The collection is created and bound before LoadCanSettings so loading can fill it, and
        /// _isInitialized stays false until the end so the TextChanged and SelectionChanged events
        /// raised while the form is filled do not save half-loaded settings back to the file.
        /// </summary>
        public IntegratedControl()
        {
            InitializeComponent();

            // ObservableCollection 초기화
            _canMessages = new ObservableCollection<CanMessageItem>();
            // This handler attaches PropertyChanged only once _isInitialized is true, so every
            // item added during construction (loaded or sample) must be hooked by hand. Items
            // added later are hooked here.
            _canMessages.CollectionChanged += CanMessages_CollectionChanged;  // 컬렉션 변경 이벤트 연결
            dgCanMessages.ItemsSource = _canMessages;
            
            // The periodic timer must exist before LoadCanSettings writes txtSendInterval, so that
            // SendInterval_TextChanged can apply the saved interval to it.
            _periodicSendTimer = new DispatcherTimer();
            _periodicSendTimer.Interval = TimeSpan.FromSeconds(1);
            _periodicSendTimer.Tick += PeriodicSendTimer_Tick;
            
            // 순차 송신용 타이머 초기화
            _sequentialSendTimer = new DispatcherTimer();
            // Sequential sending paces one row per tick, so a list of N rows takes about N × 100
            // ms, plus one more tick to stop.
            _sequentialSendTimer.Interval = TimeSpan.FromMilliseconds(100); // 100ms 간격으로 송신
            _sequentialSendTimer.Tick += SequentialSendTimer_Tick;
            
            // CAN 설정 로드 (UI 로드 후 초기화)
            LoadCanSettings();
            
            // 프로그램 시작 시 Calculated CAN ID 초기화
            CalculateInitialCanId();
            
            // 초기화 완료 표시
            _isInitialized = true;
        }
        
        /// <summary>
        /// 프로그램 시작 시 CAN ID를 초기화 (기본 설정값으로 계산)
        /// </summary>
        private void CalculateInitialCanId()
        {
            // This runs after LoadCanSettings, so the shown ID reflects the loaded field values
            // rather than the XAML defaults.
            CalculateCanIdRealtime();
        }

        /// <summary>
        /// CAN ID 필드 변경 시 실시간으로 계산 및 저장
        /// </summary>
        private void CanIdField_TextChanged(object sender, TextChangedEventArgs e)
        {
            // This also fires during InitializeComponent, before every TextBox exists. That is why
            // CalculateCanIdRealtime reads the fields through null checks.
            CalculateCanIdRealtime();
            
            // 초기화가 완료된 후에만 저장 실행
            if (_isInitialized)
            {
                SaveCanSettings();
            }
        }
        
        /// <summary>
        /// 실시간으로 CAN ID 계산 (에러 발생해도 기본값 사용)
        /// </summary>
        private void CalculateCanIdRealtime()
        {
            // Each field falls back to its default on any parse or range error, so a half-typed
            // value never blanks the result. With the defaults 0x123, 0x01, 1, 0x01 and 0x1, the
            // result is 0x048C0C09.
            try
            {
                // 각 필드 값을 안전하게 가져오기 (null 체크 포함)
                uint identifier = ParseHexFieldSafe(txtIdentifier?.Text, 11, 0x123);
                uint frameIndex = ParseHexFieldSafe(txtFrameIndex?.Text, 7, 0x01);
                // Start bit is parsed as decimal with one bit, so only 0 or 1 pass. Any other
                // value falls back to 1.
                uint startBit = ParseDecimalFieldSafe(txtStartBit?.Text, 1, 0x01);
                uint frameCount = ParseHexFieldSafe(txtFrameCount?.Text, 7, 0x01);
                uint msgId = ParseHexFieldSafe(txtMsgId?.Text, 3, 0x01);
                
                // CAN ID 계산 (29비트)
                uint canId = (identifier << 18) | 
                            (frameIndex << 11) | 
                            (startBit << 10) | 
                            (frameCount << 3) | 
                            msgId;
                
                // 결과 표시 (null 체크)
                if (txtResultCanId != null)
                {
                    // X8 pads to eight hex digits. The 29-bit maximum, 0x1FFFFFFF, still fits in
                    // that width.
                    txtResultCanId.Text = $"0x{canId:X8}";
                }
            }
            catch
            {
                // 아무것도 하지 않음 - 기존 값 유지
            }
        }
        
        /// <summary>
        /// 16진수 필드를 안전하게 파싱 (에러 시 기본값 반환)
        /// </summary>
        private uint ParseHexFieldSafe(string? input, int maxBits, uint defaultValue)
        {
            try
            {
                // The empty field name only shapes the exception text, and that text is discarded
                // here.
                return ParseHexField(input, "", maxBits);
            }
            catch
            {
                return defaultValue;
            }
        }
        
        /// <summary>
        /// 10진수 필드를 안전하게 파싱 (에러 시 기본값 반환)
        /// </summary>
        private uint ParseDecimalFieldSafe(string? input, int maxBits, uint defaultValue)
        {
            try
            {
                return ParseDecimalField(input, "", maxBits);
            }
            catch
            {
                return defaultValue;
            }
        }
        
        /// <summary>
        /// CAN 설정 로드
        /// </summary>
        private void LoadCanSettings()
        {
            try
            {
                // The path is relative, so the file is resolved against the process working
                // directory.
                if (File.Exists(CAN_SETTINGS_FILE))
                {
                    var json = File.ReadAllText(CAN_SETTINGS_FILE);
                    // Case-insensitive matching lets the file load even if property casing differs
                    // from what SaveCanSettings writes.
                    var options = new JsonSerializerOptions
                    {
                        PropertyNameCaseInsensitive = true,
                        WriteIndented = true
                    };
                    
                    // A file that is not valid JSON throws, and the catch below replaces the list
                    // with one sample row.
                    var loadedSettings = JsonSerializer.Deserialize<CanSettings>(json, options);
                    if (loadedSettings != null)
                    {
                        // CAN Configuration Settings 불러오기
                        if (txtIdentifier != null)
                            txtIdentifier.Text = loadedSettings.Identifier;
                        if (txtFrameIndex != null)
                            txtFrameIndex.Text = loadedSettings.FrameIndex;
                        if (txtStartBit != null)
                            txtStartBit.Text = loadedSettings.StartBit;
                        if (txtFrameCount != null)
                            txtFrameCount.Text = loadedSettings.FrameCount;
                        if (txtMsgId != null)
                            txtMsgId.Text = loadedSettings.MsgId;
                        
                        // Send Settings 불러오기
                        if (txtSendInterval != null)
                            txtSendInterval.Text = loadedSettings.SendInterval;
                        // An out-of-range saved index is ignored, and the XAML default of 500 kbps
                        // (index 2) stays selected.
                        if (cbCanSpeed != null && loadedSettings.CanSpeed >= 0 && loadedSettings.CanSpeed < cbCanSpeed.Items.Count)
                            cbCanSpeed.SelectedIndex = loadedSettings.CanSpeed;
                        
                        // 송신 메시지 리스트 불러오기
                        _canMessages.Clear();
                        
                        // A file that holds settings but an empty or missing list still gets one
                        // sample row, so the grid is never empty after loading.
                        if (loadedSettings.Messages != null && loadedSettings.Messages.Count > 0)
                        {
                            foreach (var msg in loadedSettings.Messages)
                            {
                                // Null fields from the file get the same defaults that
                                // SaveCanSettings writes, so a missing value round-trips to a
                                // usable row.
                                var newMessage = new CanMessageItem
                                {
                                    Index = msg.Index,
                                    CanId = msg.CanId ?? "0x123",
                                    Data = msg.Data ?? "00 00 00 00 00 00 00 00",
                                    Description = msg.Description ?? "",
                                    IsSelected = false  // 로드 시 선택 상태는 항상 false로 시작
                                };
                                // PropertyChanged 이벤트 연결
                                newMessage.PropertyChanged += CanMessageItem_PropertyChanged;
                                // Adding here does not trigger a save, because _isInitialized is
                                // still false during construction.
                                _canMessages.Add(newMessage);
                            }
                            
                            // 로드 후 인덱스 재정렬
                            ReorderMessageIndexes();
                        }
                        else
                        {
                            // 저장된 메시지가 없으면 샘플 추가
                            var sampleMessage = new CanMessageItem
                            {
                                Index = 1,
                                CanId = "0x123",
                                Data = "00 00 00 00 23 04 00 00",
                                Description = "샘플 메시지 1",
                                IsSelected = false
                            };
                            // PropertyChanged 이벤트 연결
                            sampleMessage.PropertyChanged += CanMessageItem_PropertyChanged;
                            // This sample row is hooked by hand, like the loaded rows, because the
                            // collection handler is not active yet.
                            _canMessages.Add(sampleMessage);
                        }
                    }
                }
                else
                {
                    // 파일이 없는 경우 기본 샘플 메시지 1개 추가
                    _canMessages.Clear();
                    
                    // This is the same sample row as the other two fallback paths. Keep all three
                    // identical if the default changes.
                    var sampleMessage = new CanMessageItem
                    {
                        Index = 1,
                        CanId = "0x123",
                        Data = "00 00 00 00 23 04 00 00",
                        Description = "샘플 메시지 1",
                        IsSelected = false
                    };
                    // PropertyChanged 이벤트 연결
                    sampleMessage.PropertyChanged += CanMessageItem_PropertyChanged;
                    _canMessages.Add(sampleMessage);
                }
            }
            catch (Exception)
            {
                // 오류 발생 시에도 기본 샘플 메시지 1개 추가
                _canMessages.Clear();
                
                // An error partway through the load clears anything already added, leaving exactly
                // one sample row.
                var sampleMessage = new CanMessageItem
                {
                    Index = 1,
                    CanId = "0x123",
                    Data = "00 00 00 00 23 04 00 00",
                    Description = "샘플 메시지 1",
                    IsSelected = false
                };
                // PropertyChanged 이벤트 연결
                sampleMessage.PropertyChanged += CanMessageItem_PropertyChanged;
                _canMessages.Add(sampleMessage);
            }
        }
        
        /// <summary>
        /// CAN 설정 저장
        /// </summary>
        private void SaveCanSettings()
        {
            // Every edit, selection change and row change calls this. The whole file is rewritten
            // each time.
            try
            {
                // 초기화가 완료되지 않았으면 저장하지 않음
                if (!_isInitialized)
                    return;
                    
                // The ?? fallbacks only apply while a TextBox is null. They match the XAML
                // defaults.
                var settings = new CanSettings
                {
                    Identifier = txtIdentifier?.Text ?? "0x123",
                    FrameIndex = txtFrameIndex?.Text ?? "0x01",
                    StartBit = txtStartBit?.Text ?? "1",
                    FrameCount = txtFrameCount?.Text ?? "0x01",
                    MsgId = txtMsgId?.Text ?? "0x1"
                    // CalculatedCanId는 저장하지 않음 - 로드 시 자동 계산됨
                };
                
                // Send Settings 저장
                if (txtSendInterval != null)
                    settings.SendInterval = txtSendInterval.Text;
                if (cbCanSpeed != null)
                    settings.CanSpeed = cbCanSpeed.SelectedIndex;
                
                // 송신 메시지 리스트 저장 (순수 CanMessageItem 객체만)
                settings.Messages = new List<CanMessageItem>();
                // Rows are copied so that IsSelected is always stored as false. Checkbox state
                // never persists across runs.
                if (_canMessages != null && _canMessages.Count > 0)
                {
                    foreach (var msg in _canMessages)
                    {
                        var pureMessage = new CanMessageItem
                        {
                            Index = msg.Index,
                            CanId = msg.CanId ?? "0x123",
                            Data = msg.Data ?? "00 00 00 00 00 00 00 00",
                            Description = msg.Description ?? "",
                            IsSelected = false  // 체크박스 상태는 항상 false로 저장
                        };
                        settings.Messages.Add(pureMessage);
                    }
                }
                
                // With no naming policy, the JSON keys are the C# property names exactly as
                // written.
                var options = new JsonSerializerOptions
                {
                    WriteIndented = true,
                    PropertyNamingPolicy = null  // PascalCase 유지
                };
                
                var json = JsonSerializer.Serialize(settings, options);
                // WriteAllText overwrites the whole file. A failure here is logged rather than
                // thrown, so editing continues.
                File.WriteAllText(CAN_SETTINGS_FILE, json);
            }
            catch (Exception ex)
            {
                // Save errors go only to the on-screen log, and nothing is retried.
                AddToLog($"설정 저장 오류: {ex.Message}");
            }
        }
        
        /// <summary>
        /// CAN 속도 변경 이벤트
        /// </summary>
        private void CanSpeed_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            // 초기화가 완료된 후에만 실행
            if (_isInitialized)
            {
                // The XAML sets SelectedIndex=2 during InitializeComponent, which raises this
                // event before initialization is complete. The guard keeps that from saving.
                SaveCanSettings();
            }
        }


        /// <summary>
        /// 16진수 CAN ID 유효성 검사 (0x 접두사 포함)
        /// </summary>
        /// <param name="canId">검사할 CAN ID</param>
        /// <returns>유효한 경우 true</returns>
        private bool IsValidHexCanId(string canId)
        {
            // Rules: the value must carry a 0x prefix, have 1–8 hex digits, and be at most
            // 0x1FFFFFFF. For example, "0x20000000" is rejected and "0x1FFFFFFF" is accepted.
            if (string.IsNullOrWhiteSpace(canId))
                return false;
                
            // 0x로 시작하는지 확인
            if (!canId.StartsWith("0x", StringComparison.OrdinalIgnoreCase))
                return false;
                
            // 0x 제거 후 16진수 확인
            string hexPart = canId.Substring(2);
            if (hexPart.Length == 0 || hexPart.Length > 8)  // 최대 8자리 (29비트)
                return false;
                
            // 16진수 문자 확인
            foreach (char c in hexPart)
            {
                if (!(c >= '0' && c <= '9') && 
                    !(c >= 'A' && c <= 'F') && 
                    !(c >= 'a' && c <= 'f'))
                    return false;
            }
            
            // 16진수로 파싱하여 유효성 확인
            if (uint.TryParse(hexPart, System.Globalization.NumberStyles.HexNumber, null, out uint canIdValue))
            {
                // Eight hex digits can hold up to 32 bits, so this range check is what limits the
                // ID to 29 bits.
                return canIdValue <= 0x1FFFFFFF;  // 29비트 최대값
            }
            
            return false;
        }

        /// <summary>
        /// CAN ID Calculated 버튼 클릭 이벤트
        /// Identifier (11비트) + Frame Index (7비트) + Start bit (1비트) + Frame Count (7비트) + MSG ID (3비트) = 29비트 CAN ID
        /// </summary>
        private void CalculateCanId_Click(object sender, RoutedEventArgs e)
        {
            // Unlike the realtime path, errors here are shown to the user and the previous result
            // is left in place.
            try
            {
                // 각 필드 값을 16진수로 파싱
                uint identifier = ParseHexField(txtIdentifier.Text, "식별자", 11);
                uint frameIndex = ParseHexField(txtFrameIndex.Text, "프레임 Index", 7);
                uint startBit = ParseDecimalField(txtStartBit.Text, "시작 bit", 1);
                uint frameCount = ParseHexField(txtFrameCount.Text, "프레임 개수", 7);
                uint msgId = ParseHexField(txtMsgId.Text, "MSG ID", 3);
                
                // CAN ID 계산 (29비트)
                // [28:18] Identifier (11비트) - 실제 조합 CAN ID
                // [17:11] Frame Index (7비트) - 현재 송신창 (성능평가 메시지) take sequence number
                // [10] Start bit (1비트) - 응답 옵션 (0: 0bit, 1: 5bit)
                // [9:3] Frame Count (7비트) - 총 송신 메시지 개수
                // [2:0] MSG ID (3비트) - 추가 옵션
                uint canId = (identifier << 18) | 
                            (frameIndex << 11) | 
                            (startBit << 10) | 
                            (frameCount << 3) | 
                            msgId;
                
                // 결과 표시
                txtResultCanId.Text = $"0x{canId:X8}";
            }
            catch (Exception ex)
            {
                MessageBox.Show(ex.Message, "입력 오류", MessageBoxButton.OK, MessageBoxImage.Warning);
            }
        }

        /// <summary>
        /// 16진수 필드 파싱
        /// </summary>
        private uint ParseHexField(string? input, string fieldName, int maxBits)
        {
            // Leading and trailing whitespace is trimmed, and the 0x prefix is optional. So "7FF"
            // and " 0x7ff " both parse to 0x7FF.
            if (string.IsNullOrWhiteSpace(input))
                throw new Exception($"{fieldName} 값을 입력하세요.");
            
            // 0x 접두사 제거
            string hexValue = input.Trim();
            if (hexValue.StartsWith("0x", StringComparison.OrdinalIgnoreCase))
                hexValue = hexValue.Substring(2);
            
            // 16진수 파싱
            if (!uint.TryParse(hexValue, System.Globalization.NumberStyles.HexNumber, null, out uint value))
                throw new Exception($"{fieldName} 값이 올바른 16진수가 아닙니다.");
            
            // 비트 수를 기반으로 최대값 계산
            uint maxValue = (uint)((1 << maxBits) - 1);
            // The maximum is 2^maxBits − 1. For example, 11 bits gives 0x7FF and 3 bits gives 0x7.
            // This shift only holds for maxBits below 31.
            if (value > maxValue)
                throw new Exception($"{fieldName} 값이 범위를 초과했습니다. (최대: 0x{maxValue:X})");
            
            return value;
        }
        
        /// <summary>
        /// 10진수 필드 파싱 (Start bit용)
        /// </summary>
        private uint ParseDecimalField(string? input, string fieldName, int maxBits)
        {
            if (string.IsNullOrWhiteSpace(input))
                throw new Exception($"{fieldName} 값을 입력하세요.");
            
            // 10진수 파싱
            if (!uint.TryParse(input.Trim(), out uint value))
                throw new Exception($"{fieldName} 값이 올바른 숫자가 아닙니다.");
            
            // 비트 수를 기반으로 최대값 계산
            uint maxValue = (uint)((1 << maxBits) - 1);
            // For the one-bit start field this allows only 0 and 1.
            if (value > maxValue)
                throw new Exception($"{fieldName} 값이 범위를 초과했습니다. (최대: {maxValue})");
            
            return value;
        }

        /// <summary>
        /// Table 관리 버튼 클릭 이벤트
        /// </summary>
        private void TableManagementButton_Click(object sender, RoutedEventArgs e)
        {
        }

        /// <summary>
        /// (CAN메시지송신 ) 이벤트
        /// </summary>
        private void CanSendButton_Click(object sender, RoutedEventArgs e)
        {
            // 선택된 메시지 송신
            SendSelectedRow_Click(sender, e);
        }

        /// <summary>
        /// 16진수 문자열을 CAN 데이터 바이트 배열로 변환
        /// </summary>
        /// <param name="hexString">16진수 문자열 (예: "AA 00 00 FF")</param>
        /// <returns>CAN 데이터 배열 (변환 실패 시 null)</returns>
        private byte[]? ConvertHexStringToBytes(string hexString)
        {
            // Spaces and dashes are stripped, so "AA 00 FF" and "AA-00-FF" both give {0xAA, 0x00,
            // 0xFF}.
            try
            {
                // 공백 및 '-' 기호 제거하고 대문자로 변환 (다양한 형식 지원)
                hexString = hexString.Replace(" ", "").Replace("-", "").ToUpper();
                
                // 짝수 길이 확인
                if (hexString.Length % 2 != 0)
                {
                    // 홀수 길이인 경우 앞에 0을 추가
                    hexString = "0" + hexString;
                }
                
                // 입력 길이에 맞는 바이트 배열 생성
                byte[] data = new byte[hexString.Length / 2];
                
                // 2자리씩 끊어서 바이트로 변환
                for (int i = 0; i < hexString.Length; i += 2)
                {
                    // An odd digit count is padded at the front, so "ABC" becomes {0x0A, 0xBC}.
                    // Any non-hex pair throws, and the method then returns null. Empty input gives
                    // an empty array.
                    data[i / 2] = Convert.ToByte(hexString.Substring(i, 2), 16);
                }
                
                return data;
            }
            catch
            {
                return null;
            }
        }
        
        /// <summary>
        /// 주기적 송신 타이머 이벤트 핸들러
        /// </summary>
        private void PeriodicSendTimer_Tick(object? sender, EventArgs e)
        {
            // The counter is incremented before sending, so the first tick sends counter 1, as the
            // start log message states.
            _sendCounter++;  // 송신 카운터 증가
            SendSelectedMessagesWithCounter();
        }
        
        /// <summary>
        /// 선택된 메시지들을 카운터와 함께 전송
        /// </summary>
        private void SendSelectedMessagesWithCounter()
        {
            try
            {
                // 선택된 메시지 리스트 구성 (CheckBox IsSelected = True인 항목만)
                var selectedMessages = _canMessages.Where(m => m.IsSelected).ToList();
                
                // With no row checked, periodic sending falls back to the first row in the list.
                if (selectedMessages.Count == 0)
                {
                    // 선택된 메시지가 없으면 첫 번째 메시지 송신
                    if (_canMessages.Count > 0)
                    {
                        selectedMessages.Add(_canMessages[0]);
                    }
                    else
                    {
                        AddToLog("송신할 메시지가 없습니다.");
                        return;
                    }
                }
                
                // JaySerial을 통한 송신
                var mainWindow = Application.Current.MainWindow as MainWindow;
                if (mainWindow != null)
                {
                    var jaySerial = mainWindow.GetJaySerial();
                    if (jaySerial != null && jaySerial.IsConnected)
                    {
                        // 각 메시지를 카운터와 함께 전송
                        foreach (var selectedMessage in selectedMessages)
                        {
                            string canId = selectedMessage.CanId;
                            string hexData = selectedMessage.Data.Trim();
                    
                            // 16진수 데이터를 바이트 배열로 변환
                            byte[]? data = ConvertHexStringToBytes(hexData);
                            // 잘못된 16진수 행은 건너뛰고 나머지 선택 행은 계속 전송
                            if (data == null)
                            {
                                AddToLog($"유효하지 않은 16진수 형식입니다: {canId}");
                                continue;
                            }
                            // The first data byte is overwritten with the counter modulo 256. For
                            // example, counter 257 puts 0x01 in that byte. The counter field in
                            // the JSON keeps the full value.
                            if (data.Length > 0)
                            {
                                // 데이터의 첫 번째 바이트를 송신 카운터로 설정
                                data[0] = (byte)(_sendCounter % 256);
                            }
                            
                            // JSON 형태로 송신 (카운터 포함)
                            var jsonData = new
                            {
                                type = "can_send",
                                id = canId,
                                data = BitConverter.ToString(data).Replace("-", ""), // HEX 문자열
                                counter = _sendCounter,  // 송신 카운터
                                timestamp = DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss.fff")
                            };
                            
                            string json = JsonSerializer.Serialize(jsonData);
                        
                            // Every selected row in one tick is sent with the same counter value.
                            if (jaySerial.SendString(json))
                            {
                                string formattedData = BitConverter.ToString(data).Replace("-", " ");
                                AddToLog($"TX[{_sendCounter}]: {canId} - {formattedData}");
                            }
                            else
                            {
                                AddToLog($"송신 실패 (카운터: {_sendCounter})");
                            }
                        }
                        
                        // 송신 카운터 UI 업데이트
                        if (txtSendCounter != null)
                        {
                            txtSendCounter.Text = _sendCounter.ToString();
                        }
                    }
                    else
                    {
                        // A lost connection stops periodic sending and restores the buttons, just
                        // as the stop button does. _sendCounter is kept until the next start.
                        AddToLog("시리얼 포트가 연결되지 않았습니다.");
                        // 연결이 끊어지면 타이머 중지
                        _periodicSendTimer?.Stop();
                        _isPeriodicSending = false;
                        btnPeriodicSendStart.IsEnabled = true;
                        btnPeriodicSendStop.IsEnabled = false;
                    }
                }
            }
            catch (Exception ex)
            {
                AddToLog($"CAN 송신 중 오류: {ex.Message}");
            }
        }
        
        /// <summary>
        /// 주기적 송신 시작 버튼 이벤트
        /// </summary>
        private void PeriodicSendStart_Click(object sender, RoutedEventArgs e)
        {
            if (!_isPeriodicSending)
            {
                _isPeriodicSending = true;
                // Each start resets the counter, so counts do not carry over between runs.
                _sendCounter = 0;  // 송신 카운터 초기화
                if (txtSendCounter != null)
                {
                    txtSendCounter.Text = "0";
                }
                _periodicSendTimer?.Start();
                btnPeriodicSendStart.IsEnabled = false;
                btnPeriodicSendStop.IsEnabled = true;
                AddToLog("주기적 송신을 시작했습니다. (카운터: 1부터 시작)");
            }
        }
        
        /// <summary>
        /// 주기적 송신 정지 버튼 이벤트
        /// </summary>
        private void PeriodicSendStop_Click(object sender, RoutedEventArgs e)
        {
            if (_isPeriodicSending)
            {
                _isPeriodicSending = false;
                _periodicSendTimer?.Stop();
                btnPeriodicSendStart.IsEnabled = true;
                btnPeriodicSendStop.IsEnabled = false;
                AddToLog($"주기적 송신을 중지했습니다. (총 {_sendCounter}회 송신)");
            }
        }
        
        /// <summary>
        /// CAN 로그 초기화 버튼 이벤트
        /// </summary>
        private void ClearLog_Click(object sender, RoutedEventArgs e)
        {
            // The log is a single TextBlock whose text keeps growing. Clearing it is the only way
            // it shrinks.
            var logTextBlock = this.FindName("txtCanLog") as TextBlock;
            if (logTextBlock != null)
            {
                logTextBlock.Text = "";
            }
        }
        
        /// <summary>
        /// CAN 로그에 메시지 추가
        /// </summary>
        private void AddToLog(string message)
        {
            var logTextBlock = this.FindName("txtCanLog") as TextBlock;
            if (logTextBlock != null)
            {
                var timestamp = DateTime.Now.ToString("HH:mm:ss.fff");
                // The whole string is rebuilt on each line, so the cost grows with the log length.
                logTextBlock.Text += $"[{timestamp}] {message}\n";
                
                // 자동으로 맨 아래로 스크롤
                var scrollViewer = logTextBlock.Parent as ScrollViewer;
                if (scrollViewer != null)
                {
                    scrollViewer.ScrollToEnd();
                }
            }
        }
        
        /// <summary>
        /// 송신간격 텍스트 변경 시 타이머 간격 업데이트
        /// </summary>
        private void SendInterval_TextChanged(object sender, TextChangedEventArgs e)
        {
            // During InitializeComponent the timer is still null, so the XAML text is not applied
            // here.
            if (_periodicSendTimer != null && txtSendInterval != null)
            {
                // Non-numeric, zero or negative input is ignored, and the previous interval stays
                // in effect. A change applies while the timer runs.
                if (int.TryParse(txtSendInterval.Text, out int interval) && interval > 0)
                {
                    _periodicSendTimer.Interval = TimeSpan.FromMilliseconds(interval);
                }
            }
            
            // 초기화가 완료된 후에만 저장
            if (_isInitialized)
            {
                SaveCanSettings();
            }
        }

        /// <summary>
        /// 행 추가 버튼 클릭 이벤트
        /// </summary>
        private void AddCanRow_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                // The new index is one past the current maximum, not the count. Indexes are
                // renumbered to 1..N only on delete and load.
                int newIndex = _canMessages.Count > 0 ? _canMessages.Max(m => m.Index) + 1 : 1;
                
                var newMessage = new CanMessageItem
                {
                    Index = newIndex,
                    CanId = "0x123",
                    Data = "00 00 00 00 00 00 00 00",
                    Description = $"메시지 {newIndex}",
                    IsSelected = false
                };
                
                // After initialization, the collection handler hooks PropertyChanged for this row.
                _canMessages.Add(newMessage);
                
                SaveCanSettings();  // 즉시 저장
                
                AddToLog($"새 메시지 행 추가됨: 인덱스 {newIndex}");
            }
            catch (Exception ex)
            {
                MessageBox.Show($"행 추가 중 오류가 발생했습니다: {ex.Message}", "오류", MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }

        /// <summary>
        /// 행 삭제 버튼 클릭 이벤트 (CheckBox로 선택된 항목들 삭제)
        /// </summary>
        private void DeleteCanRow_Click(object sender, RoutedEventArgs e)
        {
            // The selection is copied to a list first, so removing items does not change the
            // sequence being iterated.
            var selectedMessages = _canMessages.Where(m => m.IsSelected).ToList();
            
            if (selectedMessages.Count == 0)
            {
                MessageBox.Show("삭제할 행을 선택해주세요.", "알림", MessageBoxButton.OK, MessageBoxImage.Information);
                return;
            }
            
            var result = MessageBox.Show($"선택된 {selectedMessages.Count}개의 메시지를 삭제하시겠습니까?", "확인", 
                MessageBoxButton.YesNo, MessageBoxImage.Question);
                
            if (result == MessageBoxResult.Yes)
            {
                foreach (var message in selectedMessages)
                {
                    _canMessages.Remove(message);
                }
                
                // 인덱스 재정렬
                ReorderMessageIndexes();
                // Renumbering happens before saving, so the file always holds indexes 1..N after a
                // delete.
                SaveCanSettings();  // 즉시 저장
            }
        }

        /// <summary>
        /// 선택 송신 버튼 클릭 이벤트 (CheckBox로 선택된 항목들)
        /// </summary>
        private void SendSelectedRow_Click(object sender, RoutedEventArgs e)
        {
            // Unlike periodic sending, there is no fallback to the first row here. Nothing checked
            // means nothing is sent.
            var selectedMessages = _canMessages.Where(m => m.IsSelected).ToList();
            
            if (selectedMessages.Count == 0)
            {
                MessageBox.Show("송신할 메시지를 선택해주세요.", "알림", MessageBoxButton.OK, MessageBoxImage.Information);
                return;
            }
            
            foreach (var message in selectedMessages)
            {
                SendCanMessage(message.CanId, message.Data);
                // This log line is written even when SendCanMessage has logged a failure or
                // rejected the data.
                AddToLog($"선택 송신: ID={message.CanId}, Data={message.Data}, 설명={message.Description}");
            }
        }

        /// <summary>
        /// 순차 송신 버튼 클릭 이벤트
        /// </summary>
        private void SendSequential_Click(object sender, RoutedEventArgs e)
        {
            if (_canMessages.Count == 0)
            {
                MessageBox.Show("송신할 메시지가 없습니다.", "알림", MessageBoxButton.OK, MessageBoxImage.Information);
                return;
            }
            
            // Restarting while a run is in progress resets it to the first row.
            _sequentialSendIndex = 0;
            _sequentialSendTimer!.Start();
            AddToLog($"순차 송신 시작 - 총 {_canMessages.Count}개 메시지");
        }

        /// <summary>
        /// 순차 송신 타이머 틱 이벤트
        /// </summary>
        private void SequentialSendTimer_Tick(object? sender, EventArgs e)
        {
            // Count is read on every tick, so rows added or deleted during a run change where the
            // run ends.
            if (_sequentialSendIndex < _canMessages.Count)
            {
                var message = _canMessages[_sequentialSendIndex];
                // Rows with empty or invalid data are skipped with a log entry, but they still use
                // up a tick.
                SendCanMessage(message.CanId, message.Data);
                AddToLog($"순차 송신 [{_sequentialSendIndex + 1}/{_canMessages.Count}]: ID={message.CanId}, Data={message.Data}");
                _sequentialSendIndex++;
            }
            else
            {
                _sequentialSendTimer!.Stop();
                AddToLog("순차 송신 완료");
            }
        }
        
        /// <summary>
        /// CAN 메시지 전송 공통 메서드
        /// </summary>
        private void SendCanMessage(string canId, string data)
        {
            try
            {
                // Data is trimmed before the empty check, so whitespace-only data counts as empty.
                string hexData = data.Trim();
                
                // 비어있는 경우 체크
                if (string.IsNullOrEmpty(hexData))
                {
                    AddToLog("전송할 데이터가 없습니다.");
                    return;
                }
                
                // 16진수 데이터를 바이트 배열로 변환
                byte[]? dataBytes = ConvertHexStringToBytes(hexData);
                if (dataBytes == null || dataBytes.Length == 0)
                {
                    AddToLog("유효하지 않은 16진수 형식입니다.");
                    return;
                }
                
                // JSON 형태로 메시지 구성
                var jsonData = new
                {
                    type = "can_send",
                    id = canId,
                    data = BitConverter.ToString(dataBytes).Replace("-", ""), // HEX 문자열 (공백 없이)
                    timestamp = DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss.fff")
                };
                
                string json = JsonSerializer.Serialize(jsonData);
                
                // JaySerial을 통한 송신
                var mainWindow = Application.Current.MainWindow as MainWindow;
                if (mainWindow != null)
                {
                    var jaySerial = mainWindow.GetJaySerial();
                    // Without a connection the message is dropped, not queued.
                    if (jaySerial != null && jaySerial.IsConnected)
                    {
                        if (jaySerial.SendString(json))
                        {
                            // 송신 성공 로그는 호출하는 곳에서 처리
                        }
                        else
                        {
                            AddToLog("송신 실패");
                        }
                    }
                    else
                    {
                        AddToLog("시리얼 포트가 연결되지 않았습니다.");
                    }
                }
            }
            catch (Exception ex)
            {
                AddToLog($"CAN 메시지 송신 오류: {ex.Message}");
            }
        }

        /// <summary>
        /// 메시지 인덱스 재정렬
        /// </summary>
        private void ReorderMessageIndexes()
        {
            // Indexes are 1-based and contiguous in list order.
            for (int i = 0; i < _canMessages.Count; i++)
            {
                _canMessages[i].Index = i + 1;
            }
        }
        
        /// <summary>
        /// ObservableCollection 변경 시 이벤트 핸들러 (항목 추가/제거 시)
        /// </summary>
        private void CanMessages_CollectionChanged(object? sender, System.Collections.Specialized.NotifyCollectionChangedEventArgs e)
        {
            // 초기화가 완료된 후에만 이벤트 처리
            if (_isInitialized)
            {
                // 새로 추가된 항목에 PropertyChanged 이벤트 연결
                if (e.NewItems != null)
                {
                    foreach (CanMessageItem item in e.NewItems)
                    {
                        item.PropertyChanged += CanMessageItem_PropertyChanged;
                    }
                }
                
                // 제거된 항목의 이벤트 해제
                if (e.OldItems != null)
                {
                    foreach (CanMessageItem item in e.OldItems)
                    {
                        item.PropertyChanged -= CanMessageItem_PropertyChanged;
                    }
                }
            }
        }
        
        /// <summary>
        /// CAN 메시지 아이템의 속성이 변경될 때 호출되는 이벤트 핸들러
        /// </summary>
        private void CanMessageItem_PropertyChanged(object? sender, PropertyChangedEventArgs e)
        {
            // 초기화가 완료된 후에만 저장 실행
            if (_isInitialized)
            {
                // UI 스레드에서 실행되도록 Dispatcher 사용
                this.Dispatcher.BeginInvoke(() =>
                {
                    // The save is deferred at Background priority, so it runs after the current
                    // binding or edit has finished updating the item.
                    SaveCanSettings();
                    AddToLog($"메시지 속성 '{e.PropertyName}'이(가) 변경되어 저장되었습니다.");
                }, System.Windows.Threading.DispatcherPriority.Background);
            }
        }

        /// <summary>
        /// DataGrid 셀 편집 종료 이벤트 핸들러 (셀 단위 편집 완료 시)
        /// </summary>
        private void DgCanMessages_CellEditEnding(object? sender, DataGridCellEditEndingEventArgs e)
        {
            // Cancelled edits are not saved, and neither are edits made before initialization.
            if (!_isInitialized || e.EditAction != DataGridEditAction.Commit)
                return;
                
            // 편집이 완료된 후 저장
            this.Dispatcher.BeginInvoke(() =>
            {
                SaveCanSettings();
                AddToLog("메시지 데이터가 수정되어 저장되었습니다.");
            }, System.Windows.Threading.DispatcherPriority.Background);
        }

        /// <summary>
        /// DataGrid 행 편집 종료 이벤트 핸들러 (행 단위 편집 완료 시)
        /// </summary>
        private void DgCanMessages_RowEditEnding(object? sender, DataGridRowEditEndingEventArgs e)
        {
            // Row commits save again even when a cell commit has already saved. Each save rewrites
            // the same file.
            if (!_isInitialized || e.EditAction != DataGridEditAction.Commit)
                return;
                
            // 행 편집이 완료된 후 저장
            this.Dispatcher.BeginInvoke(() =>
            {
                SaveCanSettings();
                AddToLog("메시지 행이 수정되어 저장되었습니다.");
            }, System.Windows.Threading.DispatcherPriority.Background);
        }
    }
}
