using System;

namespace zalviNix.Controls
{
    /// <summary>
    /// 로그 메시지 이벤트 인수 클래스
    /// </summary>
    public class LogMessageEventArgs : EventArgs
    {
        /// <summary>
        /// Set only by the constructor, so listeners cannot alter the message.
        /// </summary>
        public string Message { get; private set; }

        /// <summary>
        /// A null message is stored as given, without a check.
        /// </summary>
        public LogMessageEventArgs(string message)
        {
            Message = message;
        }
    }
}
