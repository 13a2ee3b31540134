using System;
using System.IO.Ports;

namespace zalviNix
{
    /// <summary>
    /// Raised with received bytes. Data is the same array reference passed in, not a copy.
    /// </summary>
    public class DataReceivedEventArgs : EventArgs
    {
        public byte[] Data { get; }
        public DataReceivedEventArgs(byte[] data) => Data = data;
    }

    public class ConnectionEventArgs : EventArgs
    {
        /// <summary>
        /// True for a connection made, false for one lost.
        /// </summary>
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
}
