using System;
using System.IO.Ports;
using System.Threading;

namespace zalviNix
{
    /// <summary>
    /// STM32 부트로더 클라이언트 클래스
    /// 장치 내 부트로더와 통신하여 펌웨어 업데이트 수행
    /// </summary>
    internal class STM32BootloaderClient : IDisposable
    {
        // 프로토콜 상수
        private const byte HEADER_BYTE1 = 0xAA;
        private const byte HEADER_BYTE2 = 0x55;
        private const byte FOOTER_BYTE = 0xEE;

        // 명령어
        private const byte BL_CMD_CONNECT = 0x01;
        private const byte BL_CMD_GET_INFO = 0x02;
        private const byte BL_CMD_ERASE = 0x03;
        private const byte BL_CMD_WRITE = 0x04;
        private const byte BL_CMD_VERIFY = 0x05;
        private const byte BL_CMD_RESET = 0x06;
        private const byte BL_CMD_JUMP = 0x07;

        // 부트로더 응답 코드
        private const byte BL_RESP_OK = 0x80;
        private const byte BL_RESP_ERROR = 0x81;
        private const byte BL_RESP_INVALID_CMD = 0x82;
        private const byte BL_RESP_CRC_ERROR = 0x83;

        // 명령 타임아웃 (ms)
        private const int COMMAND_TIMEOUT_MS = 3000;
        private const int READ_TIMEOUT_MS = 1000;
        private const int ERASE_TIMEOUT_MS = 10000;  // 플래시 삭제는 시간이 걸림

        // 버퍼 크기
        private const int RX_BUFFER_SIZE = 1024;
        private const int TX_BUFFER_SIZE = 1024;
        // The request's length field is one byte, so a block and its 4-byte address must fit in 255.
        private const int WRITE_BLOCK_SIZE = 128;

        // 통신 객체
        private SerialPort _serialPort;
        private readonly object _lockObject = new object();
        private readonly byte[] _rxBuffer = new byte[RX_BUFFER_SIZE];
        private readonly byte[] _txBuffer = new byte[TX_BUFFER_SIZE];
        private readonly ushort[] _crc16Table;
        private bool _isConnected;
        private bool _isDisposed;

        /// <summary>
        /// 부트로더와 연결되었는지 가져오기
        /// </summary>
        public bool IsConnected => _isConnected && _serialPort != null && _serialPort.IsOpen;

        /// <summary>
        /// 명령 타임아웃 설정 (ms)
        /// </summary>
        public int CommandTimeout { get; set; } = COMMAND_TIMEOUT_MS;

        /// <summary>
        /// STM32BootloaderClient 생성자
        /// </summary>
        public STM32BootloaderClient()
        {
            // The CRC table is built once per instance and reused for every frame sent and
            // received.
            _crc16Table = GenerateCRC16Table();
        }

        /// <summary>
        /// 시리얼 포트 열기
        /// </summary>
        /// <param name="portName">시리얼 포트 이름</param>
        /// <param name="baudRate">통신 속도</param>
        /// <returns>성공 여부</returns>
        public bool Open(string portName, int baudRate = 115200)
        {
            // Once disposed, Close is a no-op, so reopening a disposed client must be refused here
            // rather than left to fail later.
            if (_isDisposed)
                throw new ObjectDisposedException("STM32BootloaderClient");

            try
            {
                // 이전 연결 닫기
                Close();

                // 새 시리얼 포트 설정
                _serialPort = new SerialPort
                {
                    PortName = portName,
                    BaudRate = baudRate,
                    DataBits = 8,
                    Parity = Parity.None,
                    StopBits = StopBits.One,
                    Handshake = Handshake.None,
                    ReadTimeout = READ_TIMEOUT_MS,
                    WriteTimeout = READ_TIMEOUT_MS
                };

                // 포트 열기
                _serialPort.Open();
                // Drop any bytes that arrived before this session, so they are not taken as the
                // start of the first reply.
                _serialPort.DiscardInBuffer();
                _serialPort.DiscardOutBuffer();

                return true;
            }
            catch (Exception ex)
            {
                Console.WriteLine($"시리얼 포트 열기 오류: {ex.Message}");
                Close();
                return false;
            }
        }

