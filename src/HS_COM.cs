/*
 * Wraps one SerialPort at 8N1 and turns its callbacks into four events, together with the argument
 * types those events carry. Connect tears down any previous port before opening a new one, and
 * SendData writes synchronously on the caller's thread. Chunks arriving on the port's thread go
 * into a shared buffer under a lock. A one-shot timer is re-armed on every chunk, and once the
 * line goes quiet it hands the collected bytes to DataReceived on a thread-pool thread. Connect,
 * SendData and the receive handler report failures through ErrorOccurred instead of throwing.
 */
using System;
using System.Collections.Generic;
using System.IO.Ports;
using System.Text;
using System.Threading;

namespace zalviNix
{
    public class DataReceivedEventArgs : EventArgs
    {
        public byte[] Data { get; }
        public DataReceivedEventArgs(byte[] data) => Data = data;
    }

    public class ConnectionEventArgs : EventArgs
    {
        public bool IsConnected { get; }
        public ConnectionEventArgs(bool isConnected) => IsConnected = isConnected;
    }

    public class ErrorEventArgs : EventArgs
    {
        public string Message { get; }
        public ErrorType ErrorType { get; }
        public ErrorEventArgs(string message, ErrorType errorType)
        {
            Message = message;
            ErrorType = errorType;
        }
    }

    /// <summary>
    /// 모든 패널과 창이 공유하는 시리얼 링크. 수신 바이트는 잠시 조용해질 때까지 모았다가
    /// 한 번의 DataReceived로 넘긴다 (UI 스레드가 아닌 곳에서 발생).
    /// </summary>
    public class JaySerial
    {
        /// <summary>
        /// Quiet period that ends a burst: bytes arriving at 0, 10 and 20 ms are delivered as one
        /// array about 50 ms after the first.
        /// </summary>
        private const int ReceiveGapMs = 30;

        private SerialPort _serialPort;
        /// <summary>
        /// Holds bytes between flushes; the port thread and the timer thread both touch it, so
        /// every access locks on this list.
        /// </summary>
        private readonly List<byte> _receiveBuffer = new List<byte>();
        /// <summary>
        /// Starts disarmed and runs FlushReceived as its callback. It is also the lock object that
        /// keeps deliveries one at a time.
        /// </summary>
        private readonly Timer _flushTimer;

        public event EventHandler<DataReceivedEventArgs> DataReceived;
        public event EventHandler<DataSentEventArgs> DataSent;
        public event EventHandler<ConnectionEventArgs> ConnectionChanged;
        public event EventHandler<ErrorEventArgs> ErrorOccurred;

        public bool IsConnected => _serialPort != null && _serialPort.IsOpen;

        public JaySerial()
        {
            _flushTimer = new Timer(_ => FlushReceived(), null, Timeout.Infinite, Timeout.Infinite);
        }

        public bool Connect(string portName, int baudRate)
        {
            try
            {
                // An already open port is closed first, so ConnectionChanged(false) is raised
                // before the new true.
                Disconnect();
                // A write that blocks longer than 1000 ms throws TimeoutException, which SendData
                // reports as TimeoutError.
                var port = new SerialPort(portName, baudRate, Parity.None, 8, StopBits.One) { WriteTimeout = 1000 };
                port.DataReceived += SerialPort_DataReceived;
                port.ErrorReceived += SerialPort_ErrorReceived;
                port.Open();
                // Stored only after Open succeeds, so a failed open leaves IsConnected false.
                _serialPort = port;
                ConnectionChanged?.Invoke(this, new ConnectionEventArgs(true));
                return true;
            }
            catch (Exception ex)
            {
                ErrorOccurred?.Invoke(this, new ErrorEventArgs($"포트 연결 실패 ({portName}): {ex.Message}", ErrorType.ConnectionError));
                return false;
            }
        }

        public void Disconnect()
        {
            if (_serialPort == null)
                return;

            var port = _serialPort;
            // Cleared before Close so IsConnected already reads false while the port shuts down.
            _serialPort = null;
            port.DataReceived -= SerialPort_DataReceived;
            port.ErrorReceived -= SerialPort_ErrorReceived;
            try
            {
                port.Close();
            }
            finally
            {
                // Dispose and the false notification run even if Close throws; that exception
                // still reaches the caller.
                port.Dispose();
                ConnectionChanged?.Invoke(this, new ConnectionEventArgs(false));
            }
        }

        /// <summary>
        /// Returns false silently when no port is open; a null array throws inside the try and is
        /// reported as SendError.
        /// </summary>
        public bool SendData(byte[] data)
        {
            if (!IsConnected)
                return false;

            try
            {
                _serialPort.Write(data, 0, data.Length);
            }
            catch (TimeoutException ex)
            {
                ErrorOccurred?.Invoke(this, new ErrorEventArgs($"전송 시간 초과: {ex.Message}", ErrorType.TimeoutError));
                return false;
            }
            catch (Exception ex)
            {
                ErrorOccurred?.Invoke(this, new ErrorEventArgs($"전송 실패: {ex.Message}", ErrorType.SendError));
                return false;
            }

            // Raised on the caller's thread, only after the whole array was written.
            DataSent?.Invoke(this, new DataSentEventArgs(data));
            return true;
        }

        public bool SendString(string text)
        {
            return SendData(Encoding.UTF8.GetBytes(text));
        }

        private void SerialPort_DataReceived(object sender, SerialDataReceivedEventArgs e)
        {
            var port = (SerialPort)sender;
            try
            {
                // Reads only what is waiting now; an event with nothing waiting returns without
                // re-arming the timer.
                int count = port.BytesToRead;
                if (count <= 0)
                    return;
                byte[] chunk = new byte[count];
                // Read may return fewer bytes than requested, so only the first read bytes are
                // copied.
                int read = port.Read(chunk, 0, count);
                lock (_receiveBuffer)
                {
                    for (int i = 0; i < read; i++)
                        _receiveBuffer.Add(chunk[i]);
                    // Restarts the countdown on every chunk, so a steady stream keeps postponing
                    // the flush.
                    _flushTimer.Change(ReceiveGapMs, Timeout.Infinite);
                }
            }
            catch (Exception ex)
            {
                ErrorOccurred?.Invoke(this, new ErrorEventArgs($"수신 실패: {ex.Message}", ErrorType.ReadError));
            }
        }

        /// <summary>
        /// Takes the buffer contents under its lock, then raises DataReceived outside that lock so
        /// the port thread can keep appending while subscribers run.
        /// </summary>
        private void FlushReceived()
        {
            // 구독자에게는 한 번에 하나씩, 받은 순서대로 넘긴다
            lock (_flushTimer)
            {
                byte[] data;
                lock (_receiveBuffer)
                {
                    // Nothing arrived since the last flush, so no empty event is raised.
                    if (_receiveBuffer.Count == 0)
                        return;
                    data = _receiveBuffer.ToArray();
                    _receiveBuffer.Clear();
                }
                DataReceived?.Invoke(this, new DataReceivedEventArgs(data));
            }
        }

        private void SerialPort_ErrorReceived(object sender, SerialErrorReceivedEventArgs e)
        {
            // Only Overrun keeps its own type; every other SerialError value is reported as
            // ReadError.
            var errorType = e.EventType == SerialError.Overrun ? ErrorType.Overrun : ErrorType.ReadError;
            ErrorOccurred?.Invoke(this, new ErrorEventArgs($"시리얼 오류: {e.EventType}", errorType));
        }
    }
}
