namespace zalviNix
{
    /// <summary>
    /// 로그 메시지의 유형을 정의하는 상수
    /// </summary>
    public enum LogType
    {
        /// <summary>
        /// The numeric values are fixed explicitly. Keep them stable if they are stored or compared
        /// as integers.
        /// </summary>
        Sent = 0,      // 송신 메시지
        Received = 1,  // 수신 메시지
        Error = 2,     // 에러 메시지
        System = 3     // 시스템 메시지
    }

    /// <summary>
    /// 에러 메시지의 유형을 정의하는 상수
    /// </summary>
    public enum ErrorType
    {
        /// <summary>
        /// The codes are explicit, so new kinds must take unused numbers rather than reorder
        /// existing ones.
        /// </summary>
        ConnectionError = 0,  // 연결 에러
        SendError = 1,        // 전송 에러
        ReadError = 2,        // 읽기 에러
        TimeoutError = 3,     // 타임아웃 에러
        GeneralError = 4,     // 일반 에러
        Critical = 5,         // 치명적 에러
        Overrun = 6           // 오버런 에러
    }
}
