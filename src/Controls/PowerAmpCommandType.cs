namespace zalviNix.Controls;

/// <summary>
/// Power Amp 제어를 위한 명령 타입 열거형
/// </summary>
public enum PowerAmpCommandType
{
    // Power Amp 제어 명령들
    SET_PAA_TX_BANK = 0x2201,              // 2201 Power Amp Tx 대역 설정
    /// <summary>
    /// Each value is the command code itself, and the hex in each comment mirrors it. The codes run
    /// consecutively from 0x2201.
    /// </summary>
    SET_PAA_HPA = 0x2202,                  // 2202 Power Amp HPA 설정
    SET_MAIN_TR_VOLTAGE = 0x2203,          // 2203 Main TR Voltage 설정
    SET_MAIN_TR_CURRENT = 0x2204,          // 2204 Main TR Current 설정
    SET_DRIVE_TR_CURRENT = 0x2205,         // 2205 Drive TR Current 설정
    SET_OUTPUT_LEVEL = 0x2206,             // 2206 Output Level 설정
    SET_LOW_GAIN = 0x2207,                 // 2207 Low Gain 설정
    SET_TEMPERATURE_THRESHOLD = 0x2208,    // 2208 Temperature Threshold 설정
    SET_ALL_OFFSETS = 0x2209,              // 2209 All Offsets 설정
    SET_ALARM_THRESHOLD = 0x220A,          // 220A Alarm Threshold 설정
    /// <summary>
    /// This is the only read command. It reads back the threshold that 0x220A sets.
    /// </summary>
    GET_ALARM_THRESHOLD = 0x220B,          // 220B Alarm Threshold 읽기
}
