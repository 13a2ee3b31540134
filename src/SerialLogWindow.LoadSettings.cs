/*
 * Reads SerialLogSettings.json from the application's base directory and copies each setting it
 * contains into the window's line-ending, display, data-format, font-size and autoscroll state,
 * refreshing the matching controls. Every key is optional, so an absent key leaves the current
 * value as it is. Any failure is reported in an error message box.
 */
using Newtonsoft.Json;
using System;
using System.IO;
using System.IO.Ports;
using System.Runtime.Versioning;
using System.Windows;

namespace zalviNix
{
    public partial class SerialLogWindow : Window
    {
        /// <summary>
        /// When no settings file exists, this shows a notice and returns without changing any
        /// state.
        /// </summary>
        private void LoadSettings_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                string settingsPath = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "SerialLogSettings.json");
                
                if (!File.Exists(settingsPath))
                {
                    MessageBox.Show("저장된 설정 파일이 없습니다.", "알림", MessageBoxButton.OK, MessageBoxImage.Information);
                    return;
                }

                string json = File.ReadAllText(settingsPath, System.Text.Encoding.UTF8);
                // The untyped result is navigated dynamically, so a key that is missing from the
                // file reads as null and its block below is skipped.
                dynamic settings = JsonConvert.DeserializeObject(json);

                // 라인 엔딩 설정 적용
                if (settings?.RxLineEnding != null)
                {
                    // The Update...UI helper runs after the field is assigned, so the controls
                    // show the value that was just loaded.
                    _rxLineEnding = settings.RxLineEnding.ToString();
                    UpdateRxLineEndingUI();
                }

                if (settings?.TxLineEnding != null)
                {
                    _txLineEnding = settings.TxLineEnding.ToString();
                    UpdateTxLineEndingUI();
                }

                // 표시 옵션 적용
                if (settings?.ShowHexData != null)
                {
                    // This cast throws if the JSON value cannot convert to bool, which sends
                    // control to the catch block.
                    _showHexData = (bool)settings.ShowHexData;
                    // The menu item is only updated when it exists, but the field is set either
                    // way.
                    if (MenuShowHex != null)
                    {
                        MenuShowHex.IsChecked = _showHexData;
                    }
                }

                if (settings?.ShowTimestamp != null)
                {
                    _showTimestamp = (bool)settings.ShowTimestamp;
                    if (MenuShowTimestamp != null)
                    {
                        MenuShowTimestamp.IsChecked = _showTimestamp;
                    }
                }

                if (settings?.ShowDirection != null)
                {
                    _showDirection = (bool)settings.ShowDirection;
                    if (MenuShowDirection != null)
                    {
                        MenuShowDirection.IsChecked = _showDirection;
                    }
                }

                if (settings?.ShowJsonFormatted != null)
                {
                    _showJsonFormatted = (bool)settings.ShowJsonFormatted;
                    if (MenuShowJsonFormatted != null)
                    {
                        MenuShowJsonFormatted.IsChecked = _showJsonFormatted;
                    }
                }

                // 데이터 포맷 적용
                if (settings?.DataFormat != null)
                {
                    _dataFormat = settings.DataFormat.ToString();
                    UpdateDataFormatUI();
                }

                // 글꼴 크기 적용
                if (settings?.FontSize != null && LogTextBox != null)
                {
                    // The font size goes straight onto the text box and is dropped entirely when
                    // LogTextBox is null.
                    LogTextBox.FontSize = (double)settings.FontSize;
                }

                // 자동 스크롤 적용
                if (settings?.AutoScroll != null)
                {
                    _autoscroll = (bool)settings.AutoScroll;
                }

                MessageBox.Show("설정이 불러와졌습니다.", "설정 불러오기", MessageBoxButton.OK, MessageBoxImage.Information);
            }
            catch (Exception ex)
            {
                // Settings applied before an exception stay in effect, because nothing is rolled
                // back.
                MessageBox.Show($"설정 불러오기 중 오류가 발생했습니다: {ex.Message}", "오류", MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }
    }
}