        /// <summary>
        /// 시리얼 포트 닫기
        /// </summary>
        public void Close()
        {
            if (_isDisposed)
                return;

            lock (_lockObject)
            {
                if (_serialPort != null && _serialPort.IsOpen)
                {
                    try
                    {
                        _serialPort.Close();
                    }
                    catch (Exception ex)
                    {
                        Console.WriteLine($"시리얼 포트 닫기 오류: {ex.Message}");
                    }
                }

                _serialPort?.Dispose();
                _serialPort = null;
                _isConnected = false;
            }
        }

        /// <summary>
        /// 부트로더에 연결
        /// </summary>
        /// <returns>성공 여부</returns>
        public bool Connect()
        {
            if (_isDisposed)
                throw new ObjectDisposedException("STM32BootloaderClient");

            if (_serialPort == null || !_serialPort.IsOpen)
                return false;

            try
            {
                // The connect handshake is what sets _isConnected; every other command checks
                // IsConnected and refuses to run until it succeeds.
                BootloaderResponse response = SendCommand(BL_CMD_CONNECT, null);
                if (response.Status == BL_RESP_OK)
                {
                    _isConnected = true;
                    return true;
                }
                return false;
            }
            catch (Exception ex)
            {
                Console.WriteLine($"연결 오류: {ex.Message}");
                return false;
            }
        }

        /// <summary>
        /// 부트로더 정보 가져오기
        /// </summary>
        /// <returns>부트로더 정보, 실패 시 null</returns>
        public BootloaderInfo GetInfo()
        {
            if (!IsConnected)
                return null;

            try
            {
                BootloaderResponse response = SendCommand(BL_CMD_GET_INFO, null);
                // The reply must carry at least 8 data bytes: major, minor, a 4-byte big-endian
                // start address, and a 2-byte big-endian flash size in KiB.
                if (response.Status == BL_RESP_OK && response.Data != null && response.Data.Length >= 8)
                {
                    // For example, size bytes 0x00 0x80 give 128 * 1024 = 131072 bytes, and
                    // address bytes 08 00 80 00 give 0x08008000.
                    return new BootloaderInfo
                    {
                        Version = $"{response.Data[0]}.{response.Data[1]}",
                        AppStartAddress = (uint)(response.Data[2] << 24 | response.Data[3] << 16 |
                                                response.Data[4] << 8 | response.Data[5]),
                        FlashSize = (uint)(response.Data[6] << 8 | response.Data[7]) * 1024
                    };
                }
                return null;
            }
            catch (Exception ex)
            {
                Console.WriteLine($"정보 요청 오류: {ex.Message}");
                return null;
            }
        }

        /// <summary>
        /// 애플리케이션 영역 지우기
        /// </summary>
        /// <returns>성공 여부</returns>
        public bool EraseApplicationSpace()
        {
            if (!IsConnected)
                return false;

            try
            {
                // 지우기는 시간이 오래 걸리므로 타임아웃을 늘림
                int originalTimeout = _serialPort.ReadTimeout;
                // Erasing can take longer than one normal read wait, so each single read from the
                // port may block for up to 10 s during this command.
                _serialPort.ReadTimeout = ERASE_TIMEOUT_MS;

                BootloaderResponse response = SendCommand(BL_CMD_ERASE, null);
                _serialPort.ReadTimeout = originalTimeout;

                return response.Status == BL_RESP_OK;
            }
            catch (Exception ex)
            {
                Console.WriteLine($"지우기 오류: {ex.Message}");
                return false;
            }
        }

