using System;
using System.Windows;

namespace zalviNix
{
    public partial class MainWindow : Window
    {
        private readonly JaySerial _jaySerial = new JaySerial();

        public MainWindow()
        {
            InitializeComponent();
        }

        public JaySerial GetJaySerial()
        {
            return _jaySerial;
        }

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
    }
}
