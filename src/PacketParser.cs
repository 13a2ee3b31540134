/*
 * Splits a byte stream that arrives in arbitrary chunks into packets that begin with a header
 * pattern. Each AddData call appends the chunk to a fixed 4096-byte buffer, scans it for headers,
 * and copies out every packet whose full length has arrived. Unconsumed bytes then move to the
 * buffer front so they join the next chunk. Calls must follow stream order, and ClearBuffer drops
 * all pending bytes.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace zalviNix
{
    /// <summary>
    /// 패킷 파서
    /// </summary>
    public class PacketParser
    {
        private readonly byte[] _buffer = new byte[4096];
        private readonly byte[] _headerPattern;
        private readonly int _fixedPacketLength;
        private readonly int _lengthFieldIndex;
        private readonly int _lengthOffset;
        /// <summary>
        /// Count of valid bytes held at the front of _buffer.
        /// </summary>
        private int _bufferIndex = 0;

        /// <summary>
        /// A fixedPacketLength above 0 takes priority over lengthFieldIndex, which is measured from
        /// the header start.
        /// </summary>
        public PacketParser(byte[] headerPattern, int fixedPacketLength = 0, int lengthFieldIndex = -1, int lengthOffset = 0)
        {
            _headerPattern = headerPattern ?? throw new ArgumentNullException(nameof(headerPattern));
            _fixedPacketLength = fixedPacketLength;
            _lengthFieldIndex = lengthFieldIndex;
            _lengthOffset = lengthOffset;
        }

        public List<byte[]> AddData(byte[] data)
        {
            List<byte[]> completePackets = new List<byte[]>();

            if (data != null && data.Length > 0)
            {
                // Bytes beyond the buffer's free space are dropped, not kept for a later call.
                Array.Copy(data, 0, _buffer, _bufferIndex, Math.Min(data.Length, _buffer.Length - _bufferIndex));
                _bufferIndex += Math.Min(data.Length, _buffer.Length - _bufferIndex);
            }

            // Once fewer than 100 bytes are free, the older half is discarded and the newer 2048
            // bytes move to the front.
            if (_bufferIndex > _buffer.Length - 100)
            {
                Array.Copy(_buffer, _buffer.Length / 2, _buffer, 0, _buffer.Length / 2);
                _bufferIndex = _buffer.Length / 2;
            }

            int searchIndex = 0;
            // The strict less-than leaves a header ending exactly at _bufferIndex unchecked until
            // more data arrives.
            while (searchIndex < _bufferIndex - _headerPattern.Length)
            {
                bool headerFound = true;
                for (int i = 0; i < _headerPattern.Length; i++)
                {
                    if (_buffer[searchIndex + i] != _headerPattern[i])
                    {
                        headerFound = false;
                        break;
                    }
                }

                if (headerFound)
                {
                    int packetLength;
                    if (_fixedPacketLength > 0)
                    {
                        packetLength = _fixedPacketLength;
                    }
                    else if (_lengthFieldIndex >= 0 && searchIndex + _lengthFieldIndex < _bufferIndex)
                    {
                        // Example: header AA 55, length field index 2, offset 3 and byte 05 there
                        // give an 8-byte packet counted from the header start.
                        packetLength = _buffer[searchIndex + _lengthFieldIndex] + _lengthOffset;
                        // A length of zero or less is no frame, so this header is skipped.
                        if (packetLength <= 0)
                        {
                            searchIndex++;
                            continue;
                        }
                    }
                    else if (_lengthFieldIndex >= 0)
                    {
                        // The length field has not arrived yet, so the header is kept for the
                        // next call.
                        break;
                    }
                    else
                    {
                        searchIndex++;
                        continue;
                    }

                    // An incomplete packet stops the scan so its bytes stay buffered for the next
                    // call.
                    if (searchIndex + packetLength <= _bufferIndex)
                    {
                        byte[] completePacket = new byte[packetLength];
                        Array.Copy(_buffer, searchIndex, completePacket, 0, packetLength);
                        completePackets.Add(completePacket);

                        searchIndex += packetLength;
                    }
                    else
                    {
                        break;
                    }
                }
                else
                {
                    searchIndex++;
                }
            }

            if (searchIndex > 0)
            {
                // Consumed and skipped bytes are dropped by shifting the rest to the front.
                Array.Copy(_buffer, searchIndex, _buffer, 0, _bufferIndex - searchIndex);
                _bufferIndex -= searchIndex;
            }

            return completePackets;
        }

        public void ClearBuffer()
        {
            _bufferIndex = 0;
        }
    }
}