        /// <summary>
        /// 플래시에 데이터 쓰기
        /// </summary>
        /// <param name="address">주소</param>
        /// <param name="data">데이터</param>
        /// <param name="progressCallback">진행률 콜백 (백분율)</param>
        /// <returns>성공 여부</returns>
        public bool WriteData(uint address, byte[] data, Action<int> progressCallback = null)
        {
            if (!IsConnected || data == null || data.Length == 0)
                return false;

            int totalBytes = data.Length;
            int bytesWritten = 0;

            try
            {
                // 데이터를 블록 크기로 나누어 처리
                while (bytesWritten < totalBytes)
                {
                    // Data is sent in blocks of at most 128 bytes. For example, 600 bytes go as
                    // 128, 128, 128, 128 and 88, and progress is reported as 21, 42, 64, 85 and 100.
                    int blockSize = Math.Min(WRITE_BLOCK_SIZE, totalBytes - bytesWritten);

                    // 주소 + 데이터 준비
                    byte[] writeData = new byte[4 + blockSize];
                    // Each block's payload starts with its own 4-byte big-endian target address,
                    // so every block is placed independently of the ones before it.
                    writeData[0] = (byte)((address >> 24) & 0xFF);
                    writeData[1] = (byte)((address >> 16) & 0xFF);
                    writeData[2] = (byte)((address >> 8) & 0xFF);
                    writeData[3] = (byte)(address & 0xFF);

                    Array.Copy(data, bytesWritten, writeData, 4, blockSize);

                    // 쓰기 명령 전송
                    BootloaderResponse response = SendCommand(BL_CMD_WRITE, writeData);
                    // Any status other than OK stops the transfer at once. Blocks already written
                    // stay on the device.
                    if (response.Status != BL_RESP_OK)
                    {
                        Console.WriteLine($"주소 0x{address:X8}에 쓰기 실패, " +
                                         $"상태: 0x{response.Status:X2}");
                        return false;
                    }

                    // 다음 블록 처리
                    bytesWritten += blockSize;
                    // The address advances by the block size just sent, so it always points at the
                    // first byte of the next block.
                    address += (uint)blockSize;

                    // 진행률 업데이트
                    progressCallback?.Invoke(bytesWritten * 100 / totalBytes);
                }

                return true;
            }
            catch (Exception ex)
            {
                Console.WriteLine($"쓰기 오류: {ex.Message}");
                return false;
            }
        }

        /// <summary>
        /// 지정된 주소에서 데이터 검증
        /// </summary>
        /// <param name="address">주소</param>
        /// <param name="length">길이</param>
        /// <param name="expectedCrc">예상 CRC (0인 경우 확인하지 않음)</param>
        /// <returns>계산된 CRC, 실패 시 0xFFFF</returns>
        public ushort VerifyData(uint address, uint length, ushort expectedCrc = 0)
        {
            if (!IsConnected)
                return 0xFFFF;

            try
            {
                // 주소 + 길이 준비
                byte[] data = new byte[8];
                // The payload is 8 bytes: the big-endian start address followed by the big-endian
                // length.
                data[0] = (byte)((address >> 24) & 0xFF);
                data[1] = (byte)((address >> 16) & 0xFF);
                data[2] = (byte)((address >> 8) & 0xFF);
                data[3] = (byte)(address & 0xFF);
                data[4] = (byte)((length >> 24) & 0xFF);
                data[5] = (byte)((length >> 16) & 0xFF);
                data[6] = (byte)((length >> 8) & 0xFF);
                data[7] = (byte)(length & 0xFF);

                // 검증 명령 전송
                BootloaderResponse response = SendCommand(BL_CMD_VERIFY, data);
                // The device returns its computed CRC big-endian in the first two data bytes.
                // 0xFFFF is the failure value for every error path in this method.
                if (response.Status == BL_RESP_OK && response.Data != null && response.Data.Length >= 2)
                {
                    ushort calculatedCrc = (ushort)((response.Data[0] << 8) | response.Data[1]);

                    // An expectedCrc of 0 means no comparison is made, and the device's value is
                    // returned as it is.
                    if (expectedCrc != 0)
                    {
                        // 예상 CRC와 비교
                        return (calculatedCrc == expectedCrc) ? calculatedCrc : (ushort)0xFFFF;
                    }

                    return calculatedCrc;
                }

                return 0xFFFF;
            }
            catch (Exception ex)
            {
                Console.WriteLine($"검증 오류: {ex.Message}");
                return 0xFFFF;
            }
        }

        /// <summary>
        /// 부트로더 리셋
        /// </summary>
        /// <returns>성공 여부</returns>
        public bool Reset()
        {
            if (!IsConnected)
                return false;

            try
            {
                BootloaderResponse response = SendCommand(BL_CMD_RESET, null);
                return response.Status == BL_RESP_OK;
            }
            catch (Exception ex)
            {
                Console.WriteLine($"리셋 오류: {ex.Message}");
                return false;
            }
        }

        /// <summary>
        /// 애플리케이션으로 점프
        /// </summary>
        /// <returns>성공 여부</returns>
        public bool JumpToApplication()
        {
            if (!IsConnected)
                return false;

            try
            {
                BootloaderResponse response = SendCommand(BL_CMD_JUMP, null);
                return response.Status == BL_RESP_OK;
            }
            catch (Exception ex)
            {
                Console.WriteLine($"점프 오류: {ex.Message}");
                return false;
            }
        }

