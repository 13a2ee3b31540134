/*
 * Carries the bytes JaySerial has just written to DataSent subscribers.
 */
using System;

namespace zalviNix
{
    public class DataSentEventArgs : EventArgs
    {
        public byte[] Data { get; }
        
        public DataSentEventArgs(byte[] data)
        {
            Data = data;
        }
    }
}
