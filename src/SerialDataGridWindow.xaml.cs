/*
 * Turns serial traffic into grid rows and text logs inside a WPF window. Received bytes arrive
 * through the JaySerial handler registered with MainWindow or through AddSerialData, and sent
 * bytes through SendData; the receive paths marshal onto the dispatcher thread before touching
 * _dataQueue, optionally splitting chunks into packets with PacketParser first. A 100 ms
 * DispatcherTimer drains the queue in small batches in ProcessDataQueue, which logs each chunk to
 * the RX or TX box, fills ParsedFields from the byte-field layout or from reassembled JSON, and
 * hands finished records to the grid collection in batches. Grid columns are rebuilt from the
 * field list by ApplyByteFields or grown key by key by UpdateJsonColumns in JSON mode, so a mode
 * switch must rebuild columns. Other timers replay enabled auto-send commands and trim the JSON
 * cache and buffer every 30 seconds.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.Json.Nodes;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Data;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Threading;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Application = System.Windows.Application;
using MessageBox = System.Windows.MessageBox;
using BE_controlLib.Class;
using SaveFileDialog = Microsoft.Win32.SaveFileDialog;
using OpenFileDialog = Microsoft.Win32.OpenFileDialog;

namespace zalviNix
{
    public partial class SerialDataGridWindow : Window
    {
        /// <summary>
        /// Cap on grid rows: once a flush leaves more than MAX_RECORDS records, RECORDS_TO_REMOVE
        /// of the oldest go in one pass. RECORDS_TO_REMOVE must not exceed MAX_RECORDS + 1, or the
        /// RemoveAt(0) loop would run out of rows.
        /// </summary>
        private const int MAX_RECORDS = 1000;        
        private const int RECORDS_TO_REMOVE = 200;   
        /// <summary>
        /// Backing list of the grid rows; the flush posted by ProcessDataQueue appends to it, and
        /// every add or remove shown here runs on the dispatcher thread, as a collection bound to a
        /// WPF DataGrid requires.
        /// </summary>
        private ObservableCollection<DataRecord> _dataRecords = new();
        /// <summary>
        /// Field layout edited in the list view. ProcessDataQueue reads it live for every binary
        /// record, so added, removed or moved fields affect parsing at once, while grid columns
        /// follow only after ApplyByteFields runs.
        /// </summary>
        private ObservableCollection<ByteFieldDefinition> _byteFields = new();
        /// <summary>
        /// Commands sent on demand from the list; their HexData is only validated by ParseHexString
        /// at send time.
        /// </summary>
        private ObservableCollection<SavedCommand> _savedCommands = new();
        /// <summary>
        /// Commands the auto-send timer replays on every tick while their IsEnabled flag is set.
        /// </summary>
        private ObservableCollection<SavedCommand> _autoSendCommands = new();

        // Connection 관련 설정
        private bool _isConnected = false;
        /// <summary>
        /// While set, UIUpdateTimer_Tick returns early, so incoming data keeps accumulating in
        /// _dataQueue and is worked off in batches after resuming rather than being dropped.
        /// </summary>
        private bool _isPaused = false;
        /// <summary>
        /// Re-entrancy flag for ProcessDataQueue; it is cleared in a finally block so an exception
        /// cannot leave the queue stalled for good.
        /// </summary>
        private bool _isProcessingData = false;
        private byte[] _packetBuffer = new byte[4096];
        private int _packetBufferIndex = 0;
        /// <summary>
        /// Header set by the packet settings button; GenerateRandomPacket copies up to its first
        /// two bytes into test packets, and PacketParser receives it whole.
        /// </summary>
        private byte[] _headerBytes;
        /// <summary>
        /// These three values, like the header, are taken from the text boxes only after all four
        /// parse, and are passed to PacketParser together.
        /// </summary>
        private int _packetLength = 0;
        private int _lengthFieldIndex;
        private int _lengthOffset = 0;
        /// <summary>
        /// When non-null and the window is not in JSON mode, received chunks are split into whole
        /// packets before queueing, so one grid row is one packet rather than one read.
        /// </summary>
        private PacketParser _packetParser; // 패킷 설정 "적용" 전에는 null
        /// <summary>
        /// Next record number, shared by every record made in ProcessDataQueue and by the test
        /// button; it starts at 1 and is reset to 1 only by Clear.
        /// </summary>
        private int _recordCounter = 1;
        /// <summary>
        /// FIFO of raw chunks tagged "RX" or "TX" waiting for ProcessDataQueue. Queue&lt;T&gt; has
        /// no locking, so the receive handler and AddSerialData enqueue from the dispatcher thread.
        /// </summary>
        private Queue<(string direction, byte[] data)> _dataQueue = new();
        private Random _random = new Random();
        /// <summary>
        /// DispatcherTimer that drains the queue every UI_UPDATE_INTERVAL_MS; its ticks run on the
        /// UI thread, so they never overlap event handlers or the posted flushes.
        /// </summary>
        private DispatcherTimer _uiUpdateTimer;
        /// <summary>
        /// Replays enabled auto-send commands; its interval comes from txtAutoSendInterval when the
        /// checkbox is checked and is 1000 ms until then.
        /// </summary>
        private DispatcherTimer _autoSendTimer;
        /// <summary>
        /// The two flags encode three display modes: HEX (true, false), JSON (false, true) and
        /// ASCII (false, false). Every mode change below assigns both, so they are never true
        /// together.
        /// </summary>
        private bool _isHexMode = true; // true: HEX, false: ASCII
        private bool _isJsonMode = false; // JSON 모드 플래그

        /// <summary>
        /// Keys that already have a dynamic JSON column. UpdateJsonColumns consults it to avoid
        /// duplicates, and it is cleared wherever the columns are rebuilt for JSON
        /// (InitializeJsonColumns and JsonForceApply).
        /// </summary>
        private HashSet<string> _jsonColumns = new(); // JSON에서 발견된 컬럼들
        /// <summary>
        /// Maps a complete JSON text to its flattened key/value pairs so an identical repeated
        /// message skips parsing. Lookups need an exact string match, so the same data with
        /// different spacing misses.
        /// </summary>
        private readonly Dictionary<string, Dictionary<string, object>> _jsonCache = new(); // 원본 JSON 문자열을 키로 사용
        /// <summary>
        /// ParseJsonToRecord stops inserting at 50 entries, and the cleanup timer halves the cache
        /// once it holds more than 25.
        /// </summary>
        private const int MAX_JSON_CACHE_SIZE = 50;
        /// <summary>
        /// Text that has arrived in JSON mode but has not yet closed into a complete object;
        /// ExtractCompleteJsonObjects rewrites it after every chunk.
        /// </summary>
        private StringBuilder _jsonBuffer = new(); // JSON 패킷 조립용
        /// <summary>
        /// Time of the last JSON chunk. MinValue means none yet; the timeout test in
        /// ProcessDataQueue also requires a non-empty buffer, so the first chunk is never treated
        /// as late.
        /// </summary>
        private DateTime _lastJsonReceiveTime = DateTime.MinValue;
        /// <summary>
        /// If the buffer still holds text older than this when the next chunk arrives, and that
        /// chunk completes no object, the whole buffer is flushed as one raw_data row instead of
        /// waiting.
        /// </summary>
        private const int JSON_TIMEOUT_MS = 100; // 타임아웃 시간

        /// <summary>
        /// Records parsed but not yet handed to the grid; a flush copies and clears it, and records
        /// that cannot be flushed yet wait here for a later ProcessDataQueue call.
        /// </summary>
        private List<DataRecord> _batchRecords = new();
        /// <summary>
        /// Chunks taken per run outside JSON mode (five in JSON mode); the same constant is reused
        /// as the JSON-mode flush interval in milliseconds.
        /// </summary>
        private const int BATCH_SIZE = 10;
        private const int UI_UPDATE_INTERVAL_MS = 100;
        /// <summary>
        /// Time of the last grid flush; starting at MinValue makes the very first batch flush at
        /// once.
        /// </summary>
        private DateTime _lastUIUpdate = DateTime.MinValue;
        /// <summary>
        /// Set while a grid flush is posted but has not run, so at most one flush is pending;
        /// records parsed meanwhile stay in _batchRecords.
        /// </summary>
        private volatile bool _isUIUpdating = false;

        /// <summary>
        /// Created when the window has loaded, stopped and released when it closes.
        /// </summary>
        private DispatcherTimer _memoryCleanupTimer;


        // 자동 인덱스 조정 기능
        private bool AutoAdjustStartIndices { get; set; } = true;


        /// <summary>
        /// Binds the three list views to their collections, starts the queue timer and subscribes
        /// to MainWindow's JaySerial data. InitializeComponent has to run first because it creates
        /// the named controls used here. Sample fields and the cleanup timer wait for Loaded, and
        /// the connection flag is read only once here; nothing shown in this window updates it
        /// afterwards.
        /// </summary>
        public SerialDataGridWindow()
        {
            InitializeComponent();
            
            // 초기 설정
            dgSerialData.ItemsSource = _dataRecords;
            lvByteFields.ItemsSource = _byteFields;
            lvSavedCommands.ItemsSource = _savedCommands;
            lvAutoSendCommands.ItemsSource = _autoSendCommands;
            
            // 타이머 초기화
            InitializeTimers();

            // 로드 완료 시 샘플 데이터 생성
            Loaded += (s, e) => {
                // Runs after load so that ApplyByteFields, called inside LoadSampleData, finds the
                // grid and builds its columns.
                LoadSampleData();
                StartMemoryCleanupTimer();
            };

            // MainWindow의 JaySerial 연결 상태 확인
            if (Application.Current.MainWindow is MainWindow mainWindow)
            {
                // When GetJaySerial returns null, neither the connection flag nor the data handler
                // is set up, and the window only shows data given to AddSerialData or SendData.
                JaySerial jaySerial = mainWindow.GetJaySerial();
                
                if (jaySerial != null)
                {
                    _isConnected = jaySerial.IsConnected;
                    
                    // MainWindow에 이벤트 핸들러 등록 요청
                    mainWindow.RegisterJaySerialEventHandler(JaySerial_DataReceived);
                }
            }
            
            // 창 닫을 때 이벤트 핸들러 제거
            this.Closing += SerialDataGridWindow_Closing;
        }

        // 창 닫을 때 이벤트 핸들러 제거
        private void SerialDataGridWindow_Closing(object sender, System.ComponentModel.CancelEventArgs e)
        {
            // MainWindow의 JaySerial에서 이벤트 핸들러 제거
            if (Application.Current.MainWindow is MainWindow mainWindow)
            {
                // MainWindow holds the registered delegate, which references this window, so it is
                // removed here. The timers are stopped too, since DispatcherTimers keep ticking
                // after their window closes.
                mainWindow.UnregisterJaySerialEventHandler(JaySerial_DataReceived);
            }
            
            // 메모리 정리 타이머 정지
            _memoryCleanupTimer?.Stop();
            _memoryCleanupTimer = null;

            // 닫힌 뒤에는 자동 전송과 화면 갱신도 멈춘다
            _autoSendTimer?.Stop();
            _uiUpdateTimer?.Stop();
        }

        // 메모리 정리 타이머 시작
        private void StartMemoryCleanupTimer()
        {
            // Every 30 s, on the dispatcher thread, trims the JSON cache, drops a stale or
            // oversized JSON buffer and forces a full collection above about 200 MB of managed
            // heap. Running on the same thread as ProcessDataQueue means it never sees the buffer
            // mid-update.
            _memoryCleanupTimer = new DispatcherTimer();
            _memoryCleanupTimer.Interval = TimeSpan.FromSeconds(30);
            _memoryCleanupTimer.Tick += (s, e) =>
            {
                try
                {
                    // JSON 캐시 정리
                    if (_jsonCache.Count > MAX_JSON_CACHE_SIZE / 2)
                    {
                        // Removes the first half in enumeration order, e.g. 40 entries lose 20.
                        // The keys are copied to a list first because a Dictionary cannot be
                        // changed while its Keys are being enumerated.
                        var keysToRemove = _jsonCache.Keys.Take(_jsonCache.Count / 2).ToList();
                        foreach (var key in keysToRemove)
                        {
                            _jsonCache.Remove(key);
                        }
                    }

                    // JSON 버퍼 정리
                    if (_jsonBuffer.Length > 10000 || 
                        (DateTime.Now - _lastJsonReceiveTime).TotalSeconds > 5)
                    {
                        // This also discards a partial object if the sender has been quiet for
                        // more than 5 s, and with _lastJsonReceiveTime still at MinValue the age
                        // test is always true.
                        _jsonBuffer.Clear();
                    }

                    // GC 강제 실행 (메모리 사용량이 많을 때만)
                    if (GC.GetTotalMemory(false) > 200_000_000) // 200MB 이상
                    {
                        // A forced gen-2 collection, then waiting for finalizers, then a second
                        // collection so objects released by finalizers are reclaimed as well.
                        GC.Collect(2, GCCollectionMode.Forced);
                        GC.WaitForPendingFinalizers();
                        GC.Collect();
                    }
                }
                catch (Exception ex)
                {
                    // Failures only go to debug output, so a failed cleanup never interrupts the
                    // UI and the timer keeps running.
                    System.Diagnostics.Debug.WriteLine($"Memory cleanup error: {ex.Message}");
                }
            };
            _memoryCleanupTimer.Start();
        }
        
        // JaySerial에서 데이터 수신 시 이벤트 핸들러
        private void JaySerial_DataReceived(object sender, DataReceivedEventArgs e)
        {
            // 데이터 깊은 복사
            if (e?.Data is { Length: > 0 })
            {
                // The copy is made before returning, so the queued bytes no longer depend on
                // e.Data once the handler is done.
                byte[] dataCopy = new byte[e.Data.Length];
                Array.Copy(e.Data, dataCopy, e.Data.Length);
                
                // BeginInvoke moves the parser and queue work onto the dispatcher thread without
                // blocking the caller, keeping _packetParser and the unlocked queue on the UI
                // thread.
                Application.Current.Dispatcher.BeginInvoke(new Action(() => {
                    // 패킷 설정이 적용되면 HEX/ASCII 모드에서는 완성된 패킷마다 한 행
                    if (_packetParser != null && !_isJsonMode)
                    {
                        // Each packet AddData yields becomes its own RX entry. _packetParser and
                        // _isJsonMode are read when the posted action runs, so a settings change
                        // made between arrival and execution already applies.
                        foreach (byte[] packet in _packetParser.AddData(dataCopy))
                            _dataQueue.Enqueue(("RX", packet));
                        return;
                    }
                    // Without packet settings, or in JSON mode, each read chunk is queued whole;
                    // JSON reassembly happens later in ProcessDataQueue.
                    _dataQueue.Enqueue(("RX", dataCopy));
                }));
            }
        }
        
        // 원격 데이터 수신 메서드
        public void AddSerialData(byte[] data, string direction = "RX")
        {
            // Public entry for bytes from elsewhere; null or empty input is ignored. The direction
            // is stored as given, and only "RX" and "TX" rows reach a text box.
            if (data == null || data.Length == 0) return;

            // On the UI thread the copy is queued directly. From any other thread Invoke blocks
            // the caller until the copy is queued, so the caller may reuse its array as soon as
            // this returns.
            if (Thread.CurrentThread == Application.Current.Dispatcher.Thread)
            {
                // 이미 UI 스레드에서 실행 중이면 바로 처리
                byte[] dataCopy = new byte[data.Length];
                Array.Copy(data, dataCopy, data.Length);

                _dataQueue.Enqueue((direction, dataCopy));
            }
            else
            {
                // UI 스레드가 아니면 Dispatcher에 의뢰
                Application.Current.Dispatcher.Invoke(() => {
                    // 큐에 데이터 추가
                    byte[] dataCopy = new byte[data.Length];
                    Array.Copy(data, dataCopy, data.Length);

                    _dataQueue.Enqueue((direction, dataCopy));
                });
            }
        }
        
        // 타이머 초기화
        private void InitializeTimers()
        {
            // UI 업데이트 타이머
            _uiUpdateTimer = new DispatcherTimer();
            // The queue timer starts here and runs for the window's lifetime; the auto-send timer
            // is only configured here and is started by the checkbox.
            _uiUpdateTimer.Tick += UIUpdateTimer_Tick;
            UpdateTimerInterval();
            _uiUpdateTimer.Start();
            
            // 자동 전송 타이머
            _autoSendTimer = new DispatcherTimer();
            _autoSendTimer.Tick += AutoSendTimer_Tick;
            _autoSendTimer.Interval = TimeSpan.FromMilliseconds(1000);
        }
        
        // 타이머 간격 업데이트
        private void UpdateTimerInterval()
        {
            // Guards calls made before InitializeTimers. The interval is the same 100 ms in every
            // display mode, so the call made on a mode change leaves timing as it was.
            if (_uiUpdateTimer != null)
            {
                // 고정된 100ms로 설정 (10Hz)
                _uiUpdateTimer.Interval = TimeSpan.FromMilliseconds(UI_UPDATE_INTERVAL_MS);
            }
        }
        
        // 샘플 데이터 로드
        private void LoadSampleData()
        {
            // 샘플 바이트 필드 추가 (예시)
            _byteFields.Add(new ByteFieldDefinition 
            { 
                FieldName = "Header1", 
                StartIndex = 0, 
                ByteCount = 1, 
                SelectedDataType = "Byte (UINT8)",
                SelectedDisplayFormat = "Hex",
                Description = "패킷 헤더 바이트 1",
                IsVisible = true
            });
            
            // Together the six sample fields tile an 8-byte frame with no gaps: one byte each at
            // offsets 0 to 3, then two-byte Value at 4 and CRC at 6, the same layout
            // GenerateRandomPacket produces.
            _byteFields.Add(new ByteFieldDefinition 
            { 
                FieldName = "Header2", 
                StartIndex = 1, 
                ByteCount = 1, 
                SelectedDataType = "Byte (UINT8)",
                SelectedDisplayFormat = "Hex",
                Description = "패킷 헤더 바이트 2",
                IsVisible = true
            });
            
            _byteFields.Add(new ByteFieldDefinition 
            { 
                FieldName = "Length", 
                StartIndex = 2, 
                ByteCount = 1, 
                SelectedDataType = "Byte (UINT8)",
                SelectedDisplayFormat = "Decimal",
                Description = "패킷 길이",
                IsVisible = true
            });
            
            _byteFields.Add(new ByteFieldDefinition 
            { 
                FieldName = "Command", 
                StartIndex = 3, 
                ByteCount = 1, 
                SelectedDataType = "Byte (UINT8)",
                SelectedDisplayFormat = "Hex",
                Description = "명령어 코드",
                IsVisible = true
            });
            
            // BitConverter reads this in host byte order, so bytes 10 00 at offsets 4 and 5 decode
            // as 16 on little-endian machines and show as "16" under the header "Value (°C)".
            _byteFields.Add(new ByteFieldDefinition 
            { 
                FieldName = "Value", 
                StartIndex = 4, 
                ByteCount = 2, 
                SelectedDataType = "UINT16",
                SelectedDisplayFormat = "Decimal",
                Unit = "°C",
                Description = "온도 값",
                IsVisible = true
            });
            
            _byteFields.Add(new ByteFieldDefinition 
            { 
                FieldName = "CRC", 
                StartIndex = 6, 
                ByteCount = 2, 
                SelectedDataType = "UINT16",
                SelectedDisplayFormat = "Hex",
                Description = "CRC 체크섬",
                IsVisible = true
            });
            
            // 바이트 필드 적용
            ApplyByteFields();
            
            // 샘플 명령어 추가
            _savedCommands.Add(new SavedCommand { Name = "상태 요청", HexData = "FF AA 08 01 00 00 00 00", Description = "장치 상태 요청 명령" });
            // Sample commands use the spaced two-digit form ParseHexString accepts.
            _savedCommands.Add(new SavedCommand { Name = "리셋 명령", HexData = "FF AA 08 02 00 00 00 00", Description = "장치 리셋 명령" });
            
            // 자동 전송 샘플 추가
            _autoSendCommands.Add(new SavedCommand { Name = "주기적 폴링", HexData = "FF AA 08 03 00 00 00 00", IsEnabled = true });
        }
        
        // Byte 필드 드래그 앤 드롭 처리
        private Point startPoint;
        /// <summary>
        /// Drag state for reordering byte fields: startPoint is where the button went down in
        /// window coordinates, isDragging stops a second DoDragDrop during the same press, and
        /// draggedItem is the row under the press.
        /// </summary>
        private bool isDragging = false;
        private ListViewItem draggedItem = null;

        /// <summary>
        /// Records the press point and the row under it; a press outside any row leaves draggedItem
        /// null, so no drag starts. As a Preview (tunnelling) handler it sees the press before the
        /// ListView's own handling.
        /// </summary>
        private void lvByteFields_PreviewMouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            startPoint = e.GetPosition(null);
            isDragging = false;
            
            // 드래그할 항목 찾기
            if (e.OriginalSource is UIElement element)
                draggedItem = FindAncestor<ListViewItem>(element);
        }

        /// <summary>
        /// Starts a drag only once the pointer has moved past the system minimum drag distance on
        /// either axis, so ordinary clicks still select rows. DoDragDrop blocks until the drop ends
        /// and carries the row's data under the "ByteFieldItem" format.
        /// </summary>
        private void lvByteFields_PreviewMouseMove(object sender, MouseEventArgs e)
        {
            if (e.LeftButton == MouseButtonState.Pressed && draggedItem != null && !isDragging)
            {
                Point mousePos = e.GetPosition(null);
                Vector diff = startPoint - mousePos;

                // 충분히 움직였는지 확인
                if (Math.Abs(diff.X) > SystemParameters.MinimumHorizontalDragDistance || 
                    Math.Abs(diff.Y) > SystemParameters.MinimumVerticalDragDistance)
                {
                    isDragging = true;

                    // 드래그 앤 드롭 시작
                    DataObject dragData = new DataObject("ByteFieldItem", draggedItem.DataContext);
                    DragDrop.DoDragDrop(draggedItem, dragData, DragDropEffects.Move);
                }
            }
        }

        /// <summary>
        /// Clearing the state on release means a later mouse move without a new press cannot start
        /// a drag.
        /// </summary>
        private void lvByteFields_PreviewMouseLeftButtonUp(object sender, MouseButtonEventArgs e)
        {
            isDragging = false;
            draggedItem = null;
        }

        /// <summary>
        /// Moves the dragged field to the position of the row it was dropped on, then renumbers. A
        /// drop onto the same row or outside any row changes nothing.
        /// </summary>
        private void lvByteFields_Drop(object sender, DragEventArgs e)
        {
            if (e.Data.GetDataPresent("ByteFieldItem"))
            {
                var draggedData = e.Data.GetData("ByteFieldItem");
                var target = FindAncestor<ListViewItem>(e.OriginalSource as UIElement);
                
                if (target != null && draggedData != target.DataContext)
                {
                    var itemsSource = lvByteFields.ItemsSource as ObservableCollection<ByteFieldDefinition>;
                    if (itemsSource != null)
                    {
                        // IndexOf gives -1 for an object not in this collection, and that case is
                        // skipped below.
                        int draggedIdx = itemsSource.IndexOf(draggedData as ByteFieldDefinition);
                        int targetIdx = itemsSource.IndexOf(target.DataContext as ByteFieldDefinition);
                        
                        if (draggedIdx != -1 && targetIdx != -1)
                        {
                            // 순서 변경
                            itemsSource.Move(draggedIdx, targetIdx);
                            
                            // 바이트 필드 인덱스 업데이트
                            UpdateByteFieldIndices(itemsSource);
                        }
                    }
                }
            }
        }

        // 바이트 필드 인덱스 업데이트 메서드
        private void UpdateByteFieldIndices(ObservableCollection<ByteFieldDefinition> fields)
        {
            // Writes 1-based positions into Index, then, when AutoAdjustStartIndices is on, lays
            // the fields end to end from offset 0. With byte counts 2,1,1,1,1,2 after moving Value
            // to the top, start offsets become 0,2,3,4,5,6. Columns are not rebuilt here, but the
            // next parsed record already uses the new offsets.
            if (fields == null) return;
            
            // 인덱스 업데이트
            for (int i = 0; i < fields.Count; i++)
            {
                var field = fields[i];
                if (field != null)
                    field.Index = i + 1;
            }
            
            // 필요한 경우 시작 인덱스 자동 조정
            if (AutoAdjustStartIndices)
            {
                int startIndex = 0;
                foreach (var field in fields)
                {
                    field.StartIndex = startIndex;
                    startIndex += field.ByteCount;
                }
            }
        }

        // Visual 트리에서 특정 타입의 조상 찾기
        private static T FindAncestor<T>(DependencyObject current) where T : DependencyObject
        {
            // Checks the start element itself first, then walks up the visual tree, returning the
            // first match or null at the root. A null start returns null at once, which covers a
            // drop source that is not a UIElement.
            while (current != null)
            {
                if (current is T match)
                    return match;
                    
                current = VisualTreeHelper.GetParent(current);
            }
            
            return null;
        }

        
        // Byte 필드 관련 이벤트 핸들러
        private void btnAddByteField_Click(object sender, RoutedEventArgs e)
        {
            // A new field uses ByteFieldDefinition's defaults and gets no column until Apply,
            // although ProcessDataQueue already parses it if it is visible.
            _byteFields.Add(new ByteFieldDefinition());
        }
        
        private void btnRemoveByteField_Click(object sender, RoutedEventArgs e)
        {
            if (lvByteFields.SelectedItem is ByteFieldDefinition field)
            {
                // Only the list changes; the field's column stays in the grid until
                // ApplyByteFields rebuilds the columns.
                _byteFields.Remove(field);
            }
        }
        
        private void btnApplyByteFields_Click(object sender, RoutedEventArgs e)
        {
            // Rebuilds every column from the current field list, replacing any JSON columns in the
            // grid.
            ApplyByteFields();
        }
        
        private void btnLoadConfig_Click(object sender, RoutedEventArgs e)
        {
            // Replaces the whole field list with the JSON array in the chosen file, then rebuilds
            // the columns; read or parse errors end in a message box.
            var dlg = new OpenFileDialog
            {
                Filter = "JSON 파일 (*.json)|*.json|모든 파일 (*.*)|*.*",
                Title = "필드 설정 불러오기"
            };
            
            if (dlg.ShowDialog() == true)
            {
                try
                {
                    string json = File.ReadAllText(dlg.FileName);
                    var fields = JsonConvert.DeserializeObject<List<ByteFieldDefinition>>(json);
                    
                    _byteFields.Clear();
                    foreach (var field in fields)
                    {
                        _byteFields.Add(field);
                    }
                    
                    // 바이트 필드 적용
                    ApplyByteFields();
                }
                catch (Exception ex)
                {
                    MessageBox.Show($"설정 불러오기 오류: {ex.Message}", "오류", MessageBoxButton.OK, MessageBoxImage.Error);
                }
            }
        }
        
        private void btnSaveConfig_Click(object sender, RoutedEventArgs e)
        {
            // Saves the field list as indented JSON in the shape btnLoadConfig_Click reads back.
            var dlg = new SaveFileDialog
            {
                Filter = "JSON 파일 (*.json)|*.json|모든 파일 (*.*)|*.*",
                Title = "필드 설정 저장"
            };
            
            if (dlg.ShowDialog() == true)
            {
                try
                {
                    string json = JsonConvert.SerializeObject(_byteFields, Formatting.Indented);
                    File.WriteAllText(dlg.FileName, json);
                }
                catch (Exception ex)
                {
                    MessageBox.Show($"설정 저장 오류: {ex.Message}", "오류", MessageBoxButton.OK, MessageBoxImage.Error);
                }
            }
        }
        
        // 송신 관련 이벤트 핸들러
        private void btnSendData_Click(object sender, RoutedEventArgs e)
        {
            // ASCII를 고르면 글자의 ASCII 바이트를 HEX 입력과 같은 형태로 보낸다
            string text = txtSendData.Text;
            // Index 1 is the ASCII choice: "AB" becomes "41 42", which SendData parses back into
            // the same two bytes; Encoding.ASCII turns characters outside ASCII into '?' (0x3F).
            if (cbSendFormat.SelectedIndex == 1)
                text = BytesToHexString(Encoding.ASCII.GetBytes(text));
            SendData(text);
        }
        
        private void btnAddCommand_Click(object sender, RoutedEventArgs e)
        {
            // 현재 입력 데이터를 명령어로 추가
            var dialog = new SavedCommandWindow();
            // The dialog's values are stored as entered; the hex text is only checked when the
            // command is sent.
            if (dialog.ShowDialog() == true)
            {
                _savedCommands.Add(new SavedCommand 
                { 
                    Name = dialog.CommandName, 
                    HexData = dialog.HexData,
                    Description = dialog.Description
                });
            }
        }
        
        private void btnRemoveCommand_Click(object sender, RoutedEventArgs e)
        {
            if (lvSavedCommands.SelectedItem is SavedCommand command)
            {
                _savedCommands.Remove(command);
            }
        }
        
        private void btnSendCommand_Click(object sender, RoutedEventArgs e)
        {
            if (lvSavedCommands.SelectedItem is SavedCommand command)
            {
                // Nothing happens when no row is selected.
                SendData(command.HexData);
            }
        }
        
        // 자동 전송 관련 이벤트 핸들러
        private void btnAddAutoCommand_Click(object sender, RoutedEventArgs e)
        {
            var dialog = new SavedCommandWindow();
            if (dialog.ShowDialog() == true)
            {
                // Auto-send entries start enabled, so they go out on the next tick if the timer is
                // running.
                _autoSendCommands.Add(new SavedCommand 
                { 
                    Name = dialog.CommandName, 
                    HexData = dialog.HexData,
                    IsEnabled = true
                });
            }
        }
        
        private void btnRemoveAutoCommand_Click(object sender, RoutedEventArgs e)
        {
            if (lvAutoSendCommands.SelectedItem is SavedCommand command)
            {
                _autoSendCommands.Remove(command);
            }
        }
        
        private void chkAutoSend_Checked(object sender, RoutedEventArgs e)
        {
            // 안전하게 null 체크 후 값 변환
            if (_autoSendTimer != null && txtAutoSendInterval != null && 
                int.TryParse(txtAutoSendInterval.Text, out int interval) && interval > 0)
            {
                // The timer only starts for a positive whole number of milliseconds; with empty or
                // invalid text the box stays checked but nothing is sent.
                _autoSendTimer.Interval = TimeSpan.FromMilliseconds(interval);
                _autoSendTimer.Start();
            }
        }
        
        private void chkAutoSend_Unchecked(object sender, RoutedEventArgs e)
        {
            if (_autoSendTimer != null)
            {
                _autoSendTimer.Stop();
            }
        }
        
        // UI 상단 버튼 이벤트 핸들러
        private void btnClear_Click(object sender, RoutedEventArgs e)
        {
            // Clears rows and both logs and restarts numbering at 1; chunks still queued, records
            // waiting in _batchRecords and partial JSON text are kept and still appear afterwards.
            _dataRecords.Clear();
            txtRawData.Clear();
            txtSentData.Clear();
            _recordCounter = 1;
        }
        
        private void btnStartStop_Click(object sender, RoutedEventArgs e)
        {
            // Pausing only stops the queue timer's work; data keeps queuing and is worked off in
            // batches after resuming.
            _isPaused = !_isPaused;
            btnStartStop.Content = _isPaused ? "재개" : "일시정지";
        }
        
        private void chkHexView_CheckedChanged(object sender, RoutedEventArgs e)
        {
            // Process existing data
            RefreshDataGrid();
        }
        
        // 컨텍스트 메뉴 이벤트 핸들러
        private void CopySelectedRows_Click(object sender, RoutedEventArgs e)
        {
            // Copies the selection as tab-separated text: a header line from every grid column,
            // then per record its number, timestamp in default DateTime text, direction and each
            // ParsedFields value in that collection's own enumeration order.
            if (dgSerialData?.SelectedItems.Count > 0)
            {
                var sb = new StringBuilder();
                
                // Add headers
                if (dgSerialData?.Columns != null)
                {
                    foreach (var column in dgSerialData.Columns)
                    {
                        sb.Append(column.Header + "\t");
                    }
                }
                sb.AppendLine();
                
                // Add data
                foreach (DataRecord record in dgSerialData.SelectedItems)
                {
                    sb.Append($"{record.Number}\t{record.Timestamp}\t{record.Direction}\t");
                    foreach (var field in record.ParsedFields)
                    {
                        sb.Append($"{field.Value}\t");
                    }
                    sb.AppendLine();
                }
                
                Clipboard.SetText(sb.ToString());
            }
        }
        
        private void CopyAllData_Click(object sender, RoutedEventArgs e)
        {
            // Same layout as the selection copy, over every record in _dataRecords; with no
            // records only the header line is copied.
            var sb = new StringBuilder();
            
            // Add headers
            if (dgSerialData?.Columns != null)
            {
                foreach (var column in dgSerialData.Columns)
                {
                    sb.Append(column.Header + "\t");
                }
            }
            sb.AppendLine();
            
            // Add data
            foreach (var record in _dataRecords)
            {
                sb.Append($"{record.Number}\t{record.Timestamp}\t{record.Direction}\t");
                foreach (var field in record.ParsedFields)
                {
                    sb.Append($"{field.Value}\t");
                }
                sb.AppendLine();
            }
            
            Clipboard.SetText(sb.ToString());
        }
        
        private void ExportToCsv_Click(object sender, RoutedEventArgs e)
        {
            var dlg = new SaveFileDialog
            {
                Filter = "CSV 파일 (*.csv)|*.csv|모든 파일 (*.*)|*.*",
                Title = "CSV로 내보내기"
            };
            
            if (dlg.ShowDialog() == true)
            {
                try
                {
                    // Writes the file as UTF-8, which with Encoding.UTF8 includes a byte order
                    // mark. Each record becomes one comma-joined line with the timestamp in full
                    // date and millisecond form; values are written as they are, with null field
                    // values as empty strings.
                    using (var writer = new StreamWriter(dlg.FileName, false, Encoding.UTF8))
                    {
                        // Add headers
                        var headers = new List<string> { "번호", "시간", "방향" };
                        if (dgSerialData?.Columns != null)
                        {
                            // Skip(3) leaves out the three fixed columns, whose headers were
                            // already written above under fixed names.
                            headers.AddRange(dgSerialData.Columns.Skip(3).Select(c => c.Header.ToString()));
                        }
                        writer.WriteLine(string.Join(",", headers));
                        
                        // Add data
                        foreach (var record in _dataRecords)
                        {
                            var values = new List<string>
                            {
                                record.Number.ToString(),
                                record.Timestamp.ToString("yyyy-MM-dd HH:mm:ss.fff"),
                                record.Direction
                            };
                            
                            foreach (var field in record.ParsedFields)
                            {
                                values.Add(field.Value?.ToString() ?? "");
                            }
                            
                            writer.WriteLine(string.Join(",", values));
                        }
                    }
                    
                    MessageBox.Show("데이터가 성공적으로 내보내졌습니다.", "내보내기 완료", MessageBoxButton.OK, MessageBoxImage.Information);
                }
                catch (Exception ex)
                {
                    MessageBox.Show($"내보내기 오류: {ex.Message}", "오류", MessageBoxButton.OK, MessageBoxImage.Error);
                }
            }
        }
        
        // Byte 필드 적용 메서드
        private void ApplyByteFields()
        {
            // 데이터 그리드 컬럼 초기화
            if (dgSerialData == null) return;
            
            // Rebuilds the grid's columns from scratch: three fixed columns, then one per visible
            // field. Called from sample loading, Apply, config loading and switching to HEX or
            // ASCII mode.
            dgSerialData.Columns.Clear();
            
            // 기본 컬럼 추가
            dgSerialData.Columns.Add(new DataGridTextColumn
            {
                Header = "#",
                Binding = new Binding("Number"),
                Width = 50,
                MinWidth = 40
            });
            
            dgSerialData.Columns.Add(new DataGridTextColumn
            {
                Header = "시간",
                Binding = new Binding("Timestamp") { StringFormat = "HH:mm:ss.fff" },
                Width = 90,
                MinWidth = 80
            });
            
            dgSerialData.Columns.Add(new DataGridTextColumn
            {
                Header = "방향",
                Binding = new Binding("Direction"),
                Width = 45,
                MinWidth = 40
            });
            
            // 바이트 필드에 대한 컬럼 추가
            foreach(var field in _byteFields.Where(f => f.IsVisible))
            {
                // The indexer path binds a field named "Header1" to ParsedFields["Header1"], so
                // renaming a field separates its column from values stored under the old name.
                var binding = new Binding($"ParsedFields[{field.FieldName}]");
            
                // 필드 포맷에 따라 컬럼 너비 최적화
                double columnWidth = CalculateOptimalColumnWidth(field);
            
                // The header includes the unit when one is set, e.g. "Value (°C)", the same text
                // CalculateOptimalColumnWidth measured.
                var column = new DataGridTextColumn
                {
                    Header = string.IsNullOrEmpty(field.Unit) ? field.FieldName : $"{field.FieldName} ({field.Unit})",
                    Binding = binding,
                    Width = columnWidth,
                    MinWidth = 40
                };
                dgSerialData.Columns.Add(column);
            }
            
            // 기존 데이터 그리드 새로고침
            RefreshDataGrid();

        }

        // 필드 타입에 따른 최적 컬럼 너비 계산
        private double CalculateOptimalColumnWidth(ByteFieldDefinition field)
        {
            // Estimates a pixel width from display format and byte count, widens it to fit the
            // header at 8 px per character, then clamps to 50–300. Example: CRC (Hex, 2 bytes)
            // gives 30 + 24 = 54 against a 3-character header of 24, so 54; Header1 (Hex, 1 byte)
            // gives 42 but its 7-character header needs 56, so 56.
            double baseWidth;
            
            // 표시 형식에 따른 기본 너비
            switch (field.SelectedDisplayFormat?.ToLower())
            {
                case "hex":
                    baseWidth = 30 + (field.ByteCount * 12); // 16진수는 짧음
                    break;
                case "binary":
                    // Binary grows by 40 px per byte, so eight bytes would want 340 and get 300
                    // after clamping.
                    baseWidth = 20 + (field.ByteCount * 40); // 2진수는 가장 김
                    break;
                case "decimal":
                    // 바이트 수에 따른 조정
                    switch (field.ByteCount)
                    {
                        // Fixed widths cover the common integer sizes; other sizes use 50 + 10 per
                        // byte, e.g. 3 bytes give 80.
                        case 1: baseWidth = 50; break;  // 0-255
                        case 2: baseWidth = 70; break;  // 0-65535
                        case 4: baseWidth = 100; break; // 큰 숫자
                        case 8: baseWidth = 150; break; // 매우 큰 숫자
                        default: baseWidth = 50 + (field.ByteCount * 10); break;
                    }
                    break;
                case "string":
                case "ascii":
                case "utf8":
                    baseWidth = 40 + (field.ByteCount * 8); // 텍스트는 가변적
                    break;
                case "float":
                case "scientific":
                    // Four-byte floats get 80 px, any other size 100.
                    baseWidth = field.ByteCount == 4 ? 80 : 100; // 부동소수점
                    break;
                default:
                    baseWidth = 60 + (field.ByteCount * 10);
                    break;
            }
            
            // 헤더 텍스트 길이도 고려
            string headerText = string.IsNullOrEmpty(field.Unit) 
                ? field.FieldName 
                : $"{field.FieldName} ({field.Unit})";
            
            double headerWidth = headerText.Length * 8; // 대략적인 문자 폭
            
            // 더 큰 값을 선택하되 최대 300px로 제한
            double optimalWidth = Math.Max(baseWidth, headerWidth);
            // The outer Math.Max sets the 50 px floor even for a one-byte field with a short
            // header.
            return Math.Max(50, Math.Min(300, optimalWidth));
        }
        
        // 데이터 그리드 새로고침
        private void RefreshDataGrid()
        {
            // Items.Refresh regenerates the rows so that changed columns or a new mode show on
            // existing records; ItemsSource is only reattached if something detached or replaced
            // it.
            if (dgSerialData != null)
            {
                // 데이터 그리드 컬렉션 강제 새로고침
                dgSerialData.Items.Refresh();
                
                // ItemsSource가 다른 경우에만 재설정
                if (dgSerialData.ItemsSource != _dataRecords)
                {
                    dgSerialData.ItemsSource = null;
                    dgSerialData.ItemsSource = _dataRecords;
                }
            }
        }

        // UI 업데이트 타이머 틱 이벤트 핸들러
        private void UIUpdateTimer_Tick(object sender, EventArgs e)
        {
            // Skips the tick when paused, when nothing is queued, or while a previous run is still
            // in progress.
            if (_isPaused) return;
            if (_dataQueue.Count == 0) return;
            if (_isProcessingData) return;

            // 직접 처리
            ProcessDataQueue();

            // 자동 스크롤
            if (chkAutoScroll?.IsChecked == true && dgSerialData?.Items.Count > 0)
            {
                // Targets the last item in the grid's view, which is the newest row unless a
                // column is sorted. Rows from this tick are added later by a Background-priority
                // flush, so the scroll reaches them on a following tick.
                dgSerialData.ScrollIntoView(dgSerialData.Items[dgSerialData.Items.Count - 1]);
            }
        }
        
        // 자동 전송 타이머 틱 이벤트 핸들러
        private void AutoSendTimer_Tick(object sender, EventArgs e)
        {
            // 활성화된 자동 명령어들 전송
            foreach (var cmd in _autoSendCommands.Where(c => c.IsEnabled))
            {
                // Commands are parsed and queued as TX in list order; one whose hex text fails to
                // parse shows SendData's error box each time its turn comes.
                SendData(cmd.HexData);
            }
        }

        // 데이터 큐에서 데이터 처리
        private void ProcessDataQueue()
        {
            // Takes up to ten queued chunks (five in JSON mode), makes each a DataRecord with the
            // next number and the current time, posts its log line, and fills ParsedFields either
            // from the byte-field layout or from reassembled JSON. Finished records join
            // _batchRecords, which goes to the grid in one Background-priority action once enough
            // time has passed or enough records wait. The _isProcessingData flag makes a nested
            // call return at once.
            if (_isProcessingData) return;

            _isProcessingData = true;
            
            try
            {
                // Example: with 23 chunks queued outside JSON mode, this run takes 10, the next
                // tick 10, and the third 3.
                int batchSize = _isJsonMode ? 5 : BATCH_SIZE;
                int processed = Math.Min(_dataQueue.Count, batchSize);
                // Returning here still passes through the finally block, so _isProcessingData is
                // reset. Records still waiting in _batchRecords are flushed below even when the
                // queue is empty.
                if (processed == 0 && _batchRecords.Count == 0) return;
                
                // 처리 시작 로그 (100번째 레코드마다)
                bool shouldLogBatch = (_recordCounter % 100) == 0;
                // Logging is sampled on the counter value before this batch, so it fires only when
                // that value is a multiple of 100.
                if (shouldLogBatch)
                {
                    System.Diagnostics.Debug.WriteLine($"Starting batch process: {processed} records in {(_isJsonMode ? "JSON" : "Hex")} mode");
                }
                
                List<DataRecord> processedRecords = new();
                
                for (int i = 0; i < processed; i++)
                {
                    if (_dataQueue.Count == 0) break;
                    
                    var (direction, data) = _dataQueue.Dequeue();
                    
                    // 즉시 처리하여 레코드 생성 최적화
                    var record = new DataRecord
                    {
                        Number = _recordCounter++,
                        Timestamp = DateTime.Now,
                        Direction = direction,
                        RawData = data
                    };
                    
                    // RX/TX 데이터를 텍스트박스에 즉시 추가 (배치 업데이트가 아닌 즉시 업데이트)
                    Application.Current.Dispatcher.BeginInvoke(new Action(() => 
                    {
                        // Send is the highest dispatcher priority, so the log line is written
                        // ahead of other pending work, including the Background-priority grid
                        // flush.
                        UpdateSingleRecordToTextBox(record);
                    }), System.Windows.Threading.DispatcherPriority.Send);

                    // JSON 모드에서 파싱 최적화
                    if (_isJsonMode)
                    {
                        // JSON 데이터를 UTF8 문자열로 변환
                        string jsonChunk;
                        try
                        {
                            // Each chunk is decoded on its own, so a multi-byte character split
                            // across two reads turns into replacement characters at the cut.
                            jsonChunk = System.Text.Encoding.UTF8.GetString(data);
                        }
                        catch (Exception ex)
                        {
                            if (shouldLogBatch)
                                System.Diagnostics.Debug.WriteLine($"UTF8 conversion failed: {ex.Message}");
                            // 변환 실패시 ASCII로 시도
                            jsonChunk = BytesToAsciiString(data);
                        }
                        
                        // 버퍼에 추가 (남아 있던 조각의 타임아웃은 이번 수신 전의 시각으로 판단)
                        bool jsonTimedOut = (DateTime.Now - _lastJsonReceiveTime).TotalMilliseconds > JSON_TIMEOUT_MS && _jsonBuffer.Length > 0;
                        _jsonBuffer.Append(jsonChunk);
                        _lastJsonReceiveTime = DateTime.Now;
                        
                        // 버퍼에서 완전한 JSON 객체들 추출
                        string bufferContent = _jsonBuffer.ToString();
                        // Example: a buffer of xx{"a":1}{"b" yields one object {"a":1} and leaves
                        // {"b" as the new buffer; the leading xx is dropped.
                        List<string> jsonObjects = ExtractCompleteJsonObjects(ref bufferContent);
                        
                        // 버퍼 업데이트
                        _jsonBuffer.Clear();
                        _jsonBuffer.Append(bufferContent);
                        
                        // The first object fills the record made for this chunk, whose RawData is
                        // the whole chunk; each later object gets a fresh record, numbered in
                        // turn, with only its own bytes as RawData. Three objects in one chunk
                        // therefore become three rows with consecutive numbers.
                        if (jsonObjects.Count > 0)
                        {
                            // 추출된 JSON 객체들을 각각 레코드로 처리
                            foreach (var jsonObject in jsonObjects)
                            {
                                ParseJsonToRecord(jsonObject, record);
                                processedRecords.Add(record);
                                
                                // 다음 JSON 객체를 위한 새 레코드 생성
                                if (jsonObjects.IndexOf(jsonObject) < jsonObjects.Count - 1)
                                {
                                    record = new DataRecord
                                    {
                                        Number = _recordCounter++,
                                        Timestamp = DateTime.Now,
                                        Direction = direction,
                                        RawData = System.Text.Encoding.UTF8.GetBytes(jsonObject)
                                    };
                                }
                            }
                            continue; // 각 객체의 레코드는 위에서 이미 추가했다
                        }
                        else
                        {
                            // 완전한 JSON이 없으면 타임아웃 체크
                            if (jsonTimedOut)
                            {
                                // 타임아웃으로 강제 처리
                                record.SetParsedField("raw_data", _jsonBuffer.ToString());
                                _jsonBuffer.Clear();
                            }
                            else
                            {
                                // No complete object yet, so no grid row is added for this chunk.
                                // Its record number has already been taken from the counter, and
                                // its raw text line was already queued above, so numbering in
                                // the grid can skip values.
                                continue; // 더 많은 데이터를 기다림
                            }
                        }
                    }
                    else
                    {
                        // 바이트 필드 파싱 (hex/ascii 모드만)
                        foreach (var field in _byteFields.Where(f => f.IsVisible))
                        {
                            // A field running past the end of the bytes shows N/A; CRC at offset 6
                            // with 2 bytes needs at least 8 bytes, so a 7-byte packet shows N/A
                            // there while earlier fields still parse.
                            if (field.StartIndex + field.ByteCount <= data.Length)
                            {
                                byte[] fieldBytes = new byte[field.ByteCount];
                                Array.Copy(data, field.StartIndex, fieldBytes, 0, field.ByteCount);
                                
                                // 바이트 필드 데이터 타입과 표시 형식에 따라 파싱
                                object parsedValue = ParseFieldValue(fieldBytes, field);
                                // Parsing picks a .NET value by data type and formatting turns it
                                // into cell text by display format, so every stored value is a
                                // string.
                                string displayValue = FormatFieldValue(parsedValue, field);
                                
                                record.SetParsedField(field.FieldName, displayValue);
                            }
                            else
                            {
                                record.SetParsedField(field.FieldName, "N/A");
                            }
                        }
                    }
                    
                    processedRecords.Add(record);
                }
                
                // 배치 업데이트 최적화
                if (processedRecords.Count > 0 || _batchRecords.Count > 0)
                {
                    // _batchRecords에 모든 처리된 레코드 추가
                    _batchRecords.AddRange(processedRecords);
                    
                    // JSON 모드에서 더 빈번한 업데이트
                    int threshold = _isJsonMode ? 1 : BATCH_SIZE;
                    // JSON mode flushes as soon as one record waits (threshold 1, with BATCH_SIZE
                    // reused as 10 ms); otherwise a flush needs 100 ms since the last one or ten
                    // waiting records.
                    int intervalMs = _isJsonMode ? BATCH_SIZE : UI_UPDATE_INTERVAL_MS;
                    
                    DateTime currentTime = DateTime.Now;
                    if ((currentTime - _lastUIUpdate).TotalMilliseconds >= intervalMs || _batchRecords.Count >= threshold)
                    {
                        // While a flush is still pending, this batch stays in _batchRecords and
                        // goes with a later flush instead of a second one being queued.
                        if (!_isUIUpdating)
                        {
                            _isUIUpdating = true;
                            _lastUIUpdate = currentTime;
                            
                            // 현재 배치를 복사하고 바로 초기화하여 다음 배치 준비
                            var recordsToAdd = new List<DataRecord>(_batchRecords);
                            _batchRecords.Clear();
                            
                            Application.Current.Dispatcher.BeginInvoke(new Action(() =>
                            {
                                try
                                {
                                    // 데이터 그리드 업데이트
                                    foreach (var record in recordsToAdd)
                                    {
                                        _dataRecords.Add(record);
                                    }

                                    // JSON 모드에서 데이터 그리드 바인딩 확인
                                    if (_isJsonMode)
                                    {
                                        // In JSON mode a grid whose ItemsSource was cleared
                                        // elsewhere is reattached here, so the new rows become
                                        // visible.
                                        if (dgSerialData != null && dgSerialData.ItemsSource == null)
                                        {
                                            dgSerialData.ItemsSource = _dataRecords;
                                        }
                                    }

                                    // 성능을 위해 일정 개수 이상 시 오래된 레코드 제거
                                    if (_dataRecords.Count > MAX_RECORDS)
                                    {
                                        // 가상화 비활성화
                                        dgSerialData.EnableRowVirtualization = false;
                                        dgSerialData.EnableColumnVirtualization = false;
                                        
                                        // 오래된 레코드 제거
                                        for (int i = 0; i < RECORDS_TO_REMOVE; i++)
                                        {
                                            // Index 0 is always the oldest row; with the limits
                                            // above, a flush that reaches 1050 rows leaves 850.
                                            _dataRecords.RemoveAt(0);
                                        }
                                        
                                        // 가상화 재활성화
                                        dgSerialData.EnableRowVirtualization = true;
                                        dgSerialData.EnableColumnVirtualization = true;
                                    }
                                }
                                catch (Exception ex)
                                {
                                    // 에러 발생시 로그
                                    if ((_recordCounter % 100) == 0)
                                        System.Diagnostics.Debug.WriteLine($"UI update error: {ex.Message}");
                                }
                                finally
                                {
                                    // Cleared in finally so that a failed flush still lets the
                                    // next ProcessDataQueue call post another.
                                    _isUIUpdating = false;
                                }
                            }), System.Windows.Threading.DispatcherPriority.Background);
                        }
                    }
                }
            }
            finally
            {
                _isProcessingData = false;
            }
        }

        // 배치 텍스트박스 업데이트
        private void UpdateTextBoxesBatch(List<DataRecord> records)
        {
            // Builds one RX string and one TX string for a list of records in the current display
            // mode and appends each to its box in a single call; other directions, such as TEST,
            // are skipped. Lines are counted by splitting on '\n', so 1200 lines with a final
            // newline make 1201 pieces, and 901 remain after trimming.
            try
            {
                if (records == null || records.Count == 0) return;
                
                var rxBuilder = new StringBuilder();
                var txBuilder = new StringBuilder();
                
                // 메모리 할당 최적화를 위해 일회성 문자열 조합
                foreach (var record in records)
                {
                    string displayData;
                    if (_isJsonMode)
                    {
                        displayData = BytesToJsonString(record.RawData);
                    }
                    else if (_isHexMode)
                    {
                        displayData = BytesToHexString(record.RawData);
                    }
                    else
                    {
                        displayData = BytesToAsciiString(record.RawData);
                    }
                    
                    string formattedLine = $"[{record.Timestamp:HH:mm:ss.fff}] {displayData}\n";
                    
                    if (record.Direction == "RX")
                    {
                        rxBuilder.Append(formattedLine);
                    }
                    else if (record.Direction == "TX")
                    {
                        txBuilder.Append(formattedLine);
                    }
                }
                
                // 수신 데이터 업데이트 (100000자 및 1000줄 초과 시 앞쪽 300줄 제거)
                if (rxBuilder.Length > 0 && txtRawData != null)
                {
                    txtRawData.AppendText(rxBuilder.ToString());
                    if (txtRawData.Text.Length > 100000)
                    {
                        var lines = txtRawData.Text.Split('\n');
                        if (lines.Length > 1000)
                        {
                            txtRawData.Text = string.Join("\n", lines.Skip(300));
                        }
                    }
                    txtRawData.ScrollToEnd();
                }
                
                // 송신 데이터 업데이트 (100000자 및 1000줄 초과 시 앞쪽 300줄 제거)
                if (txBuilder.Length > 0 && txtSentData != null)
                {
                    txtSentData.AppendText(txBuilder.ToString());
                    if (txtSentData.Text.Length > 100000)
                    {
                        var lines = txtSentData.Text.Split('\n');
                        if (lines.Length > 1000)
                        {
                            txtSentData.Text = string.Join("\n", lines.Skip(300));
                        }
                    }
                    txtSentData.ScrollToEnd();
                }
            }
            catch (Exception ex)
            {
                System.Diagnostics.Debug.WriteLine($"UpdateTextBoxesBatch error: {ex.Message}");
            }
        }

        // UI 강제 갱신 메서드
        private void ForceUIRefresh()
        {
            // Regenerates the grid's rows so that ParsedFields changed in place on existing
            // records show up; JsonForceApply calls it after reparsing. Failures only go to debug
            // output.
            try
            {
                if (dgSerialData != null && dgSerialData.ItemsSource != null)
                {
                    // 항목 뷰를 새로고침하여 강제 갱신
                    dgSerialData.Items.Refresh();
                }
            }
            catch (Exception ex)
            {
                System.Diagnostics.Debug.WriteLine($"Force UI refresh failed: {ex.Message}");
            }
        }

        // 개별 레코드를 텍스트박스에 즉시 업데이트
        private void UpdateSingleRecordToTextBox(DataRecord record)
        {
            // Formats one record as "[time] data" in the current mode and appends it to the RX or
            // TX box; any other direction is ignored.
            try
            {
                string displayData;
                if (_isJsonMode)
                {
                    displayData = BytesToJsonString(record.RawData);
                }
                else if (_isHexMode)
                {
                    displayData = BytesToHexString(record.RawData);
                }
                else
                {
                    displayData = BytesToAsciiString(record.RawData);
                }
                
                string formattedLine = $"[{record.Timestamp:HH:mm:ss.fff}] {displayData}\n";
                
                // 수신 데이터 업데이트
                if (record.Direction == "RX" && txtRawData != null)
                {
                    txtRawData.AppendText(formattedLine);
                    // 길이 체크 및 절반 제거
                    if (txtRawData.Text.Length > 30000)
                    {
                        // Only the later half is kept: at 30001 characters, half is 15000, so
                        // 15001 are removed from the front and 15000 remain. The cut is by
                        // character count, so the first kept line may start in the middle of an
                        // entry.
                        int halfLength = txtRawData.Text.Length / 2;
                        int removeCount = txtRawData.Text.Length - halfLength;
                        txtRawData.Text = txtRawData.Text.Substring(removeCount);
                    }
                    txtRawData.ScrollToEnd();
                }
                // 송신 데이터 업데이트
                else if (record.Direction == "TX" && txtSentData != null)
                {
                    txtSentData.AppendText(formattedLine);
                    // 길이 체크 및 절반 제거
                    if (txtSentData.Text.Length > 30000)
                    {
                        int halfLength = txtSentData.Text.Length / 2;
                        int removeCount = txtSentData.Text.Length - halfLength;
                        txtSentData.Text = txtSentData.Text.Substring(removeCount);
                    }
                    txtSentData.ScrollToEnd();
                }
            }
            catch (Exception ex)
            {
                System.Diagnostics.Debug.WriteLine($"UpdateSingleRecordToTextBox error: {ex.Message}");
            }
        }

        // 텍스트박스 업데이트
        private void UpdateTextBoxes()
        {
            // Rebuilds both logs from only the last 20 grid records instead of appending,
            // replacing all earlier text; a box is left as it is when none of those 20 records has
            // its direction. Lines end with the platform newline through AppendLine.
            try
            {
                // 최종 표시는 항상 최신 20개를 표시
                var recentRecords = _dataRecords.Skip(Math.Max(0, _dataRecords.Count - 20)).ToList();
                
                // 수신 데이터 업데이트
                if (txtRawData != null)
                {
                    var receivedRecords = recentRecords.Where(r => r.Direction == "RX").ToList();
                    if (receivedRecords.Any())
                    {
                        var displayText = new StringBuilder();
                        foreach (var record in receivedRecords)
                        {
                            string displayData;
                            if (_isJsonMode) 
                            {
                                displayData = BytesToJsonString(record.RawData);
                            }
                            else if (_isHexMode)
                            {
                                displayData = BytesToHexString(record.RawData);
                            }
                            else
                            {
                                displayData = BytesToAsciiString(record.RawData);
                            }
                            displayText.AppendLine($"[{record.Timestamp:HH:mm:ss.fff}] {displayData}");
                        }
                        txtRawData.Text = displayText.ToString();
                        txtRawData.ScrollToEnd();
                    }
                }
                
                // 송신 데이터 업데이트
                if (txtSentData != null)
                {
                    var sentRecords = recentRecords.Where(r => r.Direction == "TX").ToList();
                    if (sentRecords.Any())
                    {
                        var displayText = new StringBuilder();
                        foreach (var record in sentRecords)
                        {
                            string displayData;
                            if (_isJsonMode) 
                            {
                                displayData = BytesToJsonString(record.RawData);
                            }
                            else if (_isHexMode)
                            {
                                displayData = BytesToHexString(record.RawData);
                            }
                            else
                            {
                                displayData = BytesToAsciiString(record.RawData);
                            }
                            displayText.AppendLine($"[{record.Timestamp:HH:mm:ss.fff}] {displayData}");
                        }
                        txtSentData.Text = displayText.ToString();
                        txtSentData.ScrollToEnd();
                    }
                }
            }
            catch (Exception ex)
            {
                System.Diagnostics.Debug.WriteLine($"UpdateTextBoxes error: {ex.Message}");
            }
        }
        
        // ParsedField 값 파싱
        private object ParseFieldValue(byte[] bytes, ByteFieldDefinition field)
        {
            // Converts the field's bytes into a typed value chosen by SelectedDataType. Multi-byte
            // numbers use BitConverter, which reads host byte order (little-endian on x86 and
            // x64), so bytes 34 12 as UINT16 give 0x1234 = 4660. Too few bytes, an unknown type
            // name or an exception all fall back to the bytes as hex text, e.g. a 2-byte UINT32
            // gives "34 12".
            try
            {
                switch (field.SelectedDataType)
                {
                    case "Byte (UINT8)":
                        // Single-byte types read only the first byte even when ByteCount is
                        // larger; with ByteCount 0, bytes[0] throws and the catch returns an empty
                        // hex string.
                        return bytes[0];
                        
                    case "INT8":
                        return (sbyte)bytes[0];
                        
                    case "UINT16":
                        if (bytes.Length >= 2)
                            return BitConverter.ToUInt16(bytes, 0);
                        break;
                        
                    case "INT16":
                        if (bytes.Length >= 2)
                            return BitConverter.ToInt16(bytes, 0);
                        break;
                        
                    case "UINT32":
                        if (bytes.Length >= 4)
                            return BitConverter.ToUInt32(bytes, 0);
                        break;
                        
                    case "INT32":
                        if (bytes.Length >= 4)
                            return BitConverter.ToInt32(bytes, 0);
                        break;
                        
                    case "Float":
                        if (bytes.Length >= 4)
                            return BitConverter.ToSingle(bytes, 0);
                        break;
                        
                    case "Double":
                        if (bytes.Length >= 8)
                            return BitConverter.ToDouble(bytes, 0);
                        break;
                        
                    case "String":
                        // Trailing NULs are trimmed so zero-padded text fields display cleanly;
                        // Encoding.ASCII decodes bytes above 127 as '?'.
                        return Encoding.ASCII.GetString(bytes).TrimEnd('\0');
                        
                    case "UTF8":
                        return Encoding.UTF8.GetString(bytes).TrimEnd('\0');
                        
                    case "Binary":
                        // The first byte becomes eight binary digits, e.g. 5 becomes 00000101.
                        return Convert.ToString(bytes[0], 2).PadLeft(8, '0');
                }
            }
            catch (Exception) { /* 데이터에서 값을 파싱할 수 없음 */ }
            
            // 기본값 반환
            return BytesToHexString(bytes);
        }
        
        // 바이트 필드 값 포맷팅
        private string FormatFieldValue(object value, ByteFieldDefinition field)
        {
            // Turns a parsed value into cell text by SelectedDisplayFormat, using a format only
            // when the value's type fits it; any other pairing, such as Hex on a float or Decimal
            // on a string, falls back to ToString. A null value shows N/A.
            if (value == null) return "N/A";
            
            try
            {
                switch (field.SelectedDisplayFormat)
                {
                    case "Decimal":
                        if (value is byte || value is sbyte || 
                            value is int || value is uint ||
                            value is short || value is ushort ||
                            value is long || value is ulong)
                        {
                            return value.ToString();
                        }
                        break;
                        
                    case "Hex":
                        // Width follows the type size, e.g. byte 0x0F, ushort 0x1234, uint
                        // 0x0000ABCD; signed values print their two's-complement bits, so sbyte -1
                        // gives 0xFF.
                        if (value is byte b)
                            return $"0x{b:X2}";
                        else if (value is ushort us)
                            return $"0x{us:X4}";
                        else if (value is uint ui)
                            return $"0x{ui:X8}";
                        else if (value is sbyte sb)
                            return $"0x{sb:X2}";
                        else if (value is short s)
                            return $"0x{s:X4}";
                        else if (value is int i)
                            return $"0x{i:X8}";
                        break;
                        
                    case "Binary":
                        if (value is byte bin)
                            return Convert.ToString(bin, 2).PadLeft(8, '0');
                        break;
                        
                    case "ASCII":
                        if (value is string)
                            return value.ToString();
                        break;
                        
                    case "Float":
                        // F2 and E2 use the current culture: 3.14159 gives 3.14 (3,14 under a
                        // comma-decimal culture), and 12345 in Scientific gives 1.23E+004.
                        if (value is float f)
                            return f.ToString("F2");
                        else if (value is double d)
                            return d.ToString("F2");
                        break;
                        
                    case "Scientific":
                        if (value is float fs)
                            return fs.ToString("E2");
                        else if (value is double ds)
                            return ds.ToString("E2");
                        break;
                }
            }
            catch (Exception) { /* 포맷팅에 실패하면 기본 표시 */ }
            
            // 기본 문자열 표현
            return value.ToString();
        }

        // 시리얼 데이터 송신
        private void SendData(string hexData)
        {
            try
            {
                // Parsing comes first, so malformed text queues and sends nothing and ends in the
                // error box. Valid bytes are always queued as TX for the logs and grid, and go to
                // the port through MainWindow only when _isConnected was set at construction.
                byte[] bytes = ParseHexString(hexData);
                
                // 송신 데이터를 그리드에 표시
                _dataQueue.Enqueue(("TX", bytes));

                // MainWindow가 연결되어 있으면 실제 데이터 전송
                if (_isConnected && Application.Current.MainWindow is MainWindow mainWindow)
                {
                    bool success = mainWindow.SendSerialData(bytes);

                    // The TX row is already queued, so it still appears after this warning.
                    if (!success)
                    {
                        MessageBox.Show("시리얼 포트로 데이터를 전송하지 못했습니다.", "전송 오류", MessageBoxButton.OK, MessageBoxImage.Warning);
                    }
                }
            }
            catch (Exception ex)
            {
                System.Diagnostics.Debug.WriteLine($"Send data error: {ex.Message}");
                MessageBox.Show($"데이터 송신 오류: {ex.Message}", "오류", MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }
        
        // 시리얼 데이터 수신 시뮬레이션
        private void SimulateDataReceiving()
        {
            // Loops until _isConnected is cleared, sleeping 2000–2999 ms per round (Next(1000)
            // yields 0–999) and queuing either a random JSON message or an 8-byte packet,
            // depending on the mode at that moment. It blocks the thread that runs it.
            while(_isConnected)
            {
                // 랜덤 간격으로 데이터 생성
                Thread.Sleep(2000 + _random.Next(1000));
                
                // Checked again after the sleep so that a disconnect during the wait ends the loop
                // without one last packet.
                if (!_isConnected) break;

                byte[] data;

                if (_isJsonMode)
                {
                    // JSON 형식의 샘플 데이터 생성
                    string jsonData = GenerateRandomJsonData();
                    data = System.Text.Encoding.UTF8.GetBytes(jsonData);
                }
                else
                {
                    // 바이너리 데이터 생성
                    data = GenerateRandomPacket();
                }
                
                _dataQueue.Enqueue(("RX", data));
            }
        }

        // JSON 형식의 랜덤 샘플 데이터 생성
        private string GenerateRandomJsonData()
        {
            // Builds a nested message whose payload properties flatten to keys such as
            // payload_device_id, shown under headers such as payload.device.id. Upper bounds of
            // Random.Next are exclusive: device suffix 1000–9998, uptime 10000–99998, status_flags
            // 0 or 1, humidity 30–79, signal_strength -100 to -31; temperature runs from 20 to 70,
            // rounded to one decimal.
            var jsonTemplate = new
            {
                type = "status",
                payload = new
                {
                    device_id = $"DEV_{_random.Next(1000, 9999)}",
                    firmware = "v1.0",
                    build_date = "2024-06-26",
                    uptime = _random.Next(10000, 99999),
                    status_flags = _random.Next(0, 2),
                    temperature = Math.Round(_random.NextDouble() * 50 + 20, 1),
                    humidity = _random.Next(30, 80),
                    signal_strength = _random.Next(-100, -30)
                },
                timestamp = DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss.fff"),
                status = _random.Next(0, 2) == 0 ? "online" : "offline"
            };

            return JsonConvert.SerializeObject(jsonTemplate);
        }
        
        // 가상 응답 시뮬레이션 (pong 등)
        private void SimulateResponse(byte[] request)
        {
            // Echoes the request with bit 7 set in byte 3 (command 0x01 becomes 0x81) and random
            // bytes 4 and 5 when present, then after a 50–149 ms sleep queues it as RX. Requests
            // of three bytes or fewer come back unchanged.
            if (!_isConnected) return;
            
            // 요청에 대한 응답 패킷 생성
            byte[] response = new byte[request.Length];
            Array.Copy(request, response, request.Length);
            
            // 응답 생성 로직 (예: 명령 코드는 동일하지만 응답 비트 설정 등)
            if (response.Length > 3)
                response[3] |= 0x80; // 응답 비트 (0x80) 설정
            
            // 랜덤 데이터 추가 (응답에 데이터가 있다고 가정)
            if (response.Length > 5)
            {
                response[4] = (byte)_random.Next(256);
                response[5] = (byte)_random.Next(256);
            }
            
            // 지연 후 응답 전송
            Thread.Sleep(50 + _random.Next(100));
            _dataQueue.Enqueue(("RX", response));
        }
        
        // 테스트 패킷 생성
        private byte[] GenerateRandomPacket()
        {
            // 바이트 필드 정의에 따라 다양한 필드를 가진 패킷 생성
            byte[] packet = new byte[8]; // 8바이트 패킷 예시
            
            // 헤더 (FF AA)
            if (_headerBytes != null && _headerBytes.Length > 0)
            {
                // Uses at most the first two header bytes: a one-byte header leaves byte 1 at zero
                // and longer headers are cut to two. The rest follows the sample fields: length
                // byte 8, command 1–5, then random value and checksum bytes.
                Array.Copy(_headerBytes, packet, Math.Min(_headerBytes.Length, 2));
            }
            else
            {
                packet[0] = 0xFF;
                packet[1] = 0xAA;
            }
            
            // 길이 (8)
            packet[2] = 0x08;
            
            // 명령 (랜덤)
            packet[3] = (byte)_random.Next(1, 6);
            
            // 값 (랜덤)
            packet[4] = (byte)_random.Next(256);
            packet[5] = (byte)_random.Next(256);
            
            // CRC (랜덤)
            packet[6] = (byte)_random.Next(256);
            packet[7] = (byte)_random.Next(256);
            
            return packet;
        }
        
        // 문자열에서 HEX 바이트 배열 파싱
        private byte[] ParseHexString(string hexString)
        {
            // Splits on spaces and dashes, so "FF AA", "FF-AA" and "0xFF 0xAA" all give FF AA.
            // Each token must be one or two hex digits after removing a lower-case 0x: "A" becomes
            // 0A, while "FFAA" or "0XFF" throws FormatException. Empty input gives an empty array.
            string[] hexValues = hexString.Split(new[] { ' ', '-' }, StringSplitOptions.RemoveEmptyEntries);
            List<byte> bytes = new List<byte>();
            
            foreach (string hex in hexValues)
            {
                // 0x 프리픽스 제거
                string cleanHex = hex.Replace("0x", "");
                
                // 홀수 길이이면 0을 앞에 추가
                if (cleanHex.Length == 1)
                    cleanHex = "0" + cleanHex;
                else if (cleanHex.Length > 2)
                    throw new FormatException($"'{hex}'은(는) 유효한 16진수 바이트가 아닙니다.");
                
                try
                {
                    // Any conversion failure, including the empty token left by a bare 0x, is
                    // rethrown as a FormatException naming the original token.
                    bytes.Add(Convert.ToByte(cleanHex, 16));
                }
                catch
                {
                    throw new FormatException($"'{hex}'은(는) 유효한 16진수 값이 아닙니다.");
                }
            }
            
            return bytes.ToArray();
        }
        
        // 바이트 배열을 HEX 문자열로 변환
        private string BytesToHexString(byte[] bytes)
        {
            // Two upper-case digits per byte, separated by single spaces with no trailing space:
            // bytes 255, 170, 8 give "FF AA 08". The output parses back through ParseHexString to
            // the same bytes.
            if (bytes == null || bytes.Length == 0)
                return string.Empty;
            
            StringBuilder hex = new StringBuilder(bytes.Length * 3);
            foreach (byte b in bytes)
            {
                hex.Append(b.ToString("X2") + " ");
            }
            return hex.ToString().TrimEnd();
        }
        // 바이트 배열 → ASCII 문자열 변환
        private string BytesToAsciiString(byte[] bytes)
        {
            // Each byte maps to exactly one character, showing 32–126 as themselves and anything
            // else as a dot, so CR LF 'O' 'K' gives "..OK" and the length always equals the byte
            // count.
            if (bytes == null || bytes.Length == 0)
                return string.Empty;
            
            // 사전 할당으로 성능 최적화
            var stringBuilder = new System.Text.StringBuilder(bytes.Length);
            
            foreach (byte b in bytes)
            {
                // 인쇄 가능한 ASCII 문자(32-126)만 표시하고 나머지는 '.' 표시
                char c = (b >= 32 && b <= 126) ? (char)b : '.';
                stringBuilder.Append(c);
            }
            
            return stringBuilder.ToString();
        }
        
        // JSON 문자열로 변환하는 메서드 (가독성을 위해 들여쓰기)
        private string BytesToJsonString(byte[] bytes)
        {
            // Decodes UTF-8 and, when the text is a complete JSON object or array, re-serializes
            // it indented across several lines; other text comes back as decoded, and the outer
            // catch falls back to the dotted ASCII form.
            if (bytes == null || bytes.Length == 0) return "";
            
            try
            {
                string jsonString = Encoding.UTF8.GetString(bytes);
                
                // JSON인지 확인
                if (IsJsonFormat(jsonString))
                {
                    // JSON을 보기 좋게 들여쓰기
                    try
                    {
                        return JsonConvert.SerializeObject(JsonConvert.DeserializeObject(jsonString), Formatting.Indented);
                    }
                    catch
                    {
                        return jsonString;
                    }
                }
                
                return jsonString; // JSON이 아닌 경우 원본 반환
            }
            catch
            {
                return BytesToAsciiString(bytes); // 변환 실패 시 ASCII로 처리
            }
        }
        
        
        // JSON 형식인지 확인
        private bool IsJsonFormat(string input)
        {
            // Requires the trimmed text to start and end with a matching brace or bracket, then
            // lets Newtonsoft.Json parse it. Newtonsoft accepts some non-standard input such as
            // unquoted or single-quoted names, so {a:1} passes here while System.Text.Json in
            // ParseJsonToRecord rejects it and the text lands under raw_data.
            if (string.IsNullOrWhiteSpace(input)) return false;
            
            input = input.Trim();
            
            // 기본적인 JSON 구조 확인
            if ((input.StartsWith("{") && input.EndsWith("}")) ||
                (input.StartsWith("[") && input.EndsWith("]")))
            {
                try
                {
                    // Newtonsoft.Json으로 검증
                    JsonConvert.DeserializeObject(input);
                    return true;
                }
                catch (JsonException)
                {
                    // Only JsonException and its subclasses count as "not JSON"; other exception
                    // types pass to the caller.
                    return false;
                }
            }
            return false;
        }
        
        // JSON 문자열 포맷팅 (Newtonsoft.Json 사용)
        private string FormatJsonString(string jsonString)
        {
            // Renders a top-level object as a "JSON Key-Value:" line plus one indented "key:
            // value" line per property, using FormatJsonValue. Example:
            // {"a":"x","b":[1,2],"c":true} gives a: "x", b: [2 items], c: true. A top-level array
            // cannot become a dictionary and falls to the indented path; text that is not JSON at
            // all comes back unchanged.
            try
            {
                // Newtonsoft.Json을 사용해서 파싱 - 더 관대하게 처리
                var jsonObject = JsonConvert.DeserializeObject<Dictionary<string, object>>(jsonString);
                
                // The JSON literal null deserializes to a null dictionary, which returns the input
                // as it is.
                if (jsonObject == null)
                {
                    return jsonString; // 파싱 실패 시 원본 반환
                }
                
                // Key-Value 형태로 보기 좋게 포맷팅
                var result = new StringBuilder();
                result.AppendLine("JSON Key-Value:");
                
                foreach (var kvp in jsonObject)
                {
                    string valueStr = FormatJsonValue(kvp.Value);
                    result.AppendLine($"  {kvp.Key}: {valueStr}");
                }
                
                return result.ToString().TrimEnd();
            }
            catch (JsonException)
            {
                // 딕셔너리로 파싱 실패 시 들여쓰기 형식으로 시도
                try
                {
                    return JsonConvert.SerializeObject(
                        JsonConvert.DeserializeObject(jsonString), 
                        Formatting.Indented
                    );
                }
                catch 
                {
                    return jsonString; // 완전히 실패하면 원본 반환
                }
            }
        }
        
        // JSON 값 포맷팅
        private string FormatJsonValue(object value)
        {
            // One-line forms: strings in quotes, booleans lower-case (True becomes true), arrays
            // as an item count, nested objects as {object}, and numbers through their own
            // ToString.
            if (value == null) return "null";
            
            if (value is string)
                return $"\"{value}\"";
            else if (value is bool)
                return value.ToString().ToLower();
            else if (value is JArray array)
                return $"[{array.Count} items]";
            else if (value is JObject)
                return "{object}";
            else
                return value.ToString();
        }

        /// <summary>
        /// Fills a record's ParsedFields from one JSON text. A cached text copies its stored pairs;
        /// otherwise System.Text.Json parses it, an object root is flattened into underscore-joined
        /// keys, and keys without a column are posted to UpdateJsonColumns at Background priority,
        /// so columns appear shortly after the rows. A non-object root or a parse failure stores
        /// the text under raw_data, for which this method adds no column.
        /// </summary>
        private void ParseJsonToRecord(string jsonString, DataRecord record)
        {
            try
            {
                // 캐시된 파싱 결과 확인 - 원본 문자열을 키로 사용
                if (_jsonCache.ContainsKey(jsonString))
                {
                    // Cached values were stored as strings, so ToString gives back the same text
                    // that parsing produced.
                    foreach (var cachedField in _jsonCache[jsonString])
                    {
                        record.SetParsedField(cachedField.Key, cachedField.Value?.ToString() ?? "");
                    }
                    // 열이 초기화된 뒤에도 캐시된 필드가 보이도록 없는 열을 추가
                    List<string> missingKeys = _jsonCache[jsonString].Keys.Where(key => !_jsonColumns.Contains(key)).ToList();
                    if (missingKeys.Count > 0)
                    {
                        Application.Current.Dispatcher.BeginInvoke(new Action(() => UpdateJsonColumns(missingKeys)), System.Windows.Threading.DispatcherPriority.Background);
                    }
                    return;
                }
                
                using System.Text.Json.JsonDocument document = System.Text.Json.JsonDocument.Parse(jsonString);
                var root = document.RootElement;
                
                if (root.ValueKind == System.Text.Json.JsonValueKind.Object)
                {
                    var flattenedFields = new Dictionary<string, string>();
                    ParseNestedJson(root, flattenedFields);
                    
                    // Computed before the posted column update runs, so two records in one batch
                    // can both list the same new key; UpdateJsonColumns checks again and adds it
                    // once.
                    List<string> newKeys = flattenedFields.Keys.Where(key => !_jsonColumns.Contains(key)).ToList();

                    // 파싱된 필드를 레코드에 설정
                    foreach (var field in flattenedFields)
                    {
                        record.SetParsedField(field.Key, field.Value);
                    }

                    // 캐시 크기 제한 - 원본 문자열을 키로 사용
                    if (_jsonCache.Count < MAX_JSON_CACHE_SIZE)
                    {
                        var fieldsDict = new Dictionary<string, object>();
                        foreach (var kvp in flattenedFields)
                        {
                            fieldsDict[kvp.Key] = kvp.Value;
                        }
                        _jsonCache[jsonString] = fieldsDict;
                    }
                    else if (_jsonCache.Count >= MAX_JSON_CACHE_SIZE)
                    {
                        // 오래된 캐시 일부 삭제
                        var oldestKey = _jsonCache.Keys.First();
                        // At the limit this message is not cached; instead the first key in the
                        // dictionary's enumeration order is removed, so a later message can be
                        // stored.
                        _jsonCache.Remove(oldestKey);
                    }
                                        
                    // 새로운 컬럼이 있으면 즉시 업데이트
                    if (newKeys.Count > 0)
                    {
                        Application.Current.Dispatcher.BeginInvoke(new Action(() => 
                        {
                            UpdateJsonColumns(newKeys);
                        }), System.Windows.Threading.DispatcherPriority.Background);
                    }
                }
                else
                {
                    record.SetParsedField("raw_data", jsonString);
                }
            }
            catch (Exception)
            {
                // 파싱 실패 시 로그 최소화
                if ((_recordCounter % 100) == 0)
                    System.Diagnostics.Debug.WriteLine($"JSON parsing failed: {jsonString.Substring(0, Math.Min(50, jsonString.Length))}...");
                record.SetParsedField("raw_data", jsonString);
            }
        }

        /// <summary>
        /// Scans for brace-balanced objects, tracking quoted strings and backslash escapes so
        /// braces inside strings do not count. Each balanced span IsJsonFormat accepts is returned,
        /// one that fails is dropped but still consumed, and only objects are found:
        /// [{"a":1},{"b":2}] yields the two objects and leaves "]". Afterwards the ref buffer holds
        /// what is left: an unfinished object from its opening brace, text after the last object,
        /// or the whole input when no brace was found.
        /// </summary>
        private List<string> ExtractCompleteJsonObjects(ref string buffer)
        {
            List<string> completeObjects = new List<string>();
            int startIndex = 0;
            
            while (startIndex < buffer.Length)
            {
                // JSON 객체 시작 찾기
                int openBrace = buffer.IndexOf('{', startIndex);
                if (openBrace == -1) break;
                
                // 완전한 JSON 객체 찾기
                int braceCount = 0;
                int currentIndex = openBrace;
                bool inString = false;
                bool escaped = false;
                
                while (currentIndex < buffer.Length)
                {
                    char c = buffer[currentIndex];
                    
                    // The character right after a backslash is consumed without effect, so an
                    // escaped quote inside a string does not end it.
                    if (!escaped)
                    {
                        if (c == '"' && !inString)
                        {
                            inString = true;
                        }
                        else if (c == '"' && inString)
                        {
                            inString = false;
                        }
                        else if (!inString)
                        {
                            if (c == '{')
                            {
                                braceCount++;
                            }
                            else if (c == '}')
                            {
                                braceCount--;
                                // The count returns to zero only at the brace that closes the
                                // opening one: {"a":{"b":1}} counts 1, 2, 1, 0.
                                if (braceCount == 0)
                                {
                                    // 완전한 JSON 객체 발견
                                    string jsonObject = buffer.Substring(openBrace, currentIndex - openBrace + 1);
                                    
                                    // JSON 형식 검증 후 추가
                                    if (IsJsonFormat(jsonObject))
                                    {
                                        completeObjects.Add(jsonObject);
                                    }
                                    
                                    startIndex = currentIndex + 1;
                                    break;
                                }
                            }
                        }
                        
                        escaped = (c == '\\');
                    }
                    else
                    {
                        escaped = false;
                    }
                    
                    currentIndex++;
                }
                
                // 완전한 객체를 찾지 못했으면 중단
                if (braceCount > 0)
                {
                    // 버퍼에 불완전한 데이터가 있음 - 유지
                    buffer = buffer.Substring(openBrace);
                    return completeObjects;
                }
            }
            
            // 처리된 부분 제거
            if (startIndex < buffer.Length)
            {
                buffer = buffer.Substring(startIndex);
            }
            else
            {
                buffer = "";
            }
            
            return completeObjects;
        }

        /// <summary>
        /// Renders a JSON value as cell text: strings without quotes, numbers that fit Int32 as
        /// plain digits, other numbers as decimal in the current culture (3.50 stays 3.50) or their
        /// raw text when out of decimal range such as 1e400, literals as true/false/null, arrays as
        /// bracketed comma lists built recursively, and nested objects as {object}. Example: [1,
        /// "x", {"k":2}] becomes [1, x, {object}].
        /// </summary>
        private string GetJsonPropertyValue(System.Text.Json.JsonElement element)
        {
            return element.ValueKind switch
            {
                System.Text.Json.JsonValueKind.String => element.GetString(),
                System.Text.Json.JsonValueKind.Number => 
                    element.TryGetInt32(out int intValue) ? intValue.ToString() :
                    element.TryGetDecimal(out decimal decValue) ? decValue.ToString() :
                    element.GetRawText(),
                System.Text.Json.JsonValueKind.True => "true",
                System.Text.Json.JsonValueKind.False => "false",
                System.Text.Json.JsonValueKind.Null => "null",
                System.Text.Json.JsonValueKind.Array => 
                    "[" + string.Join(", ", element.EnumerateArray().Select(GetJsonPropertyValue)) + "]",
                System.Text.Json.JsonValueKind.Object => "{object}",
                _ => element.GetRawText()
            };
        }
        // 중첩된 JSON 처리를 위한 메서드
        private void ParseNestedJson(System.Text.Json.JsonElement element, Dictionary<string, string> fields, string prefix = "")
        {
            // Flattens objects depth first, joining names with underscores at every level:
            // {"p":{"q":{"r":1}},"s":2} gives p_q_r = 1 and s = 2. Arrays are not descended into,
            // a later key overwrites an earlier equal one, so {"a_b":1,"a":{"b":2}} keeps 2 under
            // a_b, and a non-object element adds nothing.
            if (element.ValueKind == System.Text.Json.JsonValueKind.Object)
            {
                foreach (var property in element.EnumerateObject())
                {
                    // 언더스코어로 키 연결
                    string key = string.IsNullOrEmpty(prefix)
                        ? property.Name
                        : $"{prefix}_{property.Name}";

                    if (property.Value.ValueKind == System.Text.Json.JsonValueKind.Object)
                    {
                        // 중첩된 객체는 재귀적으로 처리 (모든 중첩 레벨)
                        ParseNestedJson(property.Value, fields, key);
                    }
                    else
                    {
                        string value = GetJsonPropertyValue(property.Value);
                        fields[key] = value;
                    }
                }
            }
        }

        /// <summary>
        /// Adds one text column per key not yet in _jsonColumns, each binding the whole
        /// ParsedFields through ParsedFieldValueConverter with the key as parameter, headed with
        /// underscores shown as dots (payload_device_id becomes payload.device.id) and a fixed
        /// width of 120. A Render-priority action then reattaches the grid source if needed and
        /// regenerates the rows.
        /// </summary>
        private void UpdateJsonColumns(IEnumerable<string> jsonKeys)
        {
            if (dgSerialData == null) return;

            // 새로운 컬럼만 추가
            var newColumns = jsonKeys.Where(key => !_jsonColumns.Contains(key)).ToList();

            if (newColumns.Any())
            {
                // 단순히 새로운 컬럼만 추가
                foreach (var columnName in newColumns)
                {
                    // Checked again per key because the incoming sequence may repeat a key;
                    // without it the same column would be added twice.
                    if (!_jsonColumns.Contains(columnName))
                    {
                        var columnBinding = new System.Windows.Data.Binding("ParsedFields")
                        {
                            Converter = new ParsedFieldValueConverter(),
                            ConverterParameter = columnName
                        };
                        
                        var column = new DataGridTextColumn
                        {
                            Header = columnName.Replace("_", "."),
                            Binding = columnBinding,
                            Width = 120,
                            CanUserSort = true
                        };
                        
                        dgSerialData.Columns.Add(column);
                        _jsonColumns.Add(columnName);
                    }
                }

                // 컬럼 추가 후 즉시 강제 새로고침
                Application.Current.Dispatcher.BeginInvoke(new Action(() =>
                {
                    if (dgSerialData.ItemsSource == null)
                    {
                        dgSerialData.ItemsSource = _dataRecords;
                    }
                    dgSerialData.Items.Refresh();
                }), System.Windows.Threading.DispatcherPriority.Render);
            }
        }

        /// <summary>
        /// All four settings are parsed before any is assigned, so one bad entry leaves the
        /// previous settings and parser in place and shows an error. A successful apply builds a
        /// new parser, so whatever the previous one held is no longer used; the new one applies to
        /// data arriving afterwards and only outside JSON mode.
        /// </summary>
        private void btnApplyPacketSettings_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                byte[] headerBytes = ParseHexString(txtHeader.Text);
                int packetLength = int.Parse(txtPacketLength.Text);
                int lengthFieldIndex = int.Parse(txtLengthIndex.Text);
                int lengthOffset = int.Parse(txtLengthOffset.Text);

                _headerBytes = headerBytes;
                _packetLength = packetLength;
                _lengthFieldIndex = lengthFieldIndex;
                _lengthOffset = lengthOffset;
                _packetParser = new PacketParser(_headerBytes, _packetLength, _lengthFieldIndex, _lengthOffset);
            }
            catch (Exception ex)
            {
                MessageBox.Show($"패킷 설정 오류: {ex.Message}", "오류", MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }

        // 표시 형식 변경 이벤트 핸들러
        private void DisplayFormat_Changed(object sender, RoutedEventArgs e)
        {
            // Maps the three radio buttons onto the two mode flags. HEX and ASCII rebuild
            // byte-field columns; JSON clears the partial-object buffer and its clock, so text
            // left from an earlier JSON session is not merged into the next message, then rebuilds
            // the grid for JSON. Text already in the logs keeps its old format.
            if (rbHexMode.IsChecked == true)
            {
                _isHexMode = true;
                _isJsonMode = false;
                ApplyByteFields();
            }
            else if (rbJsonMode.IsChecked == true)
            {
                _isHexMode = false;
                _isJsonMode = true;

                // JSON 모드 초기화
                _jsonBuffer.Clear();
                _lastJsonReceiveTime = DateTime.MinValue;

                // JSON 모드에서는 컬럼을 재구성
                InitializeJsonColumns();
            }
            else
            {
                _isHexMode = false;
                _isJsonMode = false;
                ApplyByteFields();
            }

            UpdateTimerInterval();
        }

        // JSON 컬럼 초기화 (응답 속도 최적화)
        private void InitializeJsonColumns()
        {
            // Resets the grid to three base columns (with the full date in the time column) and
            // forgets all JSON columns, so they are added again as keys reappear;
            // BeginInit/EndInit group the column changes. Existing rows are reparsed right away
            // for up to 50 records, or posted at Background priority for more so the click
            // finishes first; the 50 is MAX_JSON_CACHE_SIZE reused as a threshold.
            if (dgSerialData == null) return;

            dgSerialData.BeginInit();
            try
            {
                // 기본 컬럼만 유지 (Number, Timestamp, Direction)
                dgSerialData.Columns.Clear();
                _jsonColumns.Clear();

                // 기본 컬럼 즉시 추가
                var numberColumn = new DataGridTextColumn
                {
                    Header = "번호",
                    Binding = new Binding("Number"),
                    Width = 60,
                    CanUserSort = true
                };
                dgSerialData.Columns.Add(numberColumn);

                var timeColumn = new DataGridTextColumn
                {
                    Header = "시간",
                    Binding = new Binding("Timestamp") { StringFormat = "yyyy-MM-dd HH:mm:ss.fff" },
                    Width = 150,
                    CanUserSort = true
                };
                dgSerialData.Columns.Add(timeColumn);

                var directionColumn = new DataGridTextColumn
                {
                    Header = "방향",
                    Binding = new Binding("Direction"),
                    Width = 60,
                    CanUserSort = true
                };
                dgSerialData.Columns.Add(directionColumn);
            }
            finally
            {
                dgSerialData.EndInit();
            }

            // 데이터 그리드 바인딩 즉시 설정
            if (dgSerialData.ItemsSource == null)
            {
                dgSerialData.ItemsSource = _dataRecords;
            }

            // JSON 모드 전환 시에만 기존 데이터 재처리 (레코드 목록은 UI 스레드에서만 다룬다)
            if (_dataRecords.Count > MAX_JSON_CACHE_SIZE) // 50개 초과일 때는 이 클릭 뒤 Background 우선순위로
            {
                Dispatcher.BeginInvoke(new Action(() =>
                {
                    ReprocessExistingDataAsJson();
                }), System.Windows.Threading.DispatcherPriority.Background);
            }
            else if (_dataRecords.Count > 0)
            {
                ReprocessExistingDataAsJson();
            }
        }

        // 텍스트박스 데이터를 현재 표시 모드로 변환하는 메서드
        private void ConvertTextBoxDisplay(TextBox textBox)
        {
            // Rewrites each "[time] data" line into the other representation: in HEX mode "41 42"
            // becomes "AB"; otherwise, JSON mode included, the text is encoded to hex. Lines with
            // no closing bracket, nothing after it, or data that fails to parse are kept as they
            // were, and blank lines stay blank.
            if (textBox == null || string.IsNullOrEmpty(textBox.Text)) return;
            
            var lines = textBox.Text.Split('\n');
            var convertedLines = new StringBuilder();
            
            foreach (var line in lines)
            {
                if (string.IsNullOrWhiteSpace(line))
                {
                    convertedLines.AppendLine();
                    continue;
                }
                
                try
                {
                    // [HH:mm:ss.fff] 데이터 형식에서 데이터 부분 추출
                    int bracketEnd = line.IndexOf(']');
                    // Only the first ']' separates time from data, so a bracket inside the data
                    // stays with the data.
                    if (bracketEnd >= 0 && bracketEnd + 1 < line.Length)
                    {
                        string timestamp = line.Substring(0, bracketEnd + 1);
                        string dataString = line.Substring(bracketEnd + 1).Trim();
                        
                        if (!string.IsNullOrEmpty(dataString))
                        {
                            // 현재 표시 모드에 따라 변환
                            if (_isHexMode)
                            {
                                // HEX 문자열을 ASCII로 변환
                                byte[] bytes = ParseHexString(dataString); // HEX 문자열을 바이트로
                                string asciiString = BytesToAsciiString(bytes); // ASCII로 변환
                                // Dots in this output stand for any unprintable byte, so
                                // converting back to hex gives 2E where the original byte
                                // differed.
                                convertedLines.AppendLine($"{timestamp} {asciiString}");
                            }
                            else
                            {
                                // ASCII 텍스트를 HEX로 변환
                                byte[] asciiBytes = Encoding.ASCII.GetBytes(dataString);
                                string hexString = BytesToHexString(asciiBytes);
                                convertedLines.AppendLine($"{timestamp} {hexString}");
                            }
                        }
                        else
                        {
                            convertedLines.AppendLine(line);
                        }
                    }
                    else
                    {
                        convertedLines.AppendLine(line);
                    }
                }
                catch
                {
                    // 변환 실패 시 원본 유지
                    convertedLines.AppendLine(line);
                }
            }
            
            // 변환된 결과를 텍스트박스에 설정
            textBox.Text = convertedLines.ToString().TrimEnd('\n');
            
            // 변환 후 스크롤을 맨 아래로
            textBox.ScrollToEnd();
        }

        /// <summary>
        /// Sets JSON mode directly, ticks the JSON radio button and rebuilds the JSON columns, then
        /// reports record and column counts; the column count is read before the posted updates add
        /// key columns.
        /// </summary>
        private void btnForceJsonMode_Click(object sender, RoutedEventArgs e)
        {
            _isJsonMode = true;
            _isHexMode = false;

            rbJsonMode.IsChecked = true;

            // JSON 컬럼 초기화
            InitializeJsonColumns();

            MessageBox.Show($"JSON 모드가 강제로 적용되었습니다.\n" +
                            $"현재 데이터 레코드 수: {_dataRecords.Count}\n" +
                            $"현재 컬럼 수: {dgSerialData?.Columns.Count}",
                            "JSON 모드 적용", MessageBoxButton.OK, MessageBoxImage.Information);
        }

        /// <summary>
        /// Collects mode flags, queue and record counts, column headers and the ParsedFields of the
        /// last three records. Text over 1000 characters is written to a fixed file on the desktop,
        /// replacing any previous one, and only its path is shown.
        /// </summary>
        private void btnDebugInfo_Click(object sender, RoutedEventArgs e)
        {
            var info = new StringBuilder();
            info.AppendLine("=== 디버그 정보 ===");
            info.AppendLine($"JSON 모드: {_isJsonMode}");
            info.AppendLine($"HEX 모드: {_isHexMode}");
            info.AppendLine($"연결 상태: {_isConnected}");
            info.AppendLine($"일시정지 상태: {_isPaused}");
            info.AppendLine($"처리 중: {_isProcessingData}");
            info.AppendLine($"데이터 큐 크기: {_dataQueue.Count}");
            info.AppendLine($"레코드 수: {_dataRecords.Count}");
            info.AppendLine($"현재 컬럼 수: {dgSerialData?.Columns.Count ?? 0}");

            if (dgSerialData?.Columns.Count > 0)
            {
                info.AppendLine($"컬럼 목록:");
                for (int i = 0; i < dgSerialData.Columns.Count; i++)
                {
                    info.AppendLine($"  {i}: {dgSerialData.Columns[i].Header}");
                }
            }

            if (_dataRecords.Count > 0)
            {
                info.AppendLine($"\n마지막 3개 레코드의 ParsedFields:");
                var lastRecords = _dataRecords.TakeLast(3);
                foreach (var record in lastRecords)
                {
                    info.AppendLine($"  레코드 {record.Number}: {record.ParsedFields.Count}개 필드");
                    foreach (var field in record.ParsedFields)
                    {
                        info.AppendLine($"    {field.Key} = {field.Value}");
                    }
                }
            }

            string debugText = info.ToString();
            // 메시지 박스가 너무 길면 파일로 저장
            if (debugText.Length > 1000)
            {
                string filepath = System.IO.Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.Desktop), "SerialDataGrid_Debug.txt");
                System.IO.File.WriteAllText(filepath, debugText);
                MessageBox.Show($"디버그 정보가 파일로 저장되었습니다:\n{filepath}", "디버그 정보", MessageBoxButton.OK, MessageBoxImage.Information);
            }
            else
            {
                MessageBox.Show(debugText, "디버그 정보", MessageBoxButton.OK, MessageBoxImage.Information);
            }
        }

        /// <summary>
        /// Refreshes, then empties and re-adds the same record objects so the grid regenerates
        /// every row with the current columns; the temporary copy holds the records while the
        /// collection is empty.
        /// </summary>
        private void btnRefreshGrid_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                // 데이터 그리드 새로고침
                RefreshDataGrid();
                
                // 현재 레코드들을 다시 추가해서 강제 갱신
                var tempRecords = new ObservableCollection<DataRecord>(_dataRecords);
                _dataRecords.Clear();
                
                foreach (var record in tempRecords)
                {
                    _dataRecords.Add(record);
                }
                
                MessageBox.Show($"그리드가 새로고침되었습니다.\n레코드 수: {_dataRecords.Count}\n컬럼 수: {dgSerialData?.Columns.Count}", 
                               "새로고침 완료", MessageBoxButton.OK, MessageBoxImage.Information);
            }
            catch (Exception ex)
            {
                MessageBox.Show($"새로고침 중 오류 발생: {ex.Message}", "오류", MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }

        /// <summary>
        /// Reparses every grid record as JSON in place: keeps the first three columns, forgets JSON
        /// columns, and for each record with bytes pretty-prints them and, if that is valid JSON,
        /// runs ParseJsonToRecord. Existing ParsedFields entries are not cleared, so byte-field
        /// values stay beside the new keys. Because the indented text is passed on, cache entries
        /// made from compact live messages do not match it.
        /// </summary>
        private void JsonForceApply_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                // With no bound source nothing happens; a source that is not an
                // ObservableCollection<DataRecord> makes the cast below yield null, and the
                // resulting exception ends in the error box.
                if (dgSerialData?.ItemsSource == null) return;

                var records = (dgSerialData.ItemsSource as ObservableCollection<DataRecord>).ToList();

                _isJsonMode = true;
                _isHexMode = false;
                rbJsonMode.IsChecked = true;

                // 기본 컬럼만 유지
                while (dgSerialData.Columns.Count > 3)
                    dgSerialData.Columns.RemoveAt(3);

                _jsonColumns.Clear();

                for (int i = 0; i < records.Count; i++)
                {
                    var record = records[i];
                    if (record?.RawData != null && record.RawData.Length > 0)
                    {
                        string jsonStr = BytesToJsonString(record.RawData);
                        if (IsJsonFormat(jsonStr))
                        {
                            ParseJsonToRecord(jsonStr, record);
                        }
                    }
                }

                ForceUIRefresh();

                MessageBox.Show($"JSON 모드로 {records.Count}개 레코드를 재처리했습니다.\n언더스코어 키명으로 변경되었습니다.", "JSON Force Apply", MessageBoxButton.OK, MessageBoxImage.Information);

            }
            catch (Exception ex)
            {
                MessageBox.Show($"오류 발생: {ex.Message}", "Error", MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }
        /// <summary>
        /// Switches to JSON mode, resets the columns, then adds one TEST record with four hand-set
        /// fields straight to the grid, bypassing the queue and batching while still taking the
        /// next number. Its columns are added synchronously before the row, and its empty RawData
        /// keeps it out of both logs and out of later reprocessing.
        /// </summary>
        private void btnTestJson_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                // JSON 모드로 설정
                _isJsonMode = true;
                _isHexMode = false;
                rbJsonMode.IsChecked = true;

                // JSON 컬럼 초기화
                InitializeJsonColumns();

                // 샘플 JSON 데이터로 테스트 레코드 생성
                var testRecord = new DataRecord
                {
                    Number = _recordCounter++,
                    Timestamp = DateTime.Now,
                    Direction = "TEST",
                    RawData = new byte[0]
                };

                // 수동으로 ParsedFields에 샘플 데이터 추가
                testRecord.SetParsedField("device_id", "TEST123");
                testRecord.SetParsedField("temperature", "25.6");
                testRecord.SetParsedField("humidity", "60.2");
                testRecord.SetParsedField("status", "OK");

                // 컬럼 업데이트 후 데이터 추가
                UpdateJsonColumns(testRecord.ParsedFields.Keys);

                _dataRecords.Add(testRecord);

                MessageBox.Show($"JSON 테스트 데이터가 추가되었습니다.\n" +
                                $"필드 수: {testRecord.ParsedFields.Count}\n" +
                                $"컬럼 수: {dgSerialData?.Columns.Count}",
                                "테스트 완료", MessageBoxButton.OK, MessageBoxImage.Information);
            }
            catch (Exception ex)
            {
                MessageBox.Show($"JSON 테스트 중 오류 발생: {ex.Message}", "오류", MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }

        // 기존 데이터 재처리
        private void ReprocessExistingDataAsJson()
        {
            // Reparses every record's RawData as one JSON document, replacing its ParsedFields;
            // records without bytes are skipped, and the JSON cache is not used. An object root is
            // flattened as for live data; text that is not JSON, or that System.Text.Json rejects,
            // gets raw_data as hex, so a record holding a whole multi-object chunk ends up as hex.
            // A valid non-object root such as an array leaves ParsedFields empty.
            if (!_isJsonMode || _dataRecords.Count == 0) return;
            
            // 재처리용 HashSet
            HashSet<string> allJsonKeys = new HashSet<string>();
            
            // 빠른 처리를 위해 배치 단위로 나누어 처리
            const int REPROCESS_BATCH_SIZE = 20;
            // Batches run on the calling thread: 20 records per batch with a 1 ms sleep between,
            // so 100 records take five batches and four sleeps.
            int totalRecords = _dataRecords.Count;
            
            for (int batchStart = 0; batchStart < totalRecords; batchStart += REPROCESS_BATCH_SIZE)
            {
                int batchEnd = Math.Min(batchStart + REPROCESS_BATCH_SIZE, totalRecords);
                
                // 배치 내의 레코드 처리
                for (int i = batchStart; i < batchEnd; i++)
                {
                    var record = _dataRecords[i];
                    if (record.RawData != null && record.RawData.Length > 0)
                    {
                        // 기존 필드 삭제
                        record.ParsedFields.Clear();
                        
                        // 원본 데이터를 UTF8 문자열로 변환
                        string jsonString = System.Text.Encoding.UTF8.GetString(record.RawData);
                        
                        // JSON인지 확인하고 파싱
                        if (IsJsonFormat(jsonString))
                        {
                            try
                            {
                                using var document = System.Text.Json.JsonDocument.Parse(jsonString);
                                var root = document.RootElement;
                                
                                if (root.ValueKind == System.Text.Json.JsonValueKind.Object)
                                {
                                    Dictionary<string, string> flattenedFields = new Dictionary<string, string>();
                                    
                                    // 중첩된 JSON 처리 - 완전한 중첩 처리
                                    ParseNestedJson(root, flattenedFields);
                                    
                                    // 핵심: 언더스코어로 된 키를 allJsonKeys에 추가
                                    foreach (var key in flattenedFields.Keys)
                                    {
                                        allJsonKeys.Add(key);
                                    }
                                    
                                    // 파싱된 필드들을 record에 추가
                                    foreach (var field in flattenedFields)
                                    {
                                        record.SetParsedField(field.Key, field.Value);
                                    }
                                }
                            }
                            catch (Exception)
                            {
                                // 파싱 실패 시 원본 데이터를 hex 형태로 표시
                                record.SetParsedField("raw_data", BytesToHexString(record.RawData));
                            }
                        }
                        else
                        {
                            // JSON이 아닌 경우 원본 데이터를 hex 형태로 표시
                            record.SetParsedField("raw_data", BytesToHexString(record.RawData));
                        }
                    }
                }
                
                // 배치 사이에 잠시 대기
                if (batchStart + REPROCESS_BATCH_SIZE < totalRecords)
                {
                    System.Threading.Thread.Sleep(1);
                }
            }
            
            // UI 업데이트
            if (allJsonKeys.Count > 0)
            {
                // Column creation and the grid refresh are both posted at Background priority and
                // run in posting order, so the columns exist before the rows are regenerated.
                Application.Current.Dispatcher.BeginInvoke(new Action(() =>
                {
                    UpdateJsonColumns(allJsonKeys);
                }), System.Windows.Threading.DispatcherPriority.Background);
            }
            
            // 데이터 그리드 새로고침
            Application.Current.Dispatcher.BeginInvoke(new Action(() =>
            {
                RefreshDataGrid();
            }), System.Windows.Threading.DispatcherPriority.Background);
        }
        
        // 텍스트박스 변환 버튼 클릭 이벤트 핸들러
        private void btnConvertDisplay_Click(object sender, RoutedEventArgs e)
        {
            // 송수신 텍스트박스 모두 변환
            ConvertTextBoxDisplay(txtRawData);
            // In HEX mode the lines become ASCII as the mode moves to ASCII; in JSON mode they are
            // treated as ASCII text and encoded to hex as the mode moves to HEX.
            ConvertTextBoxDisplay(txtSentData);

            // 두 상자를 같은 모드에서 변환한 뒤 한 번만 모드 토글 (HEX → ASCII → JSON → HEX)
            if (_isHexMode)
            {
                _isHexMode = false;
                _isJsonMode = false;
            }
            else if (_isJsonMode)
            {
                _isHexMode = true;
                _isJsonMode = false;
            }
            else
            {
                _isHexMode = false;
                _isJsonMode = true;
            }
            // All three radio buttons are assigned from the new flags, so exactly one of them ends
            // up checked.
            rbHexMode.IsChecked = _isHexMode;
            rbAsciiMode.IsChecked = (!_isHexMode && !_isJsonMode);
            rbJsonMode.IsChecked = _isJsonMode;
        }
    }
}