        /// <summary>
        /// 펌웨어 업로드
        /// </summary>
        /// <param name="firmwareData">펌웨어 데이터</param>
        /// <param name="startAddress">시작 주소 (0인 경우 부트로더에서 가져옴)</param>
        /// <param name="progressCallback">진행 콜백 (진행률, 상태 메시지)</param>
        /// <returns>성공 여부</returns>
        public bool UploadFirmware(byte[] firmwareData, uint startAddress = 0x08008000,
                                  Action<int, string> progressCallback = null)
        {
            if (!IsConnected || firmwareData == null || firmwareData.Length == 0)
                return false;

            try
            {
                // 부트로더 정보 가져오기
                progressCallback?.Invoke(0, "부트로더에 연결 중...");
                // Info is read before anything is erased, so a failure here leaves the device's
                // flash untouched.
                BootloaderInfo info = GetInfo();
                if (info == null)
                {
                    progressCallback?.Invoke(0, "부트로더 정보 가져오기 실패");
                    return false;
                }

                // 시작 주소 설정
                if (startAddress == 0)
                {
                    startAddress = info.AppStartAddress;
                }

                // 기존 소프트웨어 지우기
                progressCallback?.Invoke(10, "애플리케이션 영역 지우는 중...");
                // Flash must be erased before it can be programmed, so erase always runs before
                // the write.
                if (!EraseApplicationSpace())
                {
                    progressCallback?.Invoke(10, "애플리케이션 영역 지우기 실패");
                    return false;
                }

                // 펌웨어 쓰기
                progressCallback?.Invoke(20, "펌웨어 쓰는 중...");
                if (!WriteData(startAddress, firmwareData,
                    (int progress) => { progressCallback?.Invoke(20 + (progress * 60 / 100), $"펌웨어 쓰는 중: {progress}%"); }))
                {
                    progressCallback?.Invoke(50, "펌웨어 쓰기 실패");
                    return false;
                }

                // 펌웨어 검증
                progressCallback?.Invoke(80, "펌웨어 검증 중...");
                // No expected CRC is passed, so this step only checks that the device returned a
                // CRC with an OK status.
                ushort crc = VerifyData(startAddress, (uint)firmwareData.Length);
                if (crc == 0xFFFF)
                {
                    progressCallback?.Invoke(80, "펌웨어 검증 실패");
                    return false;
                }

                // 애플리케이션으로 점프
                progressCallback?.Invoke(90, "애플리케이션으로 점프 중...");
                // The new application is started only after the write and the checksum step have
                // both succeeded.
                if (!JumpToApplication())
                {
                    progressCallback?.Invoke(90, "애플리케이션으로 점프 실패");
                    return false;
                }

                progressCallback?.Invoke(100, "펌웨어 업로드 성공");
                return true;
            }
            catch (Exception ex)
            {
                progressCallback?.Invoke(0, "펌웨어 업로드 오류: " + ex.Message);
                return false;
            }
        }

        /// <summary>
        /// 자원 해제
        /// </summary>
        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }

        /// <summary>
        /// 리소스 정리
        /// </summary>
        /// <param name="disposing">관리형 리소스를 정리할지 여부</param>
        protected virtual void Dispose(bool disposing)
        {
            if (_isDisposed)
                return;

            if (disposing)
            {
                // Close runs before the disposed flag is set, because Close does nothing once the
                // flag is true.
                Close();
            }

            _isDisposed = true;
        }

        /// <summary>
        /// 명령 전송 및 응답 수신
        /// </summary>
        /// <param name="command">명령어</param>
        /// <param name="data">데이터</param>
        /// <returns>응답</returns>
        private BootloaderResponse SendCommand(byte command, byte[] data)
        {
            if (_serialPort == null || !_serialPort.IsOpen)
                throw new InvalidOperationException("시리얼 포트가 열려있지 않습니다");

            // The lock keeps one request and its reply together, and keeps Close from disposing
            // the port in the middle of an exchange.
            lock (_lockObject)
            {
                // 버퍼 비우기
                _serialPort.DiscardInBuffer();
                _serialPort.DiscardOutBuffer();

                // 헤더 + 명령
                int txLength = 0;
                // Request frame: AA 55 CMD LEN DATA CRC_H CRC_L EE. With no data this is 7 bytes.
                _txBuffer[txLength++] = HEADER_BYTE1;
                _txBuffer[txLength++] = HEADER_BYTE2;
                _txBuffer[txLength++] = command;

                // 데이터 길이
                int dataLength = (data != null) ? data.Length : 0;
                // The length field is a single byte.
                _txBuffer[txLength++] = (byte)(dataLength & 0xFF);

                // 데이터
                if (data != null && dataLength > 0)
                {
                    Array.Copy(data, 0, _txBuffer, txLength, dataLength);
                    txLength += dataLength;
                }

                // CRC 계산
                ushort crc = CalculateCRC16(_txBuffer, 2, txLength - 2);

                // CRC + 종료 바이트
                _txBuffer[txLength++] = (byte)((crc >> 8) & 0xFF);
                _txBuffer[txLength++] = (byte)(crc & 0xFF);
                _txBuffer[txLength++] = FOOTER_BYTE;

                // 전송
                _serialPort.Write(_txBuffer, 0, txLength);

                // 응답 받기
                return ReadResponse(command);
            }
        }

