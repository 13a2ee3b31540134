using Newtonsoft.Json;

namespace zalviNix.Controls
{
    /// <summary>
    /// LNA 상태 정보를 담는 클래스
    /// </summary>
    public class LnaStatusData
    {
        /// <summary>
        /// Plain settable properties with no validation; any range the device places on these
        /// values is not checked here.
        /// </summary>
        public int TxBankNum { get; set; }
        public int HpaSet { get; set; }
        public int RxBankNum { get; set; }
        public int LnaSet { get; set; }
        public int Year { get; set; }
        public int Month { get; set; }
        public int Day { get; set; }
        public string? OutLevel { get; set; }
        public string? InSwitchCurrentStatus { get; set; }
        public string? OutSwitchCurrentStatus { get; set; }
        public string? VoltageStatus { get; set; }
        public string? DcCurrentStatus { get; set; }
        public string? DeviceStatus { get; set; }
    }

    /// <summary>
    /// 전력 증폭기 추가 설정 정보를 담는 클래스
    /// </summary>
    public class PowerAmpAdditionalSettings
    {
        /// <summary>
        /// Every flag defaults to false, so an instance that is never filled in reads as all
        /// settings off.
        /// </summary>
        public bool MainTrVoltageHigh { get; set; }
        public bool MainTrCurrentHigh { get; set; }
        public bool DriveTrCurrentHigh { get; set; }
        public bool OutputLevelHigh { get; set; }
        public bool LowGainEnabled { get; set; }
        public bool TemperatureThresholdHigh { get; set; }
        /// <summary>
        /// DrvEnabled and AmpEnabled are not read by the control.
        /// </summary>
        public bool DrvEnabled { get; set; }
        public bool AmpEnabled { get; set; }
    }
    
    /// <summary>
    /// 전력 증폭기 오프셋 설정 클래스
    /// Defaults match the control's own offset field defaults: 0.0 for RF input, 0.3 for RF output
    /// and 1.0 for DPD output.
    /// </summary>
    public class PowerAmpOffsetSettings
    {
        /// <summary>
        /// RF Input Offset Ch1
        /// </summary>
        public double RfInputOffsetCh1 { get; set; }
        
        /// <summary>
        /// RF Input Offset Ch10
        /// </summary>
        public double RfInputOffsetCh10 { get; set; }
        
        /// <summary>
        /// RF Output Offset Ch1
        /// </summary>
        public double RfOutputOffsetCh1 { get; set; } = 0.3;
        
        /// <summary>
        /// RF Output Offset Ch10
        /// </summary>
        public double RfOutputOffsetCh10 { get; set; } = 0.3;
        
        /// <summary>
        /// DPD Output Offset Ch1
        /// </summary>
        public double DpdOutputOffsetCh1 { get; set; } = 1.0;
        
        /// <summary>
        /// DPD Output Offset Ch10
        /// </summary>
        public double DpdOutputOffsetCh10 { get; set; } = 1.0;
    }
    
    /// <summary>
    /// 알람 임계값 설정 클래스
    /// </summary>
    public class AlarmThresholdSettings
    {
        /// <summary>
        /// 알람 유형 ("INPUT_POWER_LOW_ALARM", "OUTPUT_POWER_HIGH_ALARM" 등)
        /// </summary>
        public string AlarmType { get; set; } = string.Empty;
        
        /// <summary>
        /// 최소 임계값
        /// </summary>
        public double? MinValue { get; set; }
        
        /// <summary>
        /// 최대 임계값
        /// </summary>
        public double? MaxValue { get; set; }
        
        /// <summary>
        /// JSON 문자열로 변환
        /// </summary>
        public string ToJson()
        {
            // Serializes an anonymous object, so the output keys are exactly AlarmType, MinValue
            // and MaxValue; a null MinValue or MaxValue is written as JSON null rather than left
            // out.
            return Newtonsoft.Json.JsonConvert.SerializeObject(new { 
                AlarmType = AlarmType, 
                MinValue = MinValue, 
                MaxValue = MaxValue 
            });
        }
    }

    /// <summary>
    /// 알람 임계값 응답 JSON 파싱용 클래스
    /// </summary>
    public class AlarmThresholdResponse
    {
        /// <summary>
        /// Lower-case property names match the keys of the response JSON as they stand; renaming
        /// them changes which keys bind during deserialization.
        /// </summary>
        public ResponseData response { get; set; } = null!;
    }

    /// <summary>
    /// 응답 데이터 클래스
    /// </summary>
    public class ResponseData
    {
        /// <summary>
        /// Defaults to an empty string, so a response without "cmd" leaves a non-null value.
        /// </summary>
        public string cmd { get; set; } = string.Empty;
        /// <summary>
        /// Left false when the response carries no "status" key, so a missing field reads as
        /// failure.
        /// </summary>
        public bool status { get; set; }
        public string message { get; set; } = string.Empty;
    }
} 
