using System;
using System.Linq;
using System.Text;

namespace zalviNix
{
    /// <summary>
    /// 바이트 변환
    /// </summary>
    public static class ByteConverter
    {
        /// <summary>
        /// 바이트 배열을 16진수 문자열로 변환
        /// </summary>
        /// <param name="bytes">변환할 바이트 배열</param>
        /// <param name="separator">바이트 간 구분자 (기본값: 공백)</param>
        /// <returns>16진수 문자열</returns>
        public static string ToHexString(byte[] bytes, string separator = " ")
        {
            // Null and empty both give an empty string rather than throwing.
            if (bytes == null || bytes.Length == 0)
            {
                return string.Empty;
            }

            // Each byte becomes two uppercase digits, e.g. {0x0A, 0xFF} with " " gives "0A FF".
            return string.Join(separator, bytes.Select(b => b.ToString("X2")));
        }

        /// <summary>
        /// 16진수 문자열을 바이트 배열로 변환
        /// </summary>
        /// <param name="hexString">변환할 16진수 문자열</param>
        /// <returns>바이트 배열</returns>
        public static byte[] FromHexString(string hexString)
        {
            // 공백 및 구분자 제거
            string cleanHex = hexString.Replace(" ", "").Replace("-", "").Replace("0x", "");

            // An odd digit count or nothing left after removing separators is rejected; invalid
            // digits throw from Convert.ToByte.
            if (string.IsNullOrWhiteSpace(cleanHex) || cleanHex.Length % 2 != 0)
            {
                throw new FormatException("올바른 16진수 문자열이 아닙니다.");
            }

            byte[] bytes = new byte[cleanHex.Length / 2];
            for (int i = 0; i < cleanHex.Length; i += 2)
            {
                bytes[i / 2] = Convert.ToByte(cleanHex.Substring(i, 2), 16);
            }

            return bytes;
        }

        /// <summary>
        /// 바이트 배열의 일부를 정수로 변환 (Little Endian)
        /// </summary>
        /// <param name="bytes">변환할 바이트 배열</param>
        /// <param name="startIndex">시작 인덱스</param>
        /// <param name="length">변환할 바이트 수</param>
        /// <returns>변환된 정수</returns>
        public static long ToInteger(byte[] bytes, int startIndex = 0, int length = 0)
        {
            if (bytes == null || bytes.Length == 0)
            {
                return 0;
            }

            // At most 8 bytes fit in a long, and never more than remain from startIndex; with
            // length 0 the rest of the array from startIndex is read.
            int numBytes = Math.Min(length > 0 ? Math.Min(length, 8) : 8, bytes.Length - startIndex);
            long value = 0;

            for (int i = 0; i < numBytes; i++)
            {
                // Little endian: byte i lands at bit 8*i, so {0x34, 0x12} gives 0x1234.
                value |= (long)bytes[startIndex + i] << (8 * i); // Shift left to handle arbitrary byte positions and construct the correct number representation
            }

            return value;
        }

        /// <summary>
        /// 바이트 배열을 부호 있는 정수로 변환 (Little Endian)
        /// </summary>
        public static long ToSignedInteger(byte[] bytes, int startIndex = 0, int length = 0)
        {
            long value = ToInteger(bytes, startIndex, length);
            if (bytes == null)
            {
                return value;
            }
            // Must match the count ToInteger used so the sign bit sits in the top byte actually
            // read.
            int numBytes = Math.Min(length > 0 ? Math.Min(length, 8) : 8, bytes.Length - startIndex);

            // 부호 비트 확인
            long signMask = 1L << ((numBytes * 8) - 1);
            // With 8 bytes the long already carries the sign, so no extension is needed.
            if (numBytes < 8 && (value & signMask) != 0)
            {
                // 음수인 경우 부호 확장
                long extensionMask = -1L << (numBytes * 8);
                value |= extensionMask;
            }

            return value;
        }

        /// <summary>
        /// 바이트 배열을 Float으로 변환
        /// </summary>
        public static float ToFloat(byte[] bytes, int startIndex = 0)
        {
            // Too few bytes gives 0 instead of an exception; BitConverter follows the machine's
            // byte order.
            if (bytes == null || startIndex + 4 > bytes.Length)
            {
                return 0f;
            }

            return BitConverter.ToSingle(bytes, startIndex);
        }

        /// <summary>
        /// 바이트 배열을 Double로 변환
        /// </summary>
        public static double ToDouble(byte[] bytes, int startIndex = 0)
        {
            if (bytes == null || startIndex + 8 > bytes.Length)
            {
                return 0.0;
            }

            return BitConverter.ToDouble(bytes, startIndex);
        }

        /// <summary>
        /// 바이트 배열을 문자열로 변환 (ASCII 인코딩)
        /// </summary>
        public static string ToString(byte[] bytes, int startIndex = 0, int length = 0, Encoding encoding = null)
        {
            if (bytes == null || bytes.Length == 0 || startIndex >= bytes.Length)
            {
                return string.Empty;
            }

            encoding = encoding ?? Encoding.ASCII;
            // A length of 0 or one running past the end is clipped to the bytes available.
            int numBytes = length > 0 ? Math.Min(length, bytes.Length - startIndex) : bytes.Length - startIndex;
            
            // Trailing NUL padding, common in fixed-width fields, is removed.
            return encoding.GetString(bytes, startIndex, numBytes).TrimEnd('\0');
        }
    }
}
