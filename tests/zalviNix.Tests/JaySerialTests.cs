/*
 * Tests JaySerial over a socat pty pair. JaySerial opens one end, and a plain SerialPort on the
 * other end plays the device.
 */
using System.Collections.Concurrent;
using System.IO.Ports;
using System.Text;
using System.Threading;
using Xunit;

namespace zalviNix.Tests
{
    public class JaySerialTests
    {
        [Fact]
        public void SendsCommandAndDeliversSplitReplyAsOneEvent()
        {
            using var pty = new PtyPair();
            using var device = new SerialPort(pty.B, 115200) { ReadTimeout = 2000 };
            device.Open();
            var serial = new JaySerial();
            var received = new BlockingCollection<byte[]>();
            // Events are collected in a blocking collection, so the test thread can wait for them
            // with a timeout.
            serial.DataReceived += (sender, e) => received.Add(e.Data);
            Assert.True(serial.Connect(pty.A, 115200));
            try
            {
                const string command = "{\"cmd\":\"rfa_status\"}";
                Assert.True(serial.SendString(command));
                byte[] sent = new byte[command.Length];
                // Read may return fewer bytes than asked, so it loops until the whole command has
                // arrived.
                for (int read = 0; read < sent.Length;)
                    read += device.Read(sent, read, sent.Length - read);
                Assert.Equal(command, Encoding.UTF8.GetString(sent));

                const string reply = "{\"rfa_status\":{\"temperature\":25.5}}";
                device.Write(reply.Substring(0, 15));
                // The reply is written in two pieces with a pause between them, so it can reach
                // JaySerial as separate reads.
                Thread.Sleep(5);
                device.Write(reply.Substring(15));

                Assert.True(received.TryTake(out byte[] data, 2000));
                Assert.Equal(reply, Encoding.UTF8.GetString(data));
                // A second event within 200 ms would mean the reply was delivered more than once
                // or in pieces.
                Assert.False(received.TryTake(out _, 200));
            }
            finally
            {
                serial.Disconnect();
            }
        }

        [Fact]
        public void FailedConnectAndSendWhileDisconnected()
        {
            var serial = new JaySerial();
            ErrorType? error = null;
            serial.ErrorOccurred += (sender, e) => error = e.ErrorType;

            Assert.False(serial.Connect("/dev/no-such-port", 115200));
            // A port that does not exist should raise ErrorOccurred with ConnectionError, and a
            // later send fails because no port is open.
            Assert.Equal(ErrorType.ConnectionError, error);
            Assert.False(serial.SendString("{\"cmd\":\"rfa_status\"}"));
        }
    }
}
