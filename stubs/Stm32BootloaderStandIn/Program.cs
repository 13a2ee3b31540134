// STM32 부트로더 장치 대역 (stand-in)
// A stand-in for the STM32 bootloader device, for the tests and for trying the program without the
// hardware. It answers the frames of src/STM32BootloaderClient.cs on a serial port and keeps a
// flash image in memory: erase, write and verify work on that image, with the same CRC-16 as the
// client.
// 사용법: dotnet run --project stubs/Stm32BootloaderStandIn -- <포트>
using System;
using System.IO.Ports;
using System.Threading;

namespace zalviNix.Stubs
{
    public class Stm32BootloaderStandIn : IDisposable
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

        // 플래시 구성: 0x08000000부터 128 KiB, 애플리케이션은 0x08008000부터
        public const uint FLASH_BASE = 0x08000000;
        public const uint APP_START_ADDRESS = 0x08008000;
        private const int FLASH_SIZE_KB = 128;
        private const byte VERSION_MAJOR = 1;
        private const byte VERSION_MINOR = 0;

        private readonly SerialPort _serialPort;
        private Thread _thread;
        private volatile bool _running;

        /// <summary>
        /// 플래시 이미지 (인덱스 0 = FLASH_BASE)
        /// </summary>
        public byte[] Flash { get; } = new byte[FLASH_SIZE_KB * 1024];

        public static void Main(string[] args)
        {
            if (args.Length < 1)
            {
                Console.WriteLine("사용법: Stm32BootloaderStandIn <포트>");
                return;
            }

            using (Stm32BootloaderStandIn standIn = new Stm32BootloaderStandIn(args[0]))
            {
                standIn.Start();
                Console.WriteLine($"{args[0]} 에서 부트로더 응답 중 (Ctrl+C로 종료)");
                Thread.Sleep(Timeout.Infinite);
            }
        }

        public Stm32BootloaderStandIn(string portName)
        {
            // 지워진 플래시는 0xFF
            Array.Fill(Flash, (byte)0xFF);
            _serialPort = new SerialPort(portName, 115200, Parity.None, 8, StopBits.One)
            {
                ReadTimeout = 100
            };
        }

        /// <summary>
        /// 포트를 열고 수신 스레드 시작
        /// </summary>
        public void Start()
        {
            _serialPort.Open();
            _running = true;
            _thread = new Thread(Run) { IsBackground = true };
            _thread.Start();
        }

        public void Dispose()
        {
            _running = false;
            _thread?.Join();
            _serialPort.Dispose();
        }

        private void Run()
        {
            try
            {
                while (_running)
                {
                    HandleFrame();
                }
            }
            catch (OperationCanceledException)
            {
                // 종료
            }
        }