        /// <summary>
        /// 응답 읽기
        /// </summary>
        /// <param name="expectedCmd">예상 명령어</param>
        /// <returns>응답</returns>
        private BootloaderResponse ReadResponse(byte expectedCmd)
        {
            // 응답 대기 (지우기처럼 ReadTimeout을 늘린 명령은 그만큼 기다린다)
            int responseTimeout = Math.Max(CommandTimeout, _serialPort.ReadTimeout);
            int bytesRead = 0;
            byte[] buffer = new byte[RX_BUFFER_SIZE];
            DateTime startTime = DateTime.Now;
            bool headerFound = false;

            // The overall wait is bounded on the wall clock by CommandTimeout or, if longer, the
            // port's ReadTimeout. Each single read is bounded separately by the port's ReadTimeout.
            while (DateTime.Now.Subtract(startTime).TotalMilliseconds < responseTimeout)
            {
                try
                {
                    // 헤더 찾기
                    if (!headerFound)
                    {
                        byte b = (byte)_serialPort.ReadByte();
                        // Bytes before 0xAA are skipped. If 0xAA is not followed by 0x55, the
                        // search starts again with the next byte.
                        if (b == HEADER_BYTE1)
                        {
                            buffer[0] = b;
                            bytesRead = 1;

                            b = (byte)_serialPort.ReadByte();
                            if (b == HEADER_BYTE2)
                            {
                                buffer[1] = b;
                                bytesRead = 2;
                                headerFound = true;
                            }
                        }
                    }
                    else
                    {
                        // 명령어 + 상태 코드 읽기
                        if (bytesRead < 4)
                        {
                            byte[] temp = new byte[2];
                            // SerialPort.Read returns up to the requested count, so ReadExactly
                            // keeps reading until the bytes expected have all arrived.
                            if (ReadExactly(temp, 0, 2) == 2)
                            {
                                buffer[2] = temp[0]; // 명령어
                                buffer[3] = temp[1]; // 상태 코드
                                bytesRead = 4;
                            }
                        }

                        // 데이터 길이 읽기
                        if (bytesRead == 4)
                        {
                            byte b = (byte)_serialPort.ReadByte();
                            buffer[4] = b;
                            bytesRead = 5;

                            int dataLength = b;

                            // 데이터 읽기
                            if (dataLength > 0)
                            {
                                // A reply can carry at most 255 data bytes, which fits in the
                                // 1024-byte buffer together with the 8 framing bytes.
                                if (ReadExactly(buffer, 5, dataLength) == dataLength)
                                {
                                    bytesRead = 5 + dataLength;
                                }
                            }

                            // CRC와 종료 바이트 읽기
                            if (bytesRead == 5 + dataLength)
                            {
                                byte[] tail = new byte[3];
                                if (ReadExactly(tail, 0, 3) == 3)
                                {
                                    buffer[bytesRead++] = tail[0];
                                    buffer[bytesRead++] = tail[1];
                                    buffer[bytesRead++] = tail[2];

                                    // 종료 바이트 확인
                                    if (tail[2] == FOOTER_BYTE)
                                    {
                                        return ParseResponse(buffer, bytesRead);
                                    }
                                }
                            }
                        }
                    }
                }
                catch (TimeoutException)
                {
                    // 타임아웃 무시
                    Thread.Sleep(10);
                }
            }

            // 타임아웃
            return new BootloaderResponse { Command = expectedCmd, Status = BL_RESP_ERROR, Data = null };
        }

