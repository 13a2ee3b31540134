/*
 * Runs the main window around one shared JaySerial link. The user picks a port and baud rate to
 * connect, and panel events go out as JSON command strings. Received bytes are decoded as UTF-8,
 * cut into complete JSON objects and handed to the panel that owns each top-level key. Serial
 * events can arrive off the UI thread, so UI changes go through Dispatcher.BeginInvoke. Firmware
 * upload disconnects the link first and runs the bootloader client on a worker task, reporting
 * progress back through the dispatcher.
 */
using System;
using System.IO;
using System.IO.Ports;
using System.Text;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using Microsoft.Win32;
using Newtonsoft.Json.Linq;
using zalviNix.Controls;

namespace zalviNix
{
    /// <summary>
    /// 시작 창: 시리얼 링크를 소유하고 패널들을 장치와 연결한다.
    /// </summary>
    public partial class MainWindow : Window
    {
        /// <summary>
        /// The one serial link of the window; the log window and outside listeners reach it through
        /// GetJaySerial and the register methods.
        /// </summary>
        private readonly JaySerial _jaySerial = new JaySerial();
        /// <summary>
        /// A stateful decoder kept across receives, so a multi-byte UTF-8 character split between
        /// two chunks is joined instead of being broken.
        /// </summary>
        private readonly Decoder _utf8Decoder = Encoding.UTF8.GetDecoder();
        /// <summary>
        /// Text received so far that is not yet part of a finished JSON object; ExtractJsonObjects
        /// trims it.
        /// </summary>
        private readonly StringBuilder _pendingJson = new StringBuilder();

        public MainWindow()
        {
            InitializeComponent();
            RefreshPortList();

            _jaySerial.ConnectionChanged += JaySerial_ConnectionChanged;
            _jaySerial.ErrorOccurred += JaySerial_ErrorOccurred;
            _jaySerial.DataReceived += JaySerial_DataReceived;
        }

        public JaySerial GetJaySerial()
        {
            return _jaySerial;
        }

        /// <summary>
        /// Added listeners get the same raw chunks as the JSON routing handler attached in the
        /// constructor.
        /// </summary>
        public void RegisterJaySerialEventHandler(EventHandler<DataReceivedEventArgs> handler)
        {
            _jaySerial.DataReceived += handler;
        }

        public void UnregisterJaySerialEventHandler(EventHandler<DataReceivedEventArgs> handler)
        {
            _jaySerial.DataReceived -= handler;
        }

        public bool SendSerialData(byte[] data)
        {
            return _jaySerial.SendData(data);
        }

        private void AddLog(string message)
        {
            // Posted to the UI thread so serial and worker threads may call it; the time stamp is
            // taken when the action runs, not when AddLog is called.
            Dispatcher.BeginInvoke(new Action(() =>
            {
                LogTextBox.AppendText($"[{DateTime.Now:HH:mm:ss}] {message}{Environment.NewLine}");
                LogTextBox.ScrollToEnd();
            }));
        }

        #region 연결

        private void RefreshPortList()
        {
            // Keeps the earlier choice if that port still exists; a missing name leaves no
            // selection, and then the first port is picked. With no ports nothing is selected, and
            // connecting shows a warning.
            object selected = PortComboBox.SelectedItem;
            PortComboBox.ItemsSource = SerialPort.GetPortNames();
            PortComboBox.SelectedItem = selected;
            if (PortComboBox.SelectedIndex < 0 && PortComboBox.Items.Count > 0)
                PortComboBox.SelectedIndex = 0;
        }

        private void PortComboBox_DropDownOpened(object sender, EventArgs e)
        {
            RefreshPortList();
        }

        /// <summary>
        /// Reads the chosen ComboBoxItem's text as a number; the cast and int.Parse throw if
        /// nothing is selected or the content isn't a numeric string.
        /// </summary>
        private int SelectedBaudRate => int.Parse((string)((ComboBoxItem)BaudRateComboBox.SelectedItem).Content);

