namespace zalviNix.Properties
{
    internal sealed partial class Settings : System.Configuration.ApplicationSettingsBase
    {
        private static Settings defaultInstance = (Settings)Synchronized(new Settings());

        public static Settings Default
        {
            get { return defaultInstance; }
        }

        [System.Configuration.UserScopedSetting]
        [System.Configuration.DefaultSettingValue("")]
        public string ProgramServerPath
        {
            get { return (string)this["ProgramServerPath"]; }
            set { this["ProgramServerPath"] = value; }
        }

        [System.Configuration.UserScopedSetting]
        [System.Configuration.DefaultSettingValue("")]
        public string BootloaderLocalPath
        {
            get { return (string)this["BootloaderLocalPath"]; }
            set { this["BootloaderLocalPath"] = value; }
        }

        [System.Configuration.UserScopedSetting]
        [System.Configuration.DefaultSettingValue("")]
        public string BootloaderServerPath
        {
            get { return (string)this["BootloaderServerPath"]; }
            set { this["BootloaderServerPath"] = value; }
        }

        [System.Configuration.UserScopedSetting]
        [System.Configuration.DefaultSettingValue("")]
        public string FirmwareBinLocalPath
        {
            get { return (string)this["FirmwareBinLocalPath"]; }
            set { this["FirmwareBinLocalPath"] = value; }
        }

        [System.Configuration.UserScopedSetting]
        [System.Configuration.DefaultSettingValue("")]
        public string FirmwareHexLocalPath
        {
            get { return (string)this["FirmwareHexLocalPath"]; }
            set { this["FirmwareHexLocalPath"] = value; }
        }

        [System.Configuration.UserScopedSetting]
        [System.Configuration.DefaultSettingValue("")]
        public string FirmwareServerPath
        {
            get { return (string)this["FirmwareServerPath"]; }
            set { this["FirmwareServerPath"] = value; }
        }

        [System.Configuration.ApplicationScopedSetting]
        [System.Configuration.DefaultSettingValue("9152")]
        public string UploadPassword
        {
            get { return (string)this["UploadPassword"]; }
        }
    }
}
