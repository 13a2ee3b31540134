/*
 * Tests STM32BootloaderClient over a pty pair. One test runs a full upload against
 * Stm32BootloaderStandIn and checks its in-memory flash. Two tests drive the client by hand
 * through a plain SerialPort, writing raw reply frames to cover an upload before connecting, a
 * reply with a bad CRC, a reply split across reads, and a slow erase.
 */
using System;
using System.IO.Ports;
using System.Threading;
using System.Threading.Tasks;
using Xunit;
using zalviNix.Stubs;

namespace zalviNix.Tests
{
    public class STM32BootloaderClientTests
    {
        [Fact]
        public void UploadFirmware_writes_the_image_into_the_devices_flash()
        {
            using var pair = new PtyPair();
            using var standIn = new Stm32BootloaderStandIn(pair.B);
            standIn.Start();
            using var client = new STM32BootloaderClient();
            byte[] image = new byte[600];
            new Random(8).NextBytes(image);

            Assert.True(client.Open(pair.A));
            Assert.True(client.Connect());
            Assert.True(client.UploadFirmware(image));

            // The image is expected at the application start address, which is 0x8000 bytes into
            // Flash.
            int offset = (int)(Stm32BootloaderStandIn.APP_START_ADDRESS - Stm32BootloaderStandIn.FLASH_BASE);
            Assert.Equal(image, standIn.Flash[offset..(offset + image.Length)]);
        }

        [Fact]
        public void Upload_before_connect_and_connect_with_a_bad_reply_crc_fail()
        {
            using var pair = new PtyPair();
            using var client = new STM32BootloaderClient();
            using var peer = new SerialPort(pair.B) { ReadTimeout = 3000 };
            Assert.True(client.Open(pair.A));
            peer.Open();

            // UploadFirmware is expected to fail before any successful Connect.
            Assert.False(client.UploadFirmware(new byte[16]));

            // 연결 요청(7바이트)을 받고 CRC가 틀린 OK 응답을 보냄
            Task reply = Task.Run(() =>
            {
                ReadRequest(peer);
                // Bytes follow the reply layout AA 55 CMD STATUS LEN DATA CRC_H CRC_L EE: command
                // 01, status 80 (OK), no data, and CRC bytes 00 00 that do not match.
                peer.Write(new byte[] { 0xAA, 0x55, 0x01, 0x80, 0x00, 0x00, 0x00, 0xEE }, 0, 8);
            });
            Assert.False(client.Connect());
            reply.Wait();
        }

        [Fact]
        public void A_reply_split_across_reads_and_an_erase_slower_than_the_command_timeout_succeed()
        {
            using var pair = new PtyPair();
            // With a CommandTimeout of 300 ms, the erase reply sent 600 ms after the request comes
            // after the timeout, and the test still expects EraseApplicationSpace to succeed.
            using var client = new STM32BootloaderClient { CommandTimeout = 300 };
            using var peer = new SerialPort(pair.B) { ReadTimeout = 3000 };
            Assert.True(client.Open(pair.A));
            peer.Open();

            // 연결 OK 응답은 두 번에 나눠 보내고, 지우기 OK 응답은 CommandTimeout보다 늦게 보냄
            Task replies = Task.Run(() =>
            {
                ReadRequest(peer);
                peer.Write(new byte[] { 0xAA, 0x55, 0x01 }, 0, 3);
                Thread.Sleep(100);
                // The remaining five bytes complete the connect reply, and 2C A8 sit in its CRC
                // positions.
                peer.Write(new byte[] { 0x80, 0x00, 0x2C, 0xA8, 0xEE }, 0, 5);
                ReadRequest(peer);
                Thread.Sleep(600);
                peer.Write(new byte[] { 0xAA, 0x55, 0x03, 0x80, 0x00, 0x42, 0xC8, 0xEE }, 0, 8);
            });
            Assert.True(client.Connect());
            Assert.True(client.EraseApplicationSpace());
            replies.Wait();
        }

        /// <summary>
        /// 데이터 없는 요청 한 개(7바이트)를 읽음
        /// </summary>
        private static void ReadRequest(SerialPort peer)
        {
            byte[] request = new byte[7];
            // Read may return fewer bytes than requested, so it loops until all seven have
            // arrived: AA 55 CMD LEN CRC_H CRC_L EE.
            for (int n = 0; n < request.Length; )
            {
                n += peer.Read(request, n, request.Length - n);
            }
        }
    }
}