        private void ConnectButton_Click(object sender, RoutedEventArgs e)
        {
            // One button both connects and disconnects; its label is switched in
            // JaySerial_ConnectionChanged, not here.
            if (_jaySerial.IsConnected)
            {
                _jaySerial.Disconnect();
                return;
            }

            if (PortComboBox.SelectedItem is not string portName)
            {
                MessageBox.Show("포트를 선택해주세요.", "연결", MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }

            _jaySerial.Connect(portName, SelectedBaudRate);
        }

        private void JaySerial_ConnectionChanged(object sender, ConnectionEventArgs e)
        {
            // Queued to the UI thread because the event may be raised from the serial side.
            Dispatcher.BeginInvoke(new Action(() =>
            {
                StatusText.Text = e.IsConnected ? "연결됨" : "연결 안됨";
                ConnectButton.Content = e.IsConnected ? "연결 해제" : "연결";
            }));
            AddLog(e.IsConnected ? "포트 연결됨" : "포트 연결 해제됨");
        }

        private void JaySerial_ErrorOccurred(object sender, ErrorEventArgs e)
        {
            AddLog($"오류 ({e.ErrorType}): {e.Message}");
        }

        private void Window_Closed(object sender, EventArgs e)
        {
            _jaySerial.Disconnect();
        }

        #endregion

        #region 패널 전환

        // TabControl은 숨은 탭의 내용을 시각 트리에서 빼서 돌아올 때마다 Loaded가 다시 일어나므로,
        // 패널은 한 번만 만들어 두고 선택된 탭의 패널만 보인다
        private void PanelTabs_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            if (TxRxControl == null)
                return; // 패널이 아직 만들어지지 않았다 (초기 선택)

            // Array order must match tab order: tab i shows panels[i] and collapses the other
            // three. Example: SelectedIndex 1 shows only PowerAmpControl.
            UIElement[] panels = { CanControl, PowerAmpControl, LowNoiseAmpControl, TxRxControl };
            for (int i = 0; i < panels.Length; i++)
                panels[i].Visibility = i == PanelTabs.SelectedIndex ? Visibility.Visible : Visibility.Collapsed;
        }

        #endregion

        #region 장치 연결 (패널 ↔ 장치)

        private void SendJsonCommand(string json)
        {
            // With the port closed, the command is logged and dropped, not queued for later.
            if (!_jaySerial.IsConnected)
            {
                AddLog($"포트가 닫혀 있어 전송하지 못했습니다: {json}");
                return;
            }

            _jaySerial.SendString(json);
        }

        private void PowerAmpControl_CommandRequested(object sender, PowerAmpControlEventArgs e)
        {
            SendJsonCommand(e.JsonData);
        }

        private void PowerAmpControl_StatusRefreshRequested(object sender, EventArgs e)
        {
            // Each poll sends fixed request text; RouteJson matches the reply by its top-level
            // key, not by this request.
            SendJsonCommand("{\"CommandType\":\"GetStatus\"}");
        }

        private void TxRxControl_StatusUpdateRequested(object sender, EventArgs e)
        {
            SendJsonCommand("{\"cmd\":\"rfa_status\"}");
        }

        private void TxRxControl_LogMessageRequested(object sender, LogMessageEventArgs e)
        {
            AddLog(e.Message);
        }

