/*
 * Saves the serial log window's display, line-ending and scroll options as indented JSON in a file
 * beside the application, ignoring any failure.
 */
using Newtonsoft.Json;
using System;
using System.IO;
using System.Text;
using System.Windows.Controls;

namespace zalviNix
{
    public partial class SerialLogWindow
    {
        private void SaveSettingsAutomatically()
        {
            try
            {
                // Property names in the JSON come from this anonymous object; font size falls back
                // to 12 when LogTextBox is null.
                var settings = new
                {
                    RxLineEnding = _rxLineEnding,
                    TxLineEnding = _txLineEnding,
                    ShowHexData = _showHexData,
                    ShowTimestamp = _showTimestamp,
                    ShowDirection = _showDirection,
                    ShowJsonFormatted = _showJsonFormatted,
                    DataFormat = _dataFormat,
                    FontSize = LogTextBox?.FontSize ?? 12.0,
                    AutoScroll = _autoscroll
                };
                
                var settingsFilePath = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "SerialLogSettings.json");
                
                string json = JsonConvert.SerializeObject(settings, Formatting.Indented);

                // WriteAllText replaces any earlier file, and exceptions are swallowed below, so a
                // failed save goes unreported.
                File.WriteAllText(settingsFilePath, json, Encoding.UTF8);
            }
            catch (Exception)
            {
            }
        }
    }
}
