/*
 * Tests PacketParser framing with fixed-length frames and with frames whose length comes from a
 * byte inside the frame. It covers noise before a header, frames split across calls, several
 * frames in one call, and a zero length.
 */
using System.Threading.Tasks;
using Xunit;

namespace zalviNix.Tests
{
    public class PacketParserTests
    {
        [Fact]
        public void Fixed_length_frame_after_noise_comes_out_whole()
        {
            PacketParser parser = new PacketParser(new byte[] { 0xAA, 0x55 }, fixedPacketLength: 6);

            // The leading 01 55 is noise. The frame is AA 55 plus four bytes, 6 in all, which ends
            // the input.
            var packets = parser.AddData(new byte[] { 0x01, 0x55, 0xAA, 0x55, 0x10, 0x20, 0x30, 0x40 });

            Assert.Equal(new byte[] { 0xAA, 0x55, 0x10, 0x20, 0x30, 0x40 }, Assert.Single(packets));
        }

        [Fact]
        public void Back_to_back_frames_in_one_burst_come_out_separately()
        {
            // 데이터 그리드 창의 기본 패킷 설정 (헤더 FF AA, 길이 8, 길이 인덱스 2, 오프셋 0)
            PacketParser parser = new PacketParser(new byte[] { 0xFF, 0xAA }, 8, 2, 0);

            // Each frame's byte at index 2 is 08, plus offset 0, so each frame is 8 bytes and the
            // 16-byte burst splits exactly in two.
            var packets = parser.AddData(new byte[] { 0xFF, 0xAA, 0x08, 0x01, 0x10, 0x20, 0x30, 0x40,
                                                      0xFF, 0xAA, 0x08, 0x02, 0x50, 0x60, 0x70, 0x80 });

            Assert.Equal(2, packets.Count);
            Assert.Equal(new byte[] { 0xFF, 0xAA, 0x08, 0x02, 0x50, 0x60, 0x70, 0x80 }, packets[1]);
        }

        [Fact]
        public void Length_field_frame_split_over_two_calls_comes_out_whole()
        {
            // 패킷 길이 = 인덱스 2의 길이 값(3) + 3 (헤더 2 + 길이 1)
            PacketParser parser = new PacketParser(new byte[] { 0xAA, 0x55 }, lengthFieldIndex: 2, lengthOffset: 3);

            // Only four of the six bytes have arrived, so the parser must hold them until the next
            // call.
            Assert.Empty(parser.AddData(new byte[] { 0xAA, 0x55, 0x03, 0x11 }));
            var packets = parser.AddData(new byte[] { 0x22, 0x33 });

            Assert.Equal(new byte[] { 0xAA, 0x55, 0x03, 0x11, 0x22, 0x33 }, Assert.Single(packets));
        }

        [Fact]
        public void Zero_length_field_is_skipped_and_a_header_waits_for_its_length_field()
        {
            // 길이 0 + 오프셋 0 = 0바이트 프레임: 건너뛰고 뒤따르는 프레임을 찾아야 함 (멈추지 않고)
            PacketParser zeroLength = new PacketParser(new byte[] { 0xAA, 0x55 }, lengthFieldIndex: 2);
            // The parser runs on a task with a two-second wait, so a parser that loops forever on
            // the zero-length frame fails the test instead of hanging it.
            var parsed = Task.Run(() => zeroLength.AddData(new byte[] { 0xAA, 0x55, 0x00, 0xAA, 0x55, 0x03 }));
            Assert.True(parsed.Wait(2000));
            // Length value 3 plus offset 0 gives a 3-byte frame: just the header and the length
            // byte.
            Assert.Equal(new byte[] { 0xAA, 0x55, 0x03 }, Assert.Single(parsed.Result));

            // 길이 필드(인덱스 3)가 다음 수신에 오는 프레임: 헤더를 버리지 않고 기다려야 함
            PacketParser parser = new PacketParser(new byte[] { 0xAA, 0x55 }, lengthFieldIndex: 3, lengthOffset: 4);
            // Three bytes end before index 3, so the length is not yet known. In the next call,
            // byte 02 plus offset 4 gives 6 bytes.
            Assert.Empty(parser.AddData(new byte[] { 0xAA, 0x55, 0x01 }));
            var packets = parser.AddData(new byte[] { 0x02, 0x11, 0x22 });

            Assert.Equal(new byte[] { 0xAA, 0x55, 0x01, 0x02, 0x11, 0x22 }, Assert.Single(packets));
        }
    }
}