        /// <summary>
        /// 수신 데이터에서 완성된 JSON 객체를 하나씩 꺼내 최상위 키에 따라 패널로 넘긴다.
        /// 나뉘어 온 응답은 다음 수신까지 모아 두고, 객체 밖의 바이트는 버린다.
        /// 이전 수신부터 이어졌는데 이번에도 끝나지 않은 객체는 첫 '{'를 버리고 다시 찾는다
        /// (바이너리 데이터 속 '{' 하나가 뒤따르는 응답을 모두 막지 않도록).
        /// </summary>
        private void JaySerial_DataReceived(object sender, DataReceivedEventArgs e)
        {
            // carried is the count of buffered chars that came from earlier receives; after each
            // dropped '{' it is lowered so it keeps counting only that older part.
            int carried = _pendingJson.Length;
            // GetCharCount does not change the decoder's state; GetChars then takes the bytes and
            // may hold back a trailing partial character.
            char[] chars = new char[_utf8Decoder.GetCharCount(e.Data, 0, e.Data.Length)];
            _utf8Decoder.GetChars(e.Data, 0, e.Data.Length, chars, 0);
            _pendingJson.Append(chars);

            int start;
            // Example: a stray '{' stayed pending (carried 1) and this receive brings {"a":1}. The
            // buffer {{"a":1} leaves an open object at index 0, below 1, so the first '{' is
            // removed and carried becomes 0. The next pass routes {"a":1} and returns -1. An
            // object opened in this receive (start >= carried) is kept waiting.
            while ((start = ExtractJsonObjects()) >= 0 && start < carried)
            {
                carried -= start + 1;
                _pendingJson.Remove(0, 1);
            }
        }

        /// <summary>
        /// 완성된 객체를 RouteJson으로 넘기고 처리한 부분을 지운다.
        /// 끝나지 않은 객체가 남으면 지우기 전의 시작 위치를, 없으면 -1을 돌려준다.
        /// </summary>
        private int ExtractJsonObjects()
        {
            // depth counts open braces outside strings; start is where the current top-level
            // object began; consumed counts leading chars that are finished, routed or discarded.
            int depth = 0, start = -1, consumed = 0;
            bool inString = false, escaped = false;
            for (int i = 0; i < _pendingJson.Length; i++)
            {
                char c = _pendingJson[i];
                // Inside a string, braces are ignored and a backslash skips the next char, so a
                // '}' in a value doesn't close the object. Quotes start strings only at depth > 0,
                // so a stray quote between objects can't hide the next '{'.
                if (inString)
                {
                    if (escaped) escaped = false;
                    else if (c == '\\') escaped = true;
                    else if (c == '"') inString = false;
                }
                else if (depth > 0 && c == '"')
                {
                    inString = true;
                }
                else if (c == '{')
                {
                    // Only the outermost '{' sets start; nested ones only deepen.
                    if (depth++ == 0) start = i;
                }
                else if (c == '}' && depth > 0 && --depth == 0)
                {
                    // Each closed top-level object is routed at once, in buffer order.
                    RouteJson(_pendingJson.ToString(start, i - start + 1));
                    consumed = i + 1;
                }
                else if (depth == 0)
                {
                    // Text outside any object, including a stray '}', is marked finished and
                    // removed below.
                    consumed = i + 1;
                }
            }
            // Everything before an open object's '{' is finished, so consumed equals start and the
            // buffer now begins at that '{', or is empty.
            _pendingJson.Remove(0, consumed);
            return depth > 0 ? start : -1;
        }

        private void RouteJson(string json)
        {
            JObject message;
            try
            {
                // Balanced braces can still hold invalid JSON; such objects are dropped without a
                // log line.
                message = JObject.Parse(json);
            }
            catch (Newtonsoft.Json.JsonException)
            {
                return;
            }

            // Parsing runs on the receive thread; only the panel updates are posted. One object
            // may carry several keys, and each matching panel gets the whole JSON text.
            Dispatcher.BeginInvoke(new Action(() =>
            {
                if (message.ContainsKey("paa_status"))
                    PowerAmpControl.UpdateFromJsonData(json);
                if (message.ContainsKey("alarm_thresholds"))
                    PowerAmpControl.UpdateAlarmThresholds(json);
                if (message.ContainsKey("rfa_status"))
                    TxRxControl.UpdateFromRfaStatus(json);
            }));
        }

        #endregion

        #region 창 열기

        private void SerialLogButton_Click(object sender, RoutedEventArgs e)
        {
            // Each click opens another modeless log window on the same link; the window subscribes
            // to the link itself.
            var serialLogWindow = new SerialLogWindow(GetJaySerial()) { Owner = this };
            serialLogWindow.Show();
        }

