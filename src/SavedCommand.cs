using System.Windows;
using System.Windows.Controls;
using System.Net.Http;
using System.Text.Json;
using System.Management;
using System.IO.Ports;
using System.Collections.Concurrent;
using System.Timers;
using System.Windows.Threading;
using System.ComponentModel;
using System.Runtime.CompilerServices;
using Microsoft.Win32;

namespace zalviNix
{
    public class SavedCommand
    {
        public string Name { get; set; }
        public string HexData { get; set; }
        public string Description { get; set; }
        public bool IsEnabled { get; set; }

        public SavedCommand()
        {
            IsEnabled = true; // 기본값 설정
        }
    }
}
