/*
 * Defines the JSON shape of a power amplifier status message for Newtonsoft.Json. PowerAmpMessage
 * wraps one PowerAmpStatus under "paa_status", and that status nests groups of levels, voltages,
 * currents and ADC readings. Each JsonProperty binds a snake_case key to its property, so the C#
 * names can change freely but changing a key string changes which JSON field is read or written.
 * Nested groups are reference types, so any absent key leaves that group null after
 * deserialization.
 */
using Newtonsoft.Json;

namespace zalviNix.Models
{
    /// <summary>
    /// All three levels are plain ints, so a missing key leaves the level at 0, which cannot be
    /// told apart from a real zero reading.
    /// </summary>
    public class PowerAmpLevels
    {
        [JsonProperty("aft_in_level")]
        public int AftInLevel { get; set; }

        [JsonProperty("aft_out_level")]
        public int AftOutLevel { get; set; }

        [JsonProperty("cpd_out_level")]
        public int CpdOutLevel { get; set; }
    }

    public class PowerAmpVoltages
    {
        [JsonProperty("main_voltage")]
        public int MainVoltage { get; set; }

        [JsonProperty("in_switch_voltage")]
        public int InSwitchVoltage { get; set; }

        [JsonProperty("out_switch_voltage")]
        public int OutSwitchVoltage { get; set; }
    }

    public class PowerAmpCurrents
    {
        [JsonProperty("main_tr_current")]
        public int MainTrCurrent { get; set; }

        [JsonProperty("drive_tr_current")]
        public int DriveTrCurrent { get; set; }

        [JsonProperty("in_switch_dc_current")]
        public int InSwitchDcCurrent { get; set; }

        [JsonProperty("out_switch_dc_current")]
        public int OutSwitchDcCurrent { get; set; }
    }

    // ADC Data Structures
    public class TemperatureData
    {
        /// <summary>
        /// Both fields of every ADC reading class are doubles, so fractional JSON numbers keep
        /// their precision and integer JSON numbers convert as well.
        /// </summary>
        [JsonProperty("voltage")]
        public double Voltage { get; set; }
        
        [JsonProperty("scaled")]
        public double Scaled { get; set; }
    }

    public class DriveCurrentData
    {
        [JsonProperty("voltage")]
        public double Voltage { get; set; }
        
        [JsonProperty("scaled")]
        public double Scaled { get; set; }
    }

    public class PaBiasData
    {
        [JsonProperty("voltage")]
        public double Voltage { get; set; }
        
        [JsonProperty("scaled")]
        public double Scaled { get; set; }
    }

    public class PaCurrentData
    {
        [JsonProperty("voltage")]
        public double Voltage { get; set; }
        
        [JsonProperty("scaled")]
        public double Scaled { get; set; }
    }

    public class TxInputDetData
    {
        [JsonProperty("voltage")]
        public double Voltage { get; set; }
        
        [JsonProperty("scaled")]
        public double Scaled { get; set; }
    }

    public class TxOutputDetData
    {
        [JsonProperty("voltage")]
        public double Voltage { get; set; }
        
        [JsonProperty("scaled")]
        public double Scaled { get; set; }
    }

    public class TxVswrDetData
    {
        [JsonProperty("voltage")]
        public double Voltage { get; set; }
        
        [JsonProperty("scaled")]
        public double Scaled { get; set; }
    }

    public class InputSwBiasData
    {
        [JsonProperty("voltage")]
        public double Voltage { get; set; }
        
        [JsonProperty("scaled")]
        public double Scaled { get; set; }
    }

    public class InputSwCurrentData
    {
        [JsonProperty("voltage")]
        public double Voltage { get; set; }
        
        [JsonProperty("scaled")]
        public double Scaled { get; set; }
    }

    public class OutputSwBiasData
    {
        [JsonProperty("voltage")]
        public double Voltage { get; set; }
        
        [JsonProperty("scaled")]
        public double Scaled { get; set; }
    }

    public class OutputSwCurrentData
    {
        [JsonProperty("voltage")]
        public double Voltage { get; set; }
        
        [JsonProperty("scaled")]
        public double Scaled { get; set; }
    }

    /// <summary>
    /// Each of the eleven ADC channels sits under its own key as a separate object with the same
    /// voltage and scaled pair. A channel missing from the JSON stays null, so code reading Voltage
    /// or Scaled must check the channel object first.
    /// </summary>
    public class PowerAmpAdcValues
    {
        [JsonProperty("temperature")]
        public TemperatureData Temperature { get; set; }

        [JsonProperty("drive_current")]
        public DriveCurrentData DriveCurrent { get; set; }

        [JsonProperty("pa_bias")]
        public PaBiasData PaBias { get; set; }

        [JsonProperty("pa_current")]
        public PaCurrentData PaCurrent { get; set; }

        [JsonProperty("tx_input_det")]
        public TxInputDetData TxInputDet { get; set; }

        [JsonProperty("tx_output_det")]
        public TxOutputDetData TxOutputDet { get; set; }

        [JsonProperty("tx_vswr_det")]
        public TxVswrDetData TxVswrDet { get; set; }

        [JsonProperty("input_sw_bias")]
        public InputSwBiasData InputSwBias { get; set; }

        [JsonProperty("input_sw_current")]
        public InputSwCurrentData InputSwCurrent { get; set; }

        [JsonProperty("output_sw_bias")]
        public OutputSwBiasData OutputSwBias { get; set; }

        [JsonProperty("output_sw_current")]
        public OutputSwCurrentData OutputSwCurrent { get; set; }
    }

    /// <summary>
    /// Status codes are bare ints and status_bits stays a raw string. Nothing in this class decodes
    /// their meaning, and the nested groups may each be null when their keys are absent.
    /// </summary>
    public class PowerAmpStatus
    {
        [JsonProperty("device_id")]
        public string DeviceId { get; set; }

        [JsonProperty("device_status")]
        public int DeviceStatus { get; set; }

        [JsonProperty("hpa_status")]
        public int HpaStatus { get; set; }

        [JsonProperty("bank_status")]
        public int BankStatus { get; set; }

        [JsonProperty("levels")]
        public PowerAmpLevels Levels { get; set; }

        /// <summary>
        /// Unlike the integer level, voltage and current fields, this is a double, so a fractional
        /// value in the JSON is kept.
        /// </summary>
        [JsonProperty("vswr")]
        public double Vswr { get; set; }

        [JsonProperty("voltages")]
        public PowerAmpVoltages Voltages { get; set; }

        [JsonProperty("currents")]
        public PowerAmpCurrents Currents { get; set; }

        /// <summary>
        /// Kept exactly as the JSON text, with no bit parsing at this level.
        /// </summary>
        [JsonProperty("status_bits")]
        public string StatusBits { get; set; }

        [JsonProperty("adc_values")]
        public PowerAmpAdcValues AdcValues { get; set; }

        /// <summary>
        /// This field and hpa_enabled below are nullable, so a missing key reads as null. That
        /// separates an absent value from channel 0 or false, which the plain int fields cannot do.
        /// </summary>
        [JsonProperty("active_channel")]
        public int? ActiveChannel { get; set; }
        
        // HPA 전원 상태
        [JsonProperty("hpa_enabled")]
        public bool? HpaEnabled { get; set; }
    }

    /// <summary>
    /// Top-level envelope for the whole message. If the JSON has no "paa_status" object, PaaStatus
    /// stays null and no status data is available.
    /// </summary>
    public class PowerAmpMessage
    {
        [JsonProperty("paa_status")]
        public PowerAmpStatus PaaStatus { get; set; }
    }
} 
