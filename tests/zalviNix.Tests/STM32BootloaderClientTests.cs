using System;
using System.IO.Ports;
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

            Assert.False(client.UploadFirmware(new byte[16]));

            // 연결 요청(7바이트)을 받고 CRC가 틀린 OK 응답을 보냄
            Task reply = Task.Run(() =>
            {
                byte[] request = new byte[7];
                for (int n = 0; n < request.Length; )
                {
                    n += peer.Read(request, n, request.Length - n);
                }
                peer.Write(new byte[] { 0xAA, 0x55, 0x01, 0x80, 0x00, 0x00, 0x00, 0xEE }, 0, 8);
            });
            Assert.False(client.Connect());
            reply.Wait();
        }
    }
}