        /// <summary>
        /// count 바이트가 모두 올 때까지 읽기 (각 읽기는 ReadTimeout으로 제한)
        /// </summary>
        private int ReadExactly(byte[] buffer, int offset, int count)
        {
            int total = 0;
            while (total < count)
            {
                total += _serialPort.Read(buffer, offset + total, count - total);
            }
            return total;
        }

        /// <summary>
        /// 응답 파싱
        /// </summary>
        /// <param name="buffer">응답 버퍼</param>
        /// <param name="length">응답 길이</param>
        /// <returns>파싱된 응답</returns>
        private BootloaderResponse ParseResponse(byte[] buffer, int length)
        {
            BootloaderResponse response = new BootloaderResponse();

            // 최소 응답: [AA 55 CMD STATUS LEN CRC16_H CRC16_L EE] = 8 바이트
            if (length < 8 || buffer[0] != HEADER_BYTE1 || buffer[1] != HEADER_BYTE2 || buffer[length - 1] != FOOTER_BYTE)
            {
                response.Command = 0;
                response.Status = BL_RESP_ERROR;
                return response;
            }

            response.Command = buffer[2];
            response.Status = buffer[3];

            // 데이터 길이
            int dataLength = buffer[4];

            // CRC 확인
            ushort receivedCrc = (ushort)((buffer[length - 3] << 8) | buffer[length - 2]);
            // The CRC covers CMD, STATUS, LEN and DATA, which is length - 5 bytes. An 8-byte reply
            // with no data checks 3 bytes.
            ushort calculatedCrc = CalculateCRC16(buffer, 2, length - 5);

            if (receivedCrc != calculatedCrc)
            {
                // On a CRC mismatch the device's status is replaced with CRC_ERROR and Data stays
                // null, so callers treat the reply as failed.
                response.Status = BL_RESP_CRC_ERROR;
                return response;
            }

            // 데이터 추출
            if (dataLength > 0)
            {
                response.Data = new byte[dataLength];
                Array.Copy(buffer, 5, response.Data, 0, dataLength);
            }

            return response;
        }

        /// <summary>
        /// CRC16 테이블 생성
        /// </summary>
        /// <returns>CRC16 테이블</returns>
        private ushort[] GenerateCRC16Table()
        {
            ushort[] table = new ushort[256];
            // Polynomial 0x1021 with an initial value of 0, no bit reflection and no final XOR
            // (the CRC-16/XMODEM parameters). The device must use the same settings.
            const ushort polynomial = 0x1021;

            for (int i = 0; i < 256; i++)
            {
                // The table index is placed in the top byte, then shifted through 8 bits
                // MSB-first.
                ushort remainder = (ushort)(i << 8);
                for (int j = 0; j < 8; j++)
                {
                    if ((remainder & 0x8000) != 0)
                    {
                        remainder = (ushort)((remainder << 1) ^ polynomial);
                    }
                    else
                    {
                        remainder <<= 1;
                    }
                }
                table[i] = remainder;
            }

            return table;
        }

        /// <summary>
        /// CRC16 계산
        /// </summary>
        /// <param name="data">데이터</param>
        /// <param name="offset">시작 오프셋</param>
        /// <param name="length">길이</param>
        /// <returns>CRC16 값</returns>
        private ushort CalculateCRC16(byte[] data, int offset, int length)
        {
            ushort crc = 0;

            for (int i = 0; i < length; i++)
            {
                // One table lookup per byte: the index is the CRC's high byte XORed with the next
                // data byte.
                crc = (ushort)((crc << 8) ^ _crc16Table[((crc >> 8) ^ data[offset + i]) & 0xFF]);
            }

            return crc;
        }
    }

    /// <summary>
    /// 부트로더 응답 정보
    /// </summary>
    internal class BootloaderResponse
    {
        /// <summary>
        /// 응답을 받은 명령어
        /// </summary>
        public byte Command { get; set; }

        /// <summary>
        /// 응답 상태 코드
        /// </summary>
        public byte Status { get; set; }

        /// <summary>
        /// 응답 데이터
        /// </summary>
        public byte[] Data { get; set; }
    }

    /// <summary>
    /// 부트로더 정보
    /// </summary>
    internal class BootloaderInfo
    {
        /// <summary>
        /// 부트로더 버전
        /// </summary>
        public string Version { get; set; }

        /// <summary>
        /// 애플리케이션 시작 주소
        /// </summary>
        public uint AppStartAddress { get; set; }

        /// <summary>
        /// 플래시 크기
        /// </summary>
        public uint FlashSize { get; set; }
    }
}
