/*
 * Edits and charts numeric tables grouped into named categories, stores them in a JSON file and
 * exchanges them with a device over a JaySerial link. Every category lives in _categories, and one
 * of them, _currentCategory, feeds the DataGrid and the chart drawn by UpdateChart. The edit
 * buttons act only on that category, and most handlers end by redrawing the chart and writing
 * every category to _jsonFilePath through SaveToJson. Device commands go out as single-line JSON.
 * Replies whose cmd is "tableload" arrive through the DataReceived event, are parsed in the
 * handler and are applied on the UI dispatcher to the category at the returned list position.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.Encodings.Web;
using System.Text.Json;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Shapes;
using Microsoft.Win32;

namespace zalviNix
{
    public partial class TableManagementWindow : Window
    {
        /// <summary>
        /// Every category the window knows. It is bound to CategoryCombo and serialized whole by
        /// SaveToJson and ExportToJson. Device commands address a category by its position here, so
        /// list order decides which device table a category maps to.
        /// </summary>
        private ObservableCollection<TableCategory> _categories;
        /// <summary>
        /// The category shown in the grid and chart and changed by every edit button. It is set
        /// from the combo's selection, from the first category LoadFromJson reads, or on startup to
        /// the default category.
        /// </summary>
        private TableCategory _currentCategory;
        /// <summary>
        /// File that SaveToJson writes and LoadFromJson reads. It starts as TableData.json beside
        /// the executable; a successful Load switches it to the chosen file, so later saves go
        /// there.
        /// </summary>
        private string _jsonFilePath;
        /// <summary>
        /// Connection handed to the second constructor. It stays null with the parameterless
        /// constructor, which is why both device buttons check it before sending.
        /// </summary>
        private JaySerial _jaySerial;

        /// <summary>
        /// Named list of rows. Setters raise PropertyChanged so bindings see renames.
        /// System.Text.Json builds loaded instances through the single constructor, matching its
        /// name parameter to Name, and then fills Items through its setter.
        /// </summary>
        public class TableCategory : INotifyPropertyChanged
        {
            private string _name;
            private ObservableCollection<TableItem> _items;

            public string Name
            {
                get => _name;
                set { _name = value; OnPropertyChanged("Name"); }
            }

            public ObservableCollection<TableItem> Items
            {
                get => _items;
                set { _items = value; OnPropertyChanged("Items"); }
            }

            /// <summary>
            /// Items starts as an empty collection, so rows can be added at once by GenerateTable
            /// and the device handlers.
            /// </summary>
            public TableCategory(string name)
            {
                Name = name;
                Items = new ObservableCollection<TableItem>();
            }

            public event PropertyChangedEventHandler PropertyChanged;
            protected virtual void OnPropertyChanged(string propertyName)
            {
                PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
            }
        }

        /// <summary>
        /// One table row. DataValue is the value that every edit tool and the chart work on. Each
        /// setter raises PropertyChanged, so bulk edits such as MultiSetButton_Click show in the
        /// grid without rebinding it.
        /// </summary>
        public class TableItem : INotifyPropertyChanged
        {
            private int _index;
            private double _referenceValue;
            private double _dataValue;

            public int Index
            {
                get => _index;
                set { _index = value; OnPropertyChanged("Index"); }
            }

            public double ReferenceValue
            {
                get => _referenceValue;
                set { _referenceValue = value; OnPropertyChanged("ReferenceValue"); }
            }

            public double DataValue
            {
                get => _dataValue;
                set { _dataValue = value; OnPropertyChanged("DataValue"); }
            }

            public event PropertyChangedEventHandler PropertyChanged;
            protected virtual void OnPropertyChanged(string propertyName)
            {
                PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
            }
        }
        
        /// <summary>
        /// InitializeData must run before InitializeUI, because InitializeUI binds the combo and
        /// grid to the collections InitializeData creates.
        /// </summary>
        public TableManagementWindow()
        {
            InitializeComponent();
            InitializeData();
            InitializeUI();
        }

        /// <summary>
        /// Chains to the parameterless constructor first, so data and UI exist before any device
        /// reply can arrive through DataReceived.
        /// </summary>
        public TableManagementWindow(JaySerial jaySerial) : this()
        {
            _jaySerial = jaySerial;
            
            // JaySerial의 데이터 수신 이벤트 구독
            if (_jaySerial != null)
            {
                _jaySerial.DataReceived += OnJaySerialDataReceived;
            }
        }

        private void InitializeData()
        {
            // 데이터 파일 경로 설정 (실행 디렉토리)
            _jsonFilePath = System.IO.Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "TableData.json");

            // 초기 카테고리 생성
            _categories = new ObservableCollection<TableCategory>();
            // A default category exists before loading so the window has something to show when
            // the file is missing or holds no categories. LoadFromJson replaces it when the file
            // has any.
            _currentCategory = new TableCategory("기본 테이블");
            _categories.Add(_currentCategory);

            // JSON 파일 로드
            LoadFromJson();

            // 아이템이 없으면 기본 테이블 생성
            if (_currentCategory.Items.Count == 0)
            {
                // Fills the current category with 70 rows whose ReferenceValue runs 0, 1, …, 69,
                // all with DataValue 0. This also runs when the first loaded category is empty.
                // Nothing is saved here; the file gets these rows on the next save.
                GenerateTable(70, 0, 1);
            }
        }

        private void InitializeUI()
        {
            // 카테고리 콤보박스 설정
            CategoryCombo.ItemsSource = _categories;
            // The selection is set before the handler is attached, so this initial choice does not
            // run CategoryCombo_SelectionChanged.
            CategoryCombo.SelectedItem = _currentCategory;
            CategoryCombo.SelectionChanged += CategoryCombo_SelectionChanged;

            // DataGrid 설정
            UpdateDataGrid();

            // Canvas 로드 후 차트 업데이트
            Loaded += (s, e) => UpdateChart();
        }

        /// <summary>
        /// Makes the picked category current and redraws. The type test skips null selections, such
        /// as while LoadFromJson clears _categories.
        /// </summary>
        private void CategoryCombo_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            if (CategoryCombo.SelectedItem is TableCategory category)
            {
                _currentCategory = category;
                UpdateDataGrid();
                UpdateChart();
            }
        }

        private void AddCategoryButton_Click(object sender, RoutedEventArgs e)
        {
            // InputBox returns an empty string when cancelled, so the whitespace check treats
            // cancel and blank input alike. Names are not checked for uniqueness; categories are
            // told apart by position.
            string categoryName = Microsoft.VisualBasic.Interaction.InputBox(
                "새 카테고리 이름을 입력하세요:", 
                "카테고리 추가", 
                "새 테이블"
            );

            if (!string.IsNullOrWhiteSpace(categoryName))
            {
                var newCategory = new TableCategory(categoryName);
                _categories.Add(newCategory);
                // Selecting the new category raises SelectionChanged, which makes it current. The
                // grid then shows no rows and the chart is cleared.
                CategoryCombo.SelectedItem = newCategory;
                SaveToJson();
            }
        }

        private void RenameCategoryButton_Click(object sender, RoutedEventArgs e)
        {
            if (_currentCategory != null)
            {
                string newName = Microsoft.VisualBasic.Interaction.InputBox(
                    "새 카테고리 이름을 입력하세요:", 
                    "카테고리 이름 변경", 
                    _currentCategory.Name
                );

                // Nothing is saved when the name is blank, cancelled or unchanged.
                if (!string.IsNullOrWhiteSpace(newName) && newName != _currentCategory.Name)
                {
                    _currentCategory.Name = newName;
                    // Refresh re-renders the combo's entries so the changed name is displayed.
                    CategoryCombo.Items.Refresh();
                    SaveToJson();
                }
            }
        }

        private void GenerateTableButton_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                // All three inputs are parsed before anything changes, so a bad entry falls to the
                // catch and leaves the table untouched. For example, length 5, start 10 and step
                // 0.5 give ReferenceValue 10, 10.5, 11, 11.5 and 12. A zero or negative length
                // leaves the table empty.
                int length = int.Parse(LengthTextBox.Text);
                double startValue = double.Parse(StartValueTextBox.Text);
                double step = double.Parse(StepTextBox.Text);

                GenerateTable(length, startValue, step);
                UpdateDataGrid();
                UpdateChart();
                SaveToJson();
            }
            catch (Exception ex)
            {
                MessageBox.Show($"테이블 생성 중 오류가 발생했습니다: {ex.Message}", "오류", MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }

        private void SaveButton_Click(object sender, RoutedEventArgs e)
        {
            // SaveToJson shows its own error, so only success needs a message here.
            if (SaveToJson())
                MessageBox.Show("테이블 데이터가 저장되었습니다.", "저장 완료", MessageBoxButton.OK, MessageBoxImage.Information);
        }

        private void LoadButton_Click(object sender, RoutedEventArgs e)
        {
            var openFileDialog = new Microsoft.Win32.OpenFileDialog
            {
                Filter = "JSON 파일 (*.json)|*.json|모든 파일 (*.*)|*.*",
                DefaultExt = "json"
            };

            if (openFileDialog.ShowDialog() == true)
            {
                try
                {
                    // 불러오지 못한 파일은 저장 경로로 삼지 않는다 (다음 저장이 그 파일을 덮어쓰지 않도록)
                    string previousPath = _jsonFilePath;
                    // LoadFromJson reads from _jsonFilePath, so the chosen path must be in place
                    // before the call.
                    _jsonFilePath = openFileDialog.FileName;
                    // On success the loaded categories replace all current ones and the first
                    // becomes current. A file holding null or an empty list still returns true and
                    // changes nothing.
                    if (!LoadFromJson())
                    {
                        _jsonFilePath = previousPath;
                        return;
                    }
                    UpdateDataGrid();
                    UpdateChart();
                    MessageBox.Show("테이블 데이터를 불러왔습니다.", "불러오기 완료", MessageBoxButton.OK, MessageBoxImage.Information);
                }
                catch (Exception ex)
                {
                    MessageBox.Show($"파일 불러오기 중 오류가 발생했습니다: {ex.Message}", "오류", MessageBoxButton.OK, MessageBoxImage.Error);
                }
            }
        }

        private void ExportButton_Click(object sender, RoutedEventArgs e)
        {
            var saveFileDialog = new SaveFileDialog
            {
                Filter = "CSV 파일 (*.csv)|*.csv|JSON 파일 (*.json)|*.json|모든 파일 (*.*)|*.*",
                DefaultExt = "csv"
            };

            if (saveFileDialog.ShowDialog() == true)
            {
                try
                {
                    // Only a .csv extension, in any letter case because of ToLower, produces CSV.
                    // A .json extension, any other extension or none writes JSON.
                    string extension = System.IO.Path.GetExtension(saveFileDialog.FileName).ToLower();
                    
                    if (extension == ".csv")
                    {
                        // CSV holds only the current category; JSON holds every category.
                        ExportToCsv(saveFileDialog.FileName);
                    }
                    else
                    {
                        ExportToJson(saveFileDialog.FileName);
                    }
                    
                    MessageBox.Show("데이터를 내보냈습니다.", "내보내기 완료", MessageBoxButton.OK, MessageBoxImage.Information);
                }
                catch (Exception ex)
                {
                    MessageBox.Show($"내보내기 중 오류가 발생했습니다: {ex.Message}", "오류", MessageBoxButton.OK, MessageBoxImage.Error);
                }
            }
        }

        private void TableDataGrid_CellEditEnding(object sender, DataGridCellEditEndingEventArgs e)
        {
            // CellEditEnding fires before the edited value reaches the bound TableItem. Queuing
            // this at Background priority lets the commit happen first, so the chart and the saved
            // file see the new value.
            Dispatcher.BeginInvoke(new Action(() =>
            {
                UpdateChart();
                SaveToJson();
            }), System.Windows.Threading.DispatcherPriority.Background);
        }

        private void ApplyButton_Click(object sender, RoutedEventArgs e)
        {
            // Changes no data and sends nothing; it only shows the confirmation.
            MessageBox.Show("테이블이 적용되었습니다.", "적용 완료", MessageBoxButton.OK, MessageBoxImage.Information);
        }

        private void CloseButton_Click(object sender, RoutedEventArgs e)
        {
            this.Close();
        }
        
        /// <summary>
        /// Enter in the input box runs the same code as its button. KeyEventArgs derives from
        /// RoutedEventArgs, so it can be passed on unchanged.
        /// </summary>
        private void MultiSetValue_KeyDown(object sender, System.Windows.Input.KeyEventArgs e)
        {
            if (e.Key == System.Windows.Input.Key.Enter)
            {
                MultiSetButton_Click(sender, e);
            }
        }

        /// <summary>
        /// Same Enter forwarding, for the offset box.
        /// </summary>
        private void MultiOffsetValue_KeyDown(object sender, System.Windows.Input.KeyEventArgs e)
        {
            if (e.Key == System.Windows.Input.Key.Enter)
            {
                MultiOffsetButton_Click(sender, e);
            }
        }
        
        /// <summary>
        /// Sets DataValue of every selected row to one value rounded to two decimals, so 3.14159
        /// becomes 3.14.
        /// </summary>
        private void MultiSetButton_Click(object sender, RoutedEventArgs e)
        {
            if (TableDataGrid.SelectedItems.Count == 0)
            {
                MessageBox.Show("먼저 행을 선택해주세요.", "알림", MessageBoxButton.OK, MessageBoxImage.Information);
                return;
            }

            try
            {
                // A parse failure reaches the catch before any row changes.
                double value = Math.Round(double.Parse(MultiSetValue.Text), 2);

                foreach (TableItem item in TableDataGrid.SelectedItems)
                {
                    item.DataValue = value;
                }
                
                UpdateChart();
                SaveToJson();
            }
            catch (Exception ex)
            {
                MessageBox.Show($"입력값을 확인해주세요.\n오류: {ex.Message}", "입력 오류", MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }

        private void MultiOffsetButton_Click(object sender, RoutedEventArgs e)
        {
            if (TableDataGrid.SelectedItems.Count == 0)
            {
                MessageBox.Show("먼저 행을 선택해주세요.", "알림", MessageBoxButton.OK, MessageBoxImage.Information);
                return;
            }

            try
            {
                double offset = Math.Round(double.Parse(MultiOffsetValue.Text), 2);
                
                foreach (TableItem item in TableDataGrid.SelectedItems)
                {
                    // Both the offset and each sum are rounded to two decimals. For example, 1.1 +
                    // 0.2 gives 1.3000000000000003, which is stored as 1.3.
                    item.DataValue = Math.Round(item.DataValue + offset, 2);
                }
                
                UpdateChart();
                SaveToJson();
            }
            catch (Exception ex)
            {
                MessageBox.Show($"입력값을 확인해주세요.\n오류: {ex.Message}", "입력 오류", MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }

        /// <summary>
        /// Draws a straight line between the lowest-index and highest-index selected rows and
        /// writes it into every row between them, selected or not. For example, if index 2 holds 10
        /// and index 6 holds 30, the slope is (30 - 10) / 4 = 5, so indexes 3, 4 and 5 get 15, 20
        /// and 25 and the two ends keep their values. Selected rows in the middle only count toward
        /// the two-row check.
        /// </summary>
        private void ExpansionButton_Click(object sender, RoutedEventArgs e)
        {
            if (TableDataGrid.SelectedItems.Count < 2)
            {
                MessageBox.Show("최소 2개 이상의 행을 선택해주세요.", "알림", MessageBoxButton.OK, MessageBoxImage.Information);
                return;
            }

            try
            {
                // SelectedItems need not be in row order, so the rows are sorted by Index to find
                // the true ends.
                var selectedItems = TableDataGrid.SelectedItems.Cast<TableItem>().OrderBy(item => item.Index).ToList();
                
                int startIndex = selectedItems.First().Index;
                int endIndex = selectedItems.Last().Index;
                double startValue = selectedItems.First().DataValue;
                double endValue = selectedItems.Last().DataValue;
                
                int rangeLength = endIndex - startIndex;
                // With two or more selected rows this happens only when rows share an Index;
                // returning here avoids dividing by zero.
                if (rangeLength == 0)
                {
                    MessageBox.Show("선택된 항목들의 인덱스가 동일합니다.", "알림", MessageBoxButton.OK, MessageBoxImage.Information);
                    return;
                }

                double slope = (endValue - startValue) / rangeLength;

                // Rows are matched by their Index value rather than by list position.
                foreach (TableItem item in _currentCategory.Items)
                {
                    if (item.Index >= startIndex && item.Index <= endIndex)
                    {
                        double newValue = startValue + (item.Index - startIndex) * slope;
                        item.DataValue = Math.Round(newValue, 2);
                    }
                }
                
                UpdateChart();
                SaveToJson();
            }
            catch (Exception ex)
            {
                MessageBox.Show($"선형 보간 적용 중 오류가 발생했습니다.\n오류: {ex.Message}", "오류", MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }
        /// <summary>
        /// After a Yes, sets DataValue to 0 in every row of the current category; Index and
        /// ReferenceValue are kept.
        /// </summary>
        private void ClearAllButton_Click(object sender, RoutedEventArgs e)
        {
            if (_currentCategory?.Items == null || _currentCategory.Items.Count == 0)
            {
                MessageBox.Show("초기화할 데이터가 없습니다.", "알림", MessageBoxButton.OK, MessageBoxImage.Information);
                return;
            }

            if (MessageBox.Show($"정말로 '{_currentCategory.Name}' 카테고리의 모든 데이터를 0으로 초기화하시겠습니까?", "확인", MessageBoxButton.YesNo, MessageBoxImage.Warning) == MessageBoxResult.Yes)
            {
                foreach (var item in _currentCategory.Items)
                {
                    item.DataValue = 0;
                }
                
                UpdateChart();
                SaveToJson();
            }
        }

        /// <summary>
        /// Public so that other code can push readings in. From a non-UI thread, Dispatcher.Invoke
        /// runs the update on the UI thread and blocks the caller until it finishes. The text keeps
        /// two decimals, and that text is what ApplyAdcButton_Click later parses.
        /// </summary>
        public void UpdateAdcValue(double adcValue)
        {
            if (Dispatcher.CheckAccess())
            {
                AdcValueDisplay.Text = adcValue.ToString("F2");
            }
            else
            {
                Dispatcher.Invoke(() => AdcValueDisplay.Text = adcValue.ToString("F2"));
            }
        }

        private void ApplyAdcButton_Click(object sender, RoutedEventArgs e)
        {
            if (TableDataGrid.SelectedItems.Count == 0)
            {
                MessageBox.Show("먼저 행을 선택해주세요.", "알림", MessageBoxButton.OK, MessageBoxImage.Information);
                return;
            }

            try
            {
                // The value is read back from the displayed text, so the value applied is the one
                // the user sees. Text that does not parse ends in the catch without changing any
                // row.
                double adcValue = Math.Round(double.Parse(AdcValueDisplay.Text), 2);

                // Captured before the loop so the selection can move on afterwards.
                int originalSelectedIndex = TableDataGrid.SelectedIndex;

                foreach (TableItem item in TableDataGrid.SelectedItems)
                {
                    item.DataValue = adcValue;
                }
                
                UpdateChart();
                SaveToJson();

                // Moves the selection one row down, so repeated clicks fill rows one after another
                // with successive readings. The last row stays selected: with 70 rows, index 68
                // moves to 69, but 69 does not move.
                if (originalSelectedIndex >= 0 && originalSelectedIndex < (_currentCategory.Items.Count - 1))
                {
                    TableDataGrid.SelectedIndex = originalSelectedIndex + 1;
                    TableDataGrid.ScrollIntoView(TableDataGrid.SelectedItem);
                    TableDataGrid.Focus();
                }
            }
            catch (Exception ex)
            {
                MessageBox.Show($"ADC 값 적용 중 오류가 발생했습니다.\n오류: {ex.Message}", "오류", MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }

        /// <summary>
        /// Rebuilds the rows of the current category in place and resets every DataValue to 0.
        /// Clearing the existing collection, rather than replacing it, keeps the DataGrid bound to
        /// the same Items. ReferenceValue is start + i × step rounded to two decimals, so with step
        /// 0.1 row 3 gets 0.3 instead of 0.30000000000000004.
        /// </summary>
        private void GenerateTable(int length, double startValue, double step)
        {
            if (_currentCategory == null) return;

            _currentCategory.Items.Clear();
            for (int i = 0; i < length; i++)
            {
                var item = new TableItem
                {
                    Index = i,
                    ReferenceValue = Math.Round(startValue + (i * step), 2),
                    DataValue = 0
                };
                _currentCategory.Items.Add(item);
            }
        }

        /// <summary>
        /// The grid holds a collection, not the category, so this must run whenever
        /// _currentCategory changes.
        /// </summary>
        private void UpdateDataGrid()
        {
            if (_currentCategory != null)
            {
                TableDataGrid.ItemsSource = _currentCategory.Items;
            }
        }

        /// <summary>
        /// Redraws the whole chart on ChartCanvas for the current category. Each call clears the
        /// canvas first, so the method can be called repeatedly. Rows are spaced evenly by list
        /// position, not by Index or ReferenceValue, and DataValue is scaled so the minimum sits on
        /// the bottom edge of the plot and the maximum on the top. Children are added back to
        /// front: background, grid, plot box, filled area, line, markers and labels.
        /// </summary>
        private void UpdateChart()
        {
            if (_currentCategory?.Items == null || _currentCategory.Items.Count == 0) 
            {
                ChartCanvas.Children.Clear();
                return;
            }

            ChartCanvas.Children.Clear();

            // Before layout the canvas reports zero size, so 360 × 200 is used; the Loaded handler
            // redraws with the real size. At 360 × 200 with the 40 margin, the plot area is 280 ×
            // 120.
            double chartWidth = ChartCanvas.ActualWidth > 0 ? ChartCanvas.ActualWidth : 360;
            double chartHeight = ChartCanvas.ActualHeight > 0 ? ChartCanvas.ActualHeight : 200;

            // 데이터 수집
            var items = _currentCategory.Items.ToList();
            if (items.Count == 0) return;
            // 한 행뿐이면 0 / 0이 되지 않도록 x 간격 수는 최소 1 (점은 왼쪽 끝에 놓인다)
            int xSegments = Math.Max(1, items.Count - 1);

            // The margin leaves 40 units on each side for labels and the title. Row i is placed at
            // x = margin + i / xSegments × plot width. With 70 rows xSegments is 69, so row 0 sits
            // on the left edge and row 69 on the right edge.
            double margin = 40;
            double chartAreaWidth = chartWidth - (margin * 2);
            double chartAreaHeight = chartHeight - (margin * 2);

            double minValue = items.Min(item => item.DataValue);
            double maxValue = items.Max(item => item.DataValue);
            double valueRange = maxValue - minValue;
            
            // Flat data would divide by zero; using 1 puts every point on the bottom edge. The y
            // labels use maxValue - minValue directly, so in this case all six labels show the
            // same number.
            if (valueRange == 0) valueRange = 1;

            // 배경 그라데이션
            var background = new Rectangle
            {
                Width = chartWidth,
                Height = chartHeight,
                Fill = new LinearGradientBrush
                {
                    StartPoint = new Point(0, 0),
                    EndPoint = new Point(0, 1),
                    GradientStops = new GradientStopCollection
                    {
                        new GradientStop(Color.FromRgb(248, 250, 252), 0),
                        new GradientStop(Color.FromRgb(241, 245, 249), 1)
                    }
                }
            };
            ChartCanvas.Children.Add(background);

            // 그리드 라인
            var gridBrush = new SolidColorBrush(Color.FromRgb(226, 232, 240)) { Opacity = 0.5 };
            
            // 세로 그리드 라인
            for (int i = 0; i <= 10; i++)
            {
                // Eleven vertical lines at tenths of the width and six horizontal lines at fifths
                // of the height, independent of the data.
                double x = margin + (i / 10.0) * chartAreaWidth;
                var gridLine = new Line
                {
                    X1 = x,
                    Y1 = margin,
                    X2 = x,
                    Y2 = chartHeight - margin,
                    Stroke = gridBrush,
                    StrokeThickness = 0.5
                };
                ChartCanvas.Children.Add(gridLine);
            }
            
            // 가로 그리드 라인
            for (int i = 0; i <= 5; i++)
            {
                double y = margin + (i / 5.0) * chartAreaHeight;
                var gridLine = new Line
                {
                    X1 = margin,
                    Y1 = y,
                    X2 = chartWidth - margin,
                    Y2 = y,
                    Stroke = gridBrush,
                    StrokeThickness = 0.5
                };
                ChartCanvas.Children.Add(gridLine);
            }

            // 차트 영역 배경
            var chartArea = new Rectangle
            {
                Width = chartAreaWidth,
                Height = chartAreaHeight,
                Fill = Brushes.White,
                Stroke = new SolidColorBrush(Color.FromRgb(203, 213, 225)),
                StrokeThickness = 1,
                Opacity = 0.8
            };
            Canvas.SetLeft(chartArea, margin);
            Canvas.SetTop(chartArea, margin);
            // The white plot box is added after the grid at opacity 0.8, so the grid lines show
            // only faintly through it.
            ChartCanvas.Children.Add(chartArea);

            // 데이터 포인트 계산
            var points = new PointCollection();
            // The fill polygon runs from the bottom-left corner through the data points to the
            // bottom-right corner, so it fills down to the bottom edge. With a single row, that
            // one point sits on the left edge.
            points.Add(new Point(margin, chartHeight - margin));
            
            for (int i = 0; i < items.Count; i++)
            {
                // The same formula repeats in the polyline, marker and label loops below, and all
                // of them must stay in step.
                double x = margin + ((double)i / xSegments) * chartAreaWidth;
                // Canvas y grows downward, so the value's share of the range is subtracted from
                // the bottom edge. For example, with min 0, max 50, a plot height of 120 and a
                // 200-high canvas, the value 25 lands at 200 - 40 - 60 = 100.
                double y = chartHeight - margin - ((items[i].DataValue - minValue) / valueRange) * chartAreaHeight;
                points.Add(new Point(x, y));
            }
            
            points.Add(new Point(chartWidth - margin, chartHeight - margin));

            // 그라데이션 영역 (아래쪽)
            var polygon = new Polygon
            {
                Points = points,
                Fill = new LinearGradientBrush
                {
                    StartPoint = new Point(0, 0),
                    EndPoint = new Point(0, 1),
                    GradientStops = new GradientStopCollection
                    {
                        new GradientStop(Color.FromArgb(100, 59, 130, 246), 0),
                        new GradientStop(Color.FromArgb(30, 59, 130, 246), 1)
                    }
                }
            };
            ChartCanvas.Children.Add(polygon);

            // 꺾선
            var polyline = new Polyline
            {
                Stroke = new SolidColorBrush(Color.FromRgb(59, 130, 246)),
                StrokeThickness = 3,
                Points = new PointCollection()
            };

            for (int i = 0; i < items.Count; i++)
            {
                double x = margin + ((double)i / xSegments) * chartAreaWidth;
                double y = chartHeight - margin - ((items[i].DataValue - minValue) / valueRange) * chartAreaHeight;
                polyline.Points.Add(new Point(x, y));
            }

            ChartCanvas.Children.Add(polyline);

            // 데이터 포인트 그리기 (데이터 개수가 많을 경우 일부만 표시)
            int pointInterval = Math.Max(1, items.Count / 20); // 약 20개 포인트만 표시
            
            // pointInterval is count / 20, at least 1. With 70 rows it is 3, so markers sit at
            // rows 0, 3, …, 69. With fewer than 40 rows every row gets a marker.
            for (int i = 0; i < items.Count; i += pointInterval)
            {
                double x = margin + ((double)i / xSegments) * chartAreaWidth;
                double y = chartHeight - margin - ((items[i].DataValue - minValue) / valueRange) * chartAreaHeight;
                
                var dataPoint = new Ellipse
                {
                    Width = 6,
                    Height = 6,
                    Fill = new SolidColorBrush(Color.FromRgb(59, 130, 246)),
                    Stroke = Brushes.White,
                    StrokeThickness = 2
                };
                
                // Offsets by half the 6-unit size so the marker is centered on its point.
                Canvas.SetLeft(dataPoint, x - 3);
                Canvas.SetTop(dataPoint, y - 3);
                ChartCanvas.Children.Add(dataPoint);
            }

            // Y축 레이블 (값)
            for (int i = 0; i <= 5; i++)
            {
                // Six labels from min to max in equal fifths, placed bottom to top on the
                // horizontal grid lines. For example, min 0 and max 50 give 0.0, 10.0, …, 50.0.
                double yValue = minValue + ((maxValue - minValue) * i / 5);
                double y = chartHeight - margin - (i / 5.0) * chartAreaHeight;
                
                var yLabel = new TextBlock
                {
                    Text = yValue.ToString("F1"),
                    FontSize = 10,
                    Foreground = new SolidColorBrush(Color.FromRgb(100, 116, 139)),
                    FontFamily = new FontFamily("Segoe UI")
                };
                
                Canvas.SetLeft(yLabel, 5);
                Canvas.SetTop(yLabel, y - 7);
                ChartCanvas.Children.Add(yLabel);
            }

            // X축 레이블 (인덱스)
            int labelInterval = Math.Max(1, items.Count / 8); // 약 8개 레이블만 표시
            // labelInterval is count / 8, at least 1. With 70 rows it is 8, giving labels at rows
            // 0, 8, …, 64. Each label shows the row's Index, while its position follows the row's
            // list position.
            for (int i = 0; i < items.Count; i += labelInterval)
            {
                double x = margin + ((double)i / xSegments) * chartAreaWidth;
                
                var xLabel = new TextBlock
                {
                    Text = items[i].Index.ToString(),
                    FontSize = 10,
                    Foreground = new SolidColorBrush(Color.FromRgb(100, 116, 139)),
                    FontFamily = new FontFamily("Segoe UI")
                };
                
                Canvas.SetLeft(xLabel, x - 10);
                Canvas.SetTop(xLabel, chartHeight - margin + 5);
                ChartCanvas.Children.Add(xLabel);
            }

            // 차트 제목
            var chartTitle = new TextBlock
            {
                Text = $"데이터 값 차트",
                FontSize = 14,
                FontWeight = FontWeights.SemiBold,
                Foreground = new SolidColorBrush(Color.FromRgb(51, 65, 85)),
                FontFamily = new FontFamily("Segoe UI")
            };
            Canvas.SetLeft(chartTitle, margin);
            Canvas.SetTop(chartTitle, 5);
            ChartCanvas.Children.Add(chartTitle);

            // 최소/최대값 및 데이터 개수 표시
            var dataCount = new TextBlock
            {
                Text = $"Min: {minValue:F2} | Max: {maxValue:F2} | Count: {items.Count}",
                FontSize = 10,
                Foreground = new SolidColorBrush(Color.FromRgb(100, 116, 139)),
                FontFamily = new FontFamily("Segoe UI")
            };
            // Anchored by its right side, 40 units in from the canvas's right edge.
            Canvas.SetRight(dataCount, margin);
            Canvas.SetTop(dataCount, 8);
            ChartCanvas.Children.Add(dataCount);
        }

        private bool SaveToJson()
        {
            // Errors are reported rather than thrown; the result tells SaveButton_Click whether to
            // show its success message.
            try
            {
                var options = new JsonSerializerOptions
                {
                    WriteIndented = true,
                    Encoder = JavaScriptEncoder.UnsafeRelaxedJsonEscaping
                };
                string json = JsonSerializer.Serialize(_categories, options);
                File.WriteAllText(_jsonFilePath, json);
                return true;
            }
            catch (Exception ex)
            {
                MessageBox.Show($"데이터 저장 중 오류가 발생했습니다: {ex.Message}", "저장 오류", MessageBoxButton.OK, MessageBoxImage.Error);
                return false;
            }
        }

        /// <summary>
        /// Returns false when the file could not be read or parsed; the error is already shown.
        /// </summary>
        private bool LoadFromJson()
        {
            try
            {
                // A missing file leaves _categories unchanged and still returns true. Property
                // names match what SaveToJson writes, because both use the default naming.
                if (File.Exists(_jsonFilePath))
                {
                    string json = File.ReadAllText(_jsonFilePath);
                    var loadedCategories = JsonSerializer.Deserialize<List<TableCategory>>(json);
                    
                    if (loadedCategories != null && loadedCategories.Count > 0)
                    {
                        // All current categories are dropped and the first loaded one becomes
                        // current. Callers must refresh the grid and chart afterwards, as
                        // LoadButton_Click and InitializeUI do.
                        _categories.Clear();
                        foreach (var category in loadedCategories)
                        {
                            _categories.Add(category);
                        }
                        
                        _currentCategory = _categories[0];
                        CategoryCombo.SelectedItem = _currentCategory;
                    }
                }
            }
            catch (Exception ex)
            {
                MessageBox.Show($"데이터 로드 중 오류가 발생했습니다: {ex.Message}", "로드 오류", MessageBoxButton.OK, MessageBoxImage.Error);
                return false;
            }
            return true;
        }

        private void ExportToCsv(string fileName)
        {
            // Exports only the current category: a header row, then one line per row in Index,
            // ReferenceValue, DataValue order.
            if (_currentCategory?.Items == null) return;

            var csv = new StringBuilder();
            csv.AppendLine("인덱스,기준값,데이터값");
            
            foreach (var item in _currentCategory.Items)
            {
                csv.AppendLine($"{item.Index},{item.ReferenceValue},{item.DataValue}");
            }
            
            // Encoding.UTF8 makes File.WriteAllText begin the file with a UTF-8 byte-order mark.
            File.WriteAllText(fileName, csv.ToString(), Encoding.UTF8);
        }

        /// <summary>
        /// Uses the same structure and options as SaveToJson, so an exported file can be opened
        /// later with LoadButton_Click.
        /// </summary>
        private void ExportToJson(string fileName)
        {
            var options = new JsonSerializerOptions
            {
                WriteIndented = true,
                Encoder = JavaScriptEncoder.UnsafeRelaxedJsonEscaping
            };
            string json = JsonSerializer.Serialize(_categories, options);
            File.WriteAllText(fileName, json);
        }
        
        /// <summary>
        /// Public entry point that writes device data into the category at a given list position.
        /// If the row count differs, the rows are rebuilt with Index and ReferenceValue both equal
        /// to the position; for example, 64 values replacing 70 rows give ReferenceValue 0 to 63.
        /// If the count matches, only DataValue is overwritten and the existing ReferenceValues
        /// stay.
        /// </summary>
        public void ProcessDeviceTableData(int categoryIndex, List<double> tableData)
        {
            if (categoryIndex < 0 || categoryIndex >= _categories.Count)
            {
                MessageBox.Show($"잘못된 테이블 인덱스입니다: {categoryIndex}", "인덱스 오류", MessageBoxButton.OK, MessageBoxImage.Error);
                return;
            }

            var targetCategory = _categories[categoryIndex];
            
            if (targetCategory.Items.Count != tableData.Count)
            {
                targetCategory.Items.Clear();
                for (int i = 0; i < tableData.Count; i++)
                {
                    targetCategory.Items.Add(new TableItem 
                    { 
                        Index = i, 
                        ReferenceValue = i,
                        DataValue = tableData[i]
                    });
                }
            }
            else
            {
                for (int i = 0; i < tableData.Count; i++)
                {
                    targetCategory.Items[i].DataValue = tableData[i];
                }
            }
            
            // The grid and chart are redrawn only for the current category, but the file is always
            // saved because it holds every category.
            if (targetCategory == _currentCategory) 
            { 
                UpdateDataGrid();
                UpdateChart();
            }

            SaveToJson();
            MessageBox.Show($"테이블 '{targetCategory.Name}' (인덱스: {categoryIndex})의 데이터를 디바이스에서 불러왔습니다.", 
                "불러오기 완료", MessageBoxButton.OK, MessageBoxImage.Information);
        }

        // 데이터 저장 (tablesave 명령어 사용)
        private void DeviceSaveButton_Click(object sender, RoutedEventArgs e)
        {
            // Both device buttons refuse to send without a connected JaySerial.
            if (_jaySerial == null || !_jaySerial.IsConnected)
            {
                MessageBox.Show("시리얼 포트가 연결되어 있지 않습니다.", "연결 오류", MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }

            if (_currentCategory == null || _currentCategory.Items.Count == 0)
            {
                MessageBox.Show("저장할 테이블 데이터가 없습니다.", "데이터 없음", MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }

            try
            {
                // 전체 카테고리 인덱스 계산
                int categoryIndex = _categories.IndexOf(_currentCategory);
                
                // 테이블 데이터 추출
                var tableData = new List<double>();
                // Only DataValue is sent; ReferenceValue stays local.
                for (int i = 0; i < _currentCategory.Items.Count; i++)
                {
                    tableData.Add(_currentCategory.Items[i].DataValue);
                }

                // The anonymous type's property names become the JSON keys as written. startValue
                // and step come from the first two DataValues only: data 1.5, 2.0, 4.0 gives
                // startValue 1.5 and step 0.5, whatever the later rows hold. The result looks like
                // {"cmd":"tablesave","index":0,"length":3,"startValue":1.5,"step":0.5,"data":[1.5,2,4]}.
                var tableSaveCmd = new
                {
                    cmd = "tablesave",
                    index = categoryIndex,
                    length = _currentCategory.Items.Count,
                    startValue = _currentCategory.Items.Count > 0 ? _currentCategory.Items[0].DataValue : 0,
                    step = _currentCategory.Items.Count > 1 ? 
                           (_currentCategory.Items[1].DataValue - _currentCategory.Items[0].DataValue) : 0,
                    data = tableData
                };

                var options = new JsonSerializerOptions
                {
                    WriteIndented = false,
                    Encoder = JavaScriptEncoder.UnsafeRelaxedJsonEscaping
                };

                // With WriteIndented false the whole command stays on one line.
                string jsonCommand = JsonSerializer.Serialize(tableSaveCmd, options);
                // Success is reported as soon as SendString returns; no reply is awaited.
                _jaySerial.SendString(jsonCommand);

                MessageBox.Show($"테이블 '{_currentCategory.Name}' (인덱스: {categoryIndex})을 디바이스에 저장했습니다.", 
                    "디바이스 저장 완료", MessageBoxButton.OK, MessageBoxImage.Information);
            }
            catch (Exception ex)
            {
                MessageBox.Show($"디바이스 저장 중 오류가 발생했습니다: {ex.Message}", "저장 오류", MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }

        // 데이터 불러오기 (tableload 명령어 사용)
        private void DeviceLoadButton_Click(object sender, RoutedEventArgs e)
        {
            if (_jaySerial == null || !_jaySerial.IsConnected)
            {
                MessageBox.Show("시리얼 포트가 연결되어 있지 않습니다.", "연결 오류", MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }

            try
            {
                // 전체 카테고리 인덱스 계산
                int categoryIndex = _categories.IndexOf(_currentCategory);

                // The device is addressed by the current category's list position.
                // OnJaySerialDataReceived handles the reply and matches it by the index the reply
                // carries, not by this request.
                var tableLoadCmd = new
                {
                    cmd = "tableload",
                    index = categoryIndex
                };

                var options = new JsonSerializerOptions
                {
                    WriteIndented = false,
                    Encoder = JavaScriptEncoder.UnsafeRelaxedJsonEscaping
                };

                string jsonCommand = JsonSerializer.Serialize(tableLoadCmd, options);
                _jaySerial.SendString(jsonCommand);

                // 명령만 보내고 응답은 데이터 수신 이벤트에서 처리함.
            }
            catch (Exception ex)
            {
                MessageBox.Show($"디바이스에서 불러오기 중 오류가 발생했습니다: {ex.Message}", "불러오기 오류", MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }

        /// <summary>
        /// Treats each received chunk as one complete UTF-8 JSON document. A chunk that does not
        /// parse, such as part of a message, throws JsonException and is dropped without notice.
        /// Only objects whose cmd is "tableload" and that carry index, length and data are acted
        /// on. Other errors, such as a cmd or index of the wrong JSON type, are reported through
        /// the dispatcher so the message box opens on the UI thread.
        /// </summary>
        private void OnJaySerialDataReceived(object sender, DataReceivedEventArgs e)
        {
            try
            {
                string receivedData = Encoding.UTF8.GetString(e.Data);
                if (string.IsNullOrWhiteSpace(receivedData)) return;

                using (var jsonDoc = JsonDocument.Parse(receivedData))
                {
                    var root = jsonDoc.RootElement;

                    // "tableload" 명령에 대한 응답만 처리
                    if (root.TryGetProperty("cmd", out var cmdElement) &&
                        cmdElement.GetString() == "tableload")
                    {
                        if (root.TryGetProperty("index", out var indexElement) &&
                            root.TryGetProperty("length", out var lengthElement) &&
                            root.TryGetProperty("data", out var dataElement))
                        {
                            int incomingIndex = indexElement.GetInt32();
                            int length = lengthElement.GetInt32();
                            var dataList = new List<double>();

                            // If data is not an array the list stays empty, and
                            // ProcessTableLoadResponseSafe then clears the target table. An
                            // element that is not a number makes GetDouble throw, and nothing
                            // changes.
                            if (dataElement.ValueKind == JsonValueKind.Array)
                            {
                                foreach (var item in dataElement.EnumerateArray())
                                {
                                    dataList.Add(item.GetDouble());
                                }
                            }
                            
                            // length is passed on separately; the handler keeps at most
                            // min(length, data count) rows.
                            ProcessTableLoadResponseSafe(incomingIndex, length, dataList);
                        }
                    }
                }
            }
            catch (JsonException)
            {
                // 유효하지 않은 JSON은 무시
            }
            catch (Exception ex)
            {
                Dispatcher.BeginInvoke(new Action(() =>
                {
                    MessageBox.Show($"데이터 수신 처리 중 오류가 발생했습니다: {ex.Message}", "수신 오류", MessageBoxButton.OK, MessageBoxImage.Error);
                }));
            }
        }

        // tableload 응답 핸들러
        private void ProcessTableLoadResponseSafe(int index, int length, List<double> dataList)
        {
            // 간단한 검증
            if (index < 0 || index >= _categories.Count)
                return;
                
            // An out-of-range index is dropped silently. The category object is picked here,
            // before dispatching, and the queued work updates that object.
            var targetCategory = _categories[index];
            
            // The rows are rebuilt on the UI thread because Items is bound to the DataGrid.
            Dispatcher.BeginInvoke(new Action(() =>
            {
                try
                {
                    // 테이블 데이터 지우고 다시 생성
                    targetCategory.Items.Clear();
                    
                    // Keeps min(length, data count) rows: length 5 with 3 values gives 3 rows, and
                    // length 2 with 3 values gives 2. Index is the position, and ReferenceValue
                    // copies DataValue.
                    for (int i = 0; i < Math.Min(length, dataList.Count); i++)
                    {
                        targetCategory.Items.Add(new TableItem
                        {
                            Index = i,
                            DataValue = dataList[i],
                            ReferenceValue = dataList[i]
                        });
                    }
                    
                    // 현재 카테고리인 경우 UI 업데이트
                    if (_currentCategory == targetCategory)
                    {
                        UpdateDataGrid();
                        UpdateChart();
                    }
                    
                    // Saved even when the target is not the current category, since SaveToJson
                    // writes every category.
                    SaveToJson();
                    
                    MessageBox.Show($"테이블 '{targetCategory.Name}' (인덱스: {index})의 데이터를 디바이스에서 불러왔습니다.\n" +
                                   $"데이터 개수: {targetCategory.Items.Count}", 
                                   "디바이스 불러오기 완료", MessageBoxButton.OK, MessageBoxImage.Information);
                }
                catch (Exception ex)
                {
                    MessageBox.Show($"테이블 데이터 업데이트 중 오류가 발생했습니다: {ex.Message}", "업데이트 오류", MessageBoxButton.OK, MessageBoxImage.Error);
                }
            }));
        }

        // tableload 응답 처리
        private void ProcessTableLoadResponse(JsonElement root)
        {
            // Same work as ProcessTableLoadResponseSafe, but it reads index, length and data from
            // the JsonElement itself. It returns silently when any of them is missing or the index
            // is out of range.
            try
            {
                // index 확인
                if (!root.TryGetProperty("index", out var indexElement) || 
                    !root.TryGetProperty("length", out var lengthElement) ||
                    !root.TryGetProperty("data", out var dataElement))
                {
                    return;
                }

                int index = indexElement.GetInt32();
                int length = lengthElement.GetInt32();
                
                // 인덱스 검증
                if (index < 0 || index >= _categories.Count)
                {
                    return;
                }

                var targetCategory = _categories[index];
                
                // UI 스레드에서 실행
                Dispatcher.BeginInvoke(new Action(() =>
                {
                    try
                    {
                        // 기존 아이템 삭제
                        targetCategory.Items.Clear();
                        
                        // data 배열 파싱 및 새 아이템 생성
                        if (dataElement.ValueKind == JsonValueKind.Array)
                        {
                            // Read into an array so its length can bound the loop at min(length,
                            // element count).
                            var dataArray = dataElement.EnumerateArray().ToArray();
                            for (int i = 0; i < Math.Min(length, dataArray.Length); i++)
                            {
                                var dataValue = dataArray[i].GetDouble();
                                targetCategory.Items.Add(new TableItem
                                {
                                    Index = i,
                                    DataValue = dataValue,
                                    ReferenceValue = dataValue  // 간단하게 dataValue로 설정
                                });
                            }
                        }
                        
                        // UI 업데이트
                        if (_currentCategory == targetCategory)
                        {
                            UpdateDataGrid();
                            UpdateChart();
                        }
                        
                        // 파일 저장
                        SaveToJson();
                        
                        MessageBox.Show($"테이블 '{targetCategory.Name}' (인덱스: {index})의 데이터를 디바이스에서 불러왔습니다.\n" +
                                       $"데이터 개수: {targetCategory.Items.Count}", 
                                       "디바이스 불러오기 완료", MessageBoxButton.OK, MessageBoxImage.Information);
                    }
                    catch (Exception ex)
                    {
                        MessageBox.Show($"테이블 데이터 업데이트 중 오류가 발생했습니다: {ex.Message}", "업데이트 오류", MessageBoxButton.OK, MessageBoxImage.Error);
                    }
                }));
            }
            catch (Exception ex)
            {
                // Errors raised before dispatching, such as an index or length that is not a JSON
                // number, are shown on the UI thread.
                Dispatcher.BeginInvoke(new Action(() =>
                {
                    MessageBox.Show($"tableload 응답 처리 중 오류가 발생했습니다: {ex.Message}", "처리 오류", MessageBoxButton.OK, MessageBoxImage.Error);
                }));
            }
        }
    }
}
