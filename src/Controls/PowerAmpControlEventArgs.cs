using System;

namespace zalviNix.Controls
{
    /// <summary>
    /// 전력 증폭기 제어 이벤트 인수
    /// Payload of every command the control raises: the command kind plus its JSON body.
    /// </summary>
    public class PowerAmpControlEventArgs : EventArgs
    {
        /// <summary>
        /// 명령 유형
        /// </summary>
        public PowerAmpCommandType CommandType { get; set; }
        
        /// <summary>
        /// 뱅크 번호
        /// </summary>
        public int BankNum { get; set; }
        
        /// <summary>
        /// HPA 설정값 (-128-127)
        /// </summary>
        public int HpaSet { get; set; }
        
        /// <summary>
        /// 게인 상승 여부
        /// </summary>
        public bool IsHigh { get; set; }
        
        /// <summary>
        /// 게인 하강 여부
        /// </summary>
        public bool IsLow { get; set; }
        
        /// <summary>
        /// 오프셋 설정
        /// </summary>
        public PowerAmpOffsetSettings? OffsetSettings { get; set; }
        
        /// <summary>
        /// 알람 임계값 설정
        /// </summary>
        public AlarmThresholdSettings? AlarmThreshold { get; set; }
        
        /// <summary>
        /// JSON 데이터 (RFA 상태 응답 처리용)
        /// </summary>
        public string? JsonData { get; set; }
    }
} 
