/*
 * Shows a live serial log in three stages. The link's receive handler queues raw chunks. A
 * background thread samples them, splits them into lines and formats each line. A 50 ms dispatcher
 * timer moves formatted lines into the log document and the save buffer. Error and connection
 * messages skip the thread and go straight to the UI queue. Display options are read when a line
 * is formatted, so changing one affects only later lines.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Text;
using System.Threading;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Media;
using System.Windows.Threading;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace zalviNix
{
    public partial class SerialLogWindow : Window
    {
        private const int MAX_DISPLAYED_LOGS = 5000;            // 화면에 남기는 최대 줄 수
        private const int MAX_LOGS_PER_UPDATE = 500;            // UI 갱신 한 번에 추가하는 최대 줄 수
        private const int UI_UPDATE_INTERVAL_MS = 50;
        /// <summary>
        /// With at most 500 lines per pass, the normal mode adds up to 10,000 lines a second and
        /// the slow mode up to 1,000.
        /// </summary>
        private const int CRITICAL_UI_UPDATE_INTERVAL_MS = 500; // 성능 위험 시 UI 갱신 간격
        private const int PERFORMANCE_CHECK_INTERVAL_MS = 1000;
        /// <summary>
        /// Compared against the UI queue only; the raw receive queue is not counted.
        /// </summary>
        private const int CRITICAL_QUEUE_SIZE = 2000;           // 이만큼 밀리면 성능 위험

        private JaySerial _jaySerial;

        // 줄바꿈: "crlf", "lf", "cr", "none"
        private string _rxLineEnding = "crlf";
        private string _txLineEnding = "crlf";

        // 표시 옵션
        private bool _showHexData = false;
        private bool _showTimestamp = true;
        private bool _showDirection = true;
        private bool _showJsonFormatted = false;
        private string _dataFormat = "utf8";    // 수신 문자 인코딩: "utf8", "ascii"

        // 스크롤, 도킹
        private bool _autoscroll = true;
        /// <summary>
        /// Blocks auto-scroll while set, even when _autoscroll is on.
        /// </summary>
        private bool _userScrolledUp = false;
        private bool _isDocked = false;

        // 수신 N개 중 1개만 표시
        private int _samplingRate = 1;

        // 저장용 로그 (잠그고 사용)
        private StringBuilder _logBuffer = new StringBuilder();
        /// <summary>
        /// Number of paragraphs now in the document, lowered when old ones are removed;
        /// _displayedCount is the running total ever shown.
        /// </summary>
        private int _displayedLogCount = 0;

        // 성능 지표 (Interlocked 사용)
        private long _receivedCount = 0;
        /// <summary>
        /// Counts every dequeued chunk, including ones skipped by sampling.
        /// </summary>
        private long _processedCount = 0;
        private long _displayedCount = 0;

        private bool _isPerformanceCritical = false;
        /// <summary>
        /// MinValue lets the very first tick add lines without waiting.
        /// </summary>
        private DateTime _lastUIUpdateTime = DateTime.MinValue;
        private DateTime _lastPerformanceCheck = DateTime.Now;

        // 수신 원본 → 처리 스레드 → UI
        private ConcurrentQueue<LogEntry> _receivedDataQueue = new ConcurrentQueue<LogEntry>();
        private ConcurrentQueue<LogEntry> _uiUpdateQueue = new ConcurrentQueue<LogEntry>();
        /// <summary>
        /// Auto-reset: several Sets before one wait wake the thread once, which is enough because
        /// the inner loop drains the whole queue.
        /// </summary>
        private AutoResetEvent _newDataEvent = new AutoResetEvent(false);
        private Thread _processingThread;
        /// <summary>
        /// volatile so the processing thread sees the flag set on the UI thread.
        /// </summary>
        private volatile bool _isClosing = false;
        private DispatcherTimer _uiUpdateTimer;

        public SerialLogWindow(JaySerial jaySerial)
        {
            InitializeComponent();

            _jaySerial = jaySerial;
            // Subscribed before the thread starts; chunks that arrive earlier wait in the queue.
            _jaySerial.DataReceived += JaySerial_DataReceived;
            _jaySerial.ErrorOccurred += JaySerial_ErrorOccurred;
            _jaySerial.ConnectionChanged += JaySerial_ConnectionChanged;

            // 저장된 설정 복원
            LoadSettingsAutomatically();
            // Menu check marks are set from the restored values, so these calls must follow
            // loading.
            UpdateRxLineEndingUI();
            UpdateTxLineEndingUI();
            UpdateDataFormatUI();
            UpdateAutoScrollMenuState();

            // 수신 데이터 처리 스레드
            _processingThread = new Thread(ProcessReceivedData);
            _processingThread.IsBackground = true;
            _processingThread.Start();

            // UI 갱신 타이머
            _uiUpdateTimer = new DispatcherTimer();
            _uiUpdateTimer.Interval = TimeSpan.FromMilliseconds(UI_UPDATE_INTERVAL_MS);
            _uiUpdateTimer.Tick += UiUpdateTimer_Tick;
            _uiUpdateTimer.Start();

            this.Loaded += SerialLogWindow_Loaded;
            this.Closed += SerialLogWindow_Closed;
        }

        // 소유 창은 생성자 뒤에 지정되므로 Loaded에서 구독한다
        private void SerialLogWindow_Loaded(object sender, RoutedEventArgs e)
        {
            if (Owner == null)
                return;

            Owner.LocationChanged += Owner_PositionChanged;
            Owner.SizeChanged += Owner_PositionChanged;
        }

        private void Owner_PositionChanged(object sender, EventArgs e)
        {
            if (_isDocked)
                UpdateDockedPosition();
        }

        private void SerialLogWindow_Closed(object sender, EventArgs e)
        {
            _jaySerial.DataReceived -= JaySerial_DataReceived;
            _jaySerial.ErrorOccurred -= JaySerial_ErrorOccurred;
            _jaySerial.ConnectionChanged -= JaySerial_ConnectionChanged;
            if (Owner != null)
            {
                Owner.LocationChanged -= Owner_PositionChanged;
                Owner.SizeChanged -= Owner_PositionChanged;
            }

            _uiUpdateTimer.Stop();
            // The flag is set before the signal, so the woken thread sees it and leaves both
            // loops; chunks still queued are not shown.
            _isClosing = true;
            _newDataEvent.Set();
        }

        #region JaySerial 이벤트

        private void JaySerial_DataReceived(object sender, DataReceivedEventArgs e)
        {
            Interlocked.Increment(ref _receivedCount);
            // Only the bytes and arrival time are kept here; decoding and formatting are left to
            // the processing thread, so the receive handler stays short.
            _receivedDataQueue.Enqueue(new LogEntry { Type = LogType.Received, Timestamp = DateTime.Now, Data = e.Data });
            _newDataEvent.Set();
        }

        private void JaySerial_ErrorOccurred(object sender, ErrorEventArgs e)
        {
            LogMessage(e.Message, LogType.Error);
        }

        private void JaySerial_ConnectionChanged(object sender, ConnectionEventArgs e)
        {
            LogMessage(e.IsConnected ? "포트가 연결되었습니다." : "포트 연결이 해제되었습니다.", LogType.System);
        }

        #endregion

        #region 로그 처리

        /// <summary>
        /// 로그 한 줄을 UI 큐에 넣는다. 어느 스레드에서 불러도 된다.
        /// </summary>
        private void LogMessage(string message, LogType type)
        {
            DateTime now = DateTime.Now;
            // Formatted at once with the current options and never dropped by sampling.
            _uiUpdateQueue.Enqueue(new LogEntry { Type = type, Timestamp = now, Text = FormatLogLine(type, now, message) });
        }

        /// <summary>
        /// 처리 스레드: 수신 원본을 줄로 나누고 표시 형식을 적용해 UI 큐로 넘긴다.
        /// </summary>
        private void ProcessReceivedData()
        {
            while (!_isClosing)
            {
                // Blocks until new data arrives or the close signal is set.
                _newDataEvent.WaitOne();

                while (!_isClosing && _receivedDataQueue.TryDequeue(out LogEntry received))
                {
                    // processed is 1-based, so with _samplingRate 3 chunks 1, 4, 7… are shown and
                    // 2, 3, 5, 6 are skipped.
                    long processed = Interlocked.Increment(ref _processedCount);

                    // 샘플링: _samplingRate개 중 1개만 표시
                    if ((processed - 1) % _samplingRate != 0)
                        continue;

                    // All lines from one chunk carry that chunk's arrival time.
                    foreach (string line in GetDisplayLines(received.Data))
                    {
                        _uiUpdateQueue.Enqueue(new LogEntry
                        {
                            Type = LogType.Received,
                            Timestamp = received.Timestamp,
                            Text = FormatLogLine(LogType.Received, received.Timestamp, line)
                        });
                    }
                }
            }
        }

        private List<string> GetDisplayLines(byte[] data)
        {
            var lines = new List<string>();

            // HEX는 수신 단위 그대로 한 줄
            if (_showHexData)
            {
                // Hex mode ignores the line-ending and JSON options.
                lines.Add(ByteConverter.ToHexString(data));
                return lines;
            }

            // Each chunk is decoded and split on its own and no text carries over, so a line that
            // arrives in two chunks shows as two lines.
            string text = GetDataEncoding().GetString(data);
            string lineEnding = "";
            switch (_rxLineEnding)
            {
                case "crlf": lineEnding = "\r\n"; break;
                case "lf": lineEnding = "\n"; break;
                case "cr": lineEnding = "\r"; break;
            }

            // "none" or any other tag leaves lineEnding empty, and the chunk stays one line. With
            // "crlf", a CR LF b CR LF gives "a" and "b"; RemoveEmptyEntries drops blank lines.
            if (lineEnding == "")
                lines.Add(text);
            else
                lines.AddRange(text.Split(lineEnding, StringSplitOptions.RemoveEmptyEntries));

            if (_showJsonFormatted)
            {
                // An indented JSON line contains its own line breaks, so it shows as one
                // multi-line paragraph.
                for (int i = 0; i < lines.Count; i++)
                    lines[i] = FormatJson(lines[i]);
            }
            return lines;
        }

        private Encoding GetDataEncoding()
        {
            // Any value other than "ascii" decodes as UTF-8.
            return _dataFormat == "ascii" ? Encoding.ASCII : Encoding.UTF8;
        }

        /// <summary>
        /// JSON 객체나 배열이면 들여쓰기해서, 아니면 그대로 돌려준다.
        /// </summary>
        private static string FormatJson(string line)
        {
            string trimmed = line.Trim();
            // Only text starting with '{' or '[' after trimming is parsed; otherwise the original
            // line, spaces included, comes back unchanged.
            if (!trimmed.StartsWith("{") && !trimmed.StartsWith("["))
                return line;

            try
            {
                return JToken.Parse(trimmed).ToString(Formatting.Indented);
            }
            catch (JsonReaderException)
            {
                return line;
            }
        }

        private string FormatLogLine(LogType type, DateTime time, string text)
        {
            var sb = new StringBuilder();
            // Example with both options on: a received "OK" at 09:15:30.125 becomes
            // "[09:15:30.125] [RX] OK".
            if (_showTimestamp)
                sb.Append($"[{time:HH:mm:ss.fff}] ");
            if (_showDirection)
            {
                // Any other LogType gets no tag.
                switch (type)
                {
                    case LogType.Sent: sb.Append("[TX] "); break;
                    case LogType.Received: sb.Append("[RX] "); break;
                    case LogType.Error: sb.Append("[ERR] "); break;
                    case LogType.System: sb.Append("[SYS] "); break;
                }
            }
            sb.Append(text);
            return sb.ToString();
        }

        #endregion

        #region UI 갱신

        private void UiUpdateTimer_Tick(object sender, EventArgs e)
        {
            DateTime now = DateTime.Now;

            // 1초마다 UI 큐가 밀렸는지 확인
            if ((now - _lastPerformanceCheck).TotalMilliseconds >= PERFORMANCE_CHECK_INTERVAL_MS)
            {
                // Stays as set until the next check a second later, even if the queue empties
                // sooner.
                _isPerformanceCritical = _uiUpdateQueue.Count > CRITICAL_QUEUE_SIZE;
                _lastPerformanceCheck = now;
            }

            int interval = _isPerformanceCritical ? CRITICAL_UI_UPDATE_INTERVAL_MS : UI_UPDATE_INTERVAL_MS;
            // The timer still fires every 50 ms; in slow mode most ticks return here.
            if ((now - _lastUIUpdateTime).TotalMilliseconds < interval)
                return;
            _lastUIUpdateTime = now;

            int added = 0;
            // Capped at 500 per pass so one tick can't stall the UI; the rest waits for later
            // ticks.
            while (added < MAX_LOGS_PER_UPDATE && _uiUpdateQueue.TryDequeue(out LogEntry entry))
            {
                var paragraph = new Paragraph(new Run(entry.Text));
                paragraph.Margin = new Thickness(0);
                paragraph.Foreground = GetLogBrush(entry.Type);
                LogTextBox.Document.Blocks.Add(paragraph);

                // Each shown line is also appended to _logBuffer inside a lock on that buffer.
                lock (_logBuffer)
                {
                    _logBuffer.AppendLine(entry.Text);
                }
                added++;
            }
            if (added == 0)
                return;

            _displayedLogCount += added;
            Interlocked.Add(ref _displayedCount, added);

            // 오래된 줄 삭제 (저장용 로그에는 남음)
            while (_displayedLogCount > MAX_DISPLAYED_LOGS)
            {
                // Removes the oldest paragraphs one by one. Example: 4,800 shown plus 500 added
                // means the 300 oldest go.
                LogTextBox.Document.Blocks.Remove(LogTextBox.Document.Blocks.FirstBlock);
                _displayedLogCount--;
            }

            if (_autoscroll && !_userScrolledUp)
                LogTextBox.ScrollToEnd();
        }

        private static Brush GetLogBrush(LogType type)
        {
            switch (type)
            {
                case LogType.Sent: return Brushes.Blue;
                case LogType.Error: return Brushes.Red;
                case LogType.System: return Brushes.Gray;
                default: return Brushes.Black;
            }
        }

        /// <summary>
        /// 손으로 스크롤했을 때 맨 아래가 아니면 _userScrolledUp을 켜고 자동 스크롤을 끈다.
        /// 내용이 늘거나 줄어서 생긴 변화는 무시한다.
        /// </summary>
        private void LogTextBox_ScrollChanged(object sender, ScrollChangedEventArgs e)
        {
            if (e.ExtentHeightChange != 0 || e.VerticalChange == 0)
                return;

            // Being within one pixel of the end counts as the bottom. Scrolling back down clears
            // _userScrolledUp but does not turn _autoscroll back on; that takes the menu item.
            _userScrolledUp = e.VerticalOffset + e.ViewportHeight < e.ExtentHeight - 1;
            if (_userScrolledUp)
            {
                _autoscroll = false;
                UpdateAutoScrollMenuState();
            }
        }

        private void UpdateAutoScrollMenuState()
        {
            MenuAutoScroll.IsChecked = _autoscroll;
        }

        private void UpdateRxLineEndingUI()
        {
            MenuRxCrLf.IsChecked = _rxLineEnding == "crlf";
            MenuRxLf.IsChecked = _rxLineEnding == "lf";
            MenuRxCr.IsChecked = _rxLineEnding == "cr";
            MenuRxNone.IsChecked = _rxLineEnding == "none";
        }

        private void UpdateTxLineEndingUI()
        {
            MenuTxCrLf.IsChecked = _txLineEnding == "crlf";
            MenuTxLf.IsChecked = _txLineEnding == "lf";
            MenuTxCr.IsChecked = _txLineEnding == "cr";
            MenuTxNone.IsChecked = _txLineEnding == "none";
        }

        private void UpdateDataFormatUI()
        {
            MenuDataUtf8.IsChecked = _dataFormat == "utf8";
            MenuDataAscii.IsChecked = _dataFormat == "ascii";
        }

        /// <summary>
        /// 도킹된 창을 소유 창의 오른쪽 가장자리에 붙인다.
        /// </summary>
        private void UpdateDockedPosition()
        {
            if (Owner == null)
                return;

            // Left edge goes to the owner's right edge, with the owner's top and height.
            this.Left = Owner.Left + Owner.ActualWidth;
            this.Top = Owner.Top;
            this.Height = Owner.ActualHeight;
        }

        #endregion

        #region 메뉴

        private void RxLineEnding_Click(object sender, RoutedEventArgs e)
        {
            // The clicked item's Tag holds the value ("crlf", "lf", "cr" or "none"). The change
            // applies only to chunks processed afterwards and is saved at once.
            _rxLineEnding = (string)((MenuItem)sender).Tag;
            UpdateRxLineEndingUI();
            SaveSettingsAutomatically();
        }

        private void TxLineEnding_Click(object sender, RoutedEventArgs e)
        {
            _txLineEnding = (string)((MenuItem)sender).Tag;
            UpdateTxLineEndingUI();
            SaveSettingsAutomatically();
        }

        private void DataFormat_Click(object sender, RoutedEventArgs e)
        {
            // Tag holds "utf8" or "ascii"; chunks the thread decodes from now on use the new
            // encoding.
            _dataFormat = (string)((MenuItem)sender).Tag;
            UpdateDataFormatUI();
            SaveSettingsAutomatically();
        }

        private void MenuShowHex_Click(object sender, RoutedEventArgs e)
        {
            // Reads the menu item's check state; like the other toggles, it affects only lines
            // formatted from now on and is saved immediately.
            _showHexData = MenuShowHex.IsChecked;
            SaveSettingsAutomatically();
        }

        private void MenuShowTimestamp_Click(object sender, RoutedEventArgs e)
        {
            _showTimestamp = MenuShowTimestamp.IsChecked;
            SaveSettingsAutomatically();
        }

        private void MenuShowDirection_Click(object sender, RoutedEventArgs e)
        {
            _showDirection = MenuShowDirection.IsChecked;
            SaveSettingsAutomatically();
        }

        private void MenuShowJsonFormatted_Click(object sender, RoutedEventArgs e)
        {
            _showJsonFormatted = MenuShowJsonFormatted.IsChecked;
            SaveSettingsAutomatically();
        }

        private void MenuAutoScroll_Click(object sender, RoutedEventArgs e)
        {
            _autoscroll = MenuAutoScroll.IsChecked;
            // Turning auto-scroll on also clears the manual scroll-up flag and jumps to the end;
            // turning it off leaves the view where it is.
            if (_autoscroll)
            {
                _userScrolledUp = false;
                LogTextBox.ScrollToEnd();
            }
            SaveSettingsAutomatically();
        }

        #endregion
    }
}
