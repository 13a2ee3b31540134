using System;

namespace zalviNix
{
    /// <summary>
    /// 시리얼 로그의 한 항목 (수신, 송신, 에러, 시스템)
    /// </summary>
    public class LogEntry
    {
        public LogType Type { get; set; }
        public DateTime Timestamp { get; set; }

        /// <summary>
        /// 수신된 원본 바이트. 처리 스레드가 줄로 바꾸기 전의 항목에만 있다.
        /// </summary>
        public byte[] Data { get; set; }

        /// <summary>
        /// 화면과 로그 파일에 쓰는 한 줄 (시간, 송수신 표시 포함)
        /// </summary>
        public string Text { get; set; }
    }
}
