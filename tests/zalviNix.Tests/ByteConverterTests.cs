/*
 * Checks ByteConverter's hex parsing and formatting, that an odd number of hex digits is refused,
 * and signed reading of two bytes.
 */
using System;
using Xunit;

namespace zalviNix.Tests
{
    public class ByteConverterTests
    {
        [Fact]
        public void Hex_string_to_bytes_and_back()
        {
            // Space and hyphen separators are both accepted on input, while ToHexString writes
            // single spaces.
            byte[] bytes = ByteConverter.FromHexString("0A FF-10");

            Assert.Equal(new byte[] { 0x0A, 0xFF, 0x10 }, bytes);
            Assert.Equal("0A FF 10", ByteConverter.ToHexString(bytes));
        }

        [Fact]
        public void FromHexString_rejects_an_odd_digit_count()
        {
            Assert.Throws<FormatException>(() => ByteConverter.FromHexString("0A F"));
        }

        [Fact]
        public void ToSignedInteger_sign_extends_a_two_byte_value()
        {
            // FE FF gives -2 only when the first byte is the low byte, which makes 0xFFFE.
            Assert.Equal(-2, ByteConverter.ToSignedInteger(new byte[] { 0xFE, 0xFF }));
        }
    }
}