        private void TableManagementButton_Click(object sender, RoutedEventArgs e)
        {
            TxRxControl.ShowTableManagementModal();
        }

        private void VersionUploadButton_Click(object sender, RoutedEventArgs e)
        {
            var control = new VersionUploadControl();
            Window dialog = CreateControlDialog("버전 업로드", control);
            // The control only raises CancelRequested; closing its hosting window is wired here
            // before ShowDialog blocks.
            control.CancelRequested += (s, args) => dialog.Close();
            dialog.ShowDialog();
        }

        private void PasswordUploadButton_Click(object sender, RoutedEventArgs e)
        {
            var control = new PasswordUploadControl();
            Window dialog = CreateControlDialog("비밀번호 업로드", control);
            control.CancelRequested += (s, args) => dialog.Close();
            dialog.ShowDialog();
        }

        private Window CreateControlDialog(string title, UserControl control)
        {
            // 360 wide, height fitted to the control, not resizable, centred on the main window.
            return new Window
            {
                Title = title,
                Content = control,
                Owner = this,
                Width = 360,
                SizeToContent = SizeToContent.Height,
                ResizeMode = ResizeMode.NoResize,
                WindowStartupLocation = WindowStartupLocation.CenterOwner
            };
        }

        #endregion

        #region 펌웨어 업데이트

        private async void FirmwareUpdateButton_Click(object sender, RoutedEventArgs e)
        {
            // Uses the port chosen in the combo box, whether or not the link is connected.
            if (PortComboBox.SelectedItem is not string portName)
            {
                MessageBox.Show("포트를 선택해주세요.", "펌웨어 업데이트", MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }

            var dialog = new OpenFileDialog
            {
                Title = "펌웨어 파일 선택",
                Filter = "펌웨어 파일 (*.bin)|*.bin"
            };
            // The configured folder is used as the starting folder only when it exists.
            if (Directory.Exists(global.firmwareBinLocalPath))
                dialog.InitialDirectory = global.firmwareBinLocalPath;
            if (dialog.ShowDialog(this) != true)
                return;

            byte[] firmware = File.ReadAllBytes(dialog.FileName);
            int baudRate = SelectedBaudRate;

            // 부트로더가 같은 포트를 사용하므로 먼저 연결 해제
            _jaySerial.Disconnect();
            // Kept disabled for the whole upload, so a second upload can't start on the same port
            // meanwhile.
            FirmwareUpdateButton.IsEnabled = false;

            // The bootloader client works on a worker task and is disposed when the task ends. The
            // task returns null on success or an error text, which picks the messages below.
            string error = await Task.Run(() =>
            {
                using var client = new STM32BootloaderClient();
                if (!client.Open(portName, baudRate))
                    return $"포트를 열 수 없습니다: {portName}";
                if (!client.Connect())
                    return "부트로더에 연결할 수 없습니다.";
                // Progress is posted to the UI thread; percentage goes straight into the progress
                // bar.
                return client.UploadFirmware(firmware, progressCallback: (percentage, message) =>
                    Dispatcher.BeginInvoke(new Action(() =>
                    {
                        FirmwareProgressBar.Value = percentage;
                        FirmwareProgressText.Text = message;
                    }))) ? null : "펌웨어 업로드에 실패했습니다.";
            });

            // The serial link is left disconnected after the upload; the user reconnects with the
            // connect button.
            FirmwareUpdateButton.IsEnabled = true;
            AddLog(error ?? "펌웨어 업로드 완료");
            if (error == null)
                MessageBox.Show("펌웨어 업로드가 완료되었습니다.", "펌웨어 업데이트", MessageBoxButton.OK, MessageBoxImage.Information);
            else
                MessageBox.Show(error, "펌웨어 업데이트", MessageBoxButton.OK, MessageBoxImage.Error);
        }

        #endregion
    }
}