        /// <summary>
        /// 요청 한 개 읽기 및 응답: AA 55 CMD LEN DATA CRC_H CRC_L EE
        /// </summary>
        private void HandleFrame()
        {
            // 헤더 찾기
            if (ReadByte() != HEADER_BYTE1 || ReadByte() != HEADER_BYTE2)
                return;

            // CRC는 CMD, LEN, DATA에 대해 계산
            byte command = ReadByte();
            byte length = ReadByte();
            byte[] frame = new byte[2 + length];
            frame[0] = command;
            frame[1] = length;
            for (int i = 0; i < length; i++)
            {
                frame[2 + i] = ReadByte();
            }

            ushort receivedCrc = (ushort)(ReadByte() << 8);
            receivedCrc |= ReadByte();
            if (ReadByte() != FOOTER_BYTE)
                return;

            if (receivedCrc != CalculateCRC16(frame, 0, frame.Length))
            {
                SendResponse(command, BL_RESP_CRC_ERROR, null);
                return;
            }

            byte[] data = new byte[length];
            Array.Copy(frame, 2, data, 0, length);

            switch (command)
            {
                case BL_CMD_CONNECT:
                case BL_CMD_RESET:
                case BL_CMD_JUMP:
                    SendResponse(command, BL_RESP_OK, null);
                    break;

                case BL_CMD_GET_INFO:
                    // 버전, 4바이트 시작 주소, 2바이트 플래시 크기(KiB), 모두 big-endian
                    SendResponse(command, BL_RESP_OK, new byte[]
                    {
                        VERSION_MAJOR, VERSION_MINOR,
                        (byte)((APP_START_ADDRESS >> 24) & 0xFF), (byte)((APP_START_ADDRESS >> 16) & 0xFF),
                        (byte)((APP_START_ADDRESS >> 8) & 0xFF), (byte)(APP_START_ADDRESS & 0xFF),
                        (byte)((FLASH_SIZE_KB >> 8) & 0xFF), (byte)(FLASH_SIZE_KB & 0xFF)
                    });
                    break;

                case BL_CMD_ERASE:
                    // 애플리케이션 영역 전체를 0xFF로
                    int appOffset = (int)(APP_START_ADDRESS - FLASH_BASE);
                    Array.Fill(Flash, (byte)0xFF, appOffset, Flash.Length - appOffset);
                    SendResponse(command, BL_RESP_OK, null);
                    break;

                case BL_CMD_WRITE:
                    // 4바이트 주소 + 데이터
                    if (length < 4 || !InAppArea(ReadUInt32(data, 0), length - 4))
                    {
                        SendResponse(command, BL_RESP_ERROR, null);
                        break;
                    }
                    Array.Copy(data, 4, Flash, ReadUInt32(data, 0) - FLASH_BASE, length - 4);
                    SendResponse(command, BL_RESP_OK, null);
                    break;

                case BL_CMD_VERIFY:
                    // 4바이트 주소 + 4바이트 길이, 응답은 그 범위의 CRC-16
                    if (length < 8 || !InAppArea(ReadUInt32(data, 0), ReadUInt32(data, 4)))
                    {
                        SendResponse(command, BL_RESP_ERROR, null);
                        break;
                    }
                    ushort crc = CalculateCRC16(Flash, (int)(ReadUInt32(data, 0) - FLASH_BASE), (int)ReadUInt32(data, 4));
                    SendResponse(command, BL_RESP_OK, new byte[] { (byte)(crc >> 8), (byte)crc });
                    break;

                default:
                    SendResponse(command, BL_RESP_INVALID_CMD, null);
                    break;
            }
        }

        /// <summary>
        /// 응답 전송: AA 55 CMD STATUS LEN DATA CRC_H CRC_L EE, CRC는 CMD부터 DATA까지
        /// </summary>
        private void SendResponse(byte command, byte status, byte[] data)
        {
            int dataLength = (data != null) ? data.Length : 0;
            byte[] frame = new byte[8 + dataLength];
            frame[0] = HEADER_BYTE1;
            frame[1] = HEADER_BYTE2;
            frame[2] = command;
            frame[3] = status;
            frame[4] = (byte)dataLength;
            if (dataLength > 0)
            {
                Array.Copy(data, 0, frame, 5, dataLength);
            }

            ushort crc = CalculateCRC16(frame, 2, 3 + dataLength);
            frame[5 + dataLength] = (byte)(crc >> 8);
            frame[6 + dataLength] = (byte)crc;
            frame[7 + dataLength] = FOOTER_BYTE;

            _serialPort.Write(frame, 0, frame.Length);
        }

        private static bool InAppArea(uint address, long length)
        {
            return address >= APP_START_ADDRESS && address + length <= FLASH_BASE + FLASH_SIZE_KB * 1024L;
        }

        private static uint ReadUInt32(byte[] data, int offset)
        {
            return (uint)(data[offset] << 24 | data[offset + 1] << 16 | data[offset + 2] << 8 | data[offset + 3]);
        }

        /// <summary>
        /// 한 바이트 읽기, 종료되면 OperationCanceledException
        /// </summary>
        private byte ReadByte()
        {
            while (true)
            {
                if (!_running)
                    throw new OperationCanceledException();

                try
                {
                    return (byte)_serialPort.ReadByte();
                }
                catch (TimeoutException)
                {
                    // 다시 대기
                }
            }
        }

        /// <summary>
        /// CRC-16/XMODEM: 다항식 0x1021, 초기값 0, 반사 없음
        /// </summary>
        private static ushort CalculateCRC16(byte[] data, int offset, int length)
        {
            ushort crc = 0;

            for (int i = 0; i < length; i++)
            {
                crc ^= (ushort)(data[offset + i] << 8);
                for (int j = 0; j < 8; j++)
                {
                    crc = ((crc & 0x8000) != 0) ? (ushort)((crc << 1) ^ 0x1021) : (ushort)(crc << 1);
                }
            }

            return crc;
        }
    }
}
