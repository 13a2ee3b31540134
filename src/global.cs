/*
 * Static configuration for the program: fixed connection values for the update server and the
 * source repository, application folders under the executable's directory, and path properties
 * backed by settings. Each settings-backed property reads Properties.Settings.Default and returns
 * a built-in path if that read throws. version derives the running build's version string, and
 * CompareVersions and IsUpdateRequired use it to decide whether a server version is newer.
 */
using System;
using System.IO;
using System.Reflection;

namespace zalviNix
{
    public static class global
    {
        // FTP 서버 설정
        public static string ftpServer = "ftp-server.example";
        /// <summary>
        /// Reads the same setting with the same fallback as programServerPath, so the two return
        /// the same value.
        /// </summary>
        public static string ftpRemotePath
        {
            get
            {
                try
                {
                    // The fallback is used only when reading the setting throws; an empty or null
                    // setting is returned as is.
                    return Properties.Settings.Default.ProgramServerPath;
                }
                catch
                {
                    return "/homes/ftpuser/TORDERO/Tordero_mirozo_4Device/winOTA";
                }
            }
        }
        public static string ftpUserName = "ftpuser";
        public static string ftpPassword = "<FTP_PASSWORD>";
        public static int ftpPort = 33321;

        // GitHub 설정
        public static string GitHubOwner = "example-owner";
        public static string GitHubRepo = "WPF_zalviNix";
        public static string GitHubToken = "<GITHUB_TOKEN>";

        // 로그 파일 경로
        public static string logPath = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Logs");

        // 백업 파일 경로
        public static string backupPath = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Backups");

        // 설정 파일 경로
        public static string configPath = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Config");

        /// <summary>
        /// Prefers the informational version and cuts it at the first '+', so 1.4.2+abc becomes
        /// 1.4.2.
        /// </summary>
        public static string version
        {
            get
            {
                try
                {
                    // 먼저 AssemblyInformationalVersion을 확인 (더 정확한 버전 정보)
                    var assembly = System.Reflection.Assembly.GetExecutingAssembly();
                    var informationalVersion = assembly.GetCustomAttribute<System.Reflection.AssemblyInformationalVersionAttribute>()?.InformationalVersion;
                    
                    if (!string.IsNullOrEmpty(informationalVersion))
                    {
                        // +sha.commit 부분 제거
                        return informationalVersion.Split('+')[0];
                    }

                    // AssemblyInformationalVersion이 없으면 일반 버전 확인
                    var versionObj = assembly.GetName().Version;
                    return $"{versionObj.Major}.{versionObj.Minor}.{versionObj.Build}";
                }
                catch
                {
                    // Any failure yields 0.0.0, which compares lower than any parsable server
                    // version above it, so an update is then reported as required.
                    return "0.0.0";
                }
            }
        }

        // 버전 비교 메서드
        public static int CompareVersions(string version1, string version2)
        {
            try
            {
                // Version needs two to four numeric parts; input such as 1 or 1.2.0-beta throws,
                // and the method returns 0, the same as equal.
                Version v1 = new Version(version1);
                Version v2 = new Version(version2);
                // Missing parts count as lower, so 1.2.0 compares above 1.2.
                return v1.CompareTo(v2);
            }
            catch
            {
                return 0;
            }
        }

        // 현재 버전이 서버 버전보다 낮은지 확인
        public static bool IsUpdateRequired(string serverVersion)
        {
            string currentVersion = version;
            // The server version goes first, so a positive result means the server is newer: 1.5.0
            // against 1.4.2 returns true, and an unparsable version returns false.
            return CompareVersions(serverVersion, currentVersion) > 0;
        }

        // Settings 기본값
        public static string programServerPath
        {
            get
            {
                try
                {
                    return Properties.Settings.Default.ProgramServerPath;
                }
                catch
                {
                    return "/homes/ftpuser/TORDERO/Tordero_mirozo_4Device/winOTA";
                }
            }
        }

        /// <summary>
        /// Local fallbacks sit under the executable's directory.
        /// </summary>
        public static string bootloaderLocalPath
        {
            get
            {
                try
                {
                    return Properties.Settings.Default.BootloaderLocalPath;
                }
                catch
                {
                    return Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Bootloader");
                }
            }
        }

        /// <summary>
        /// The bootloader and firmware server fallbacks are subfolders of the program-path
        /// fallback.
        /// </summary>
        public static string bootloaderServerPath
        {
            get
            {
                try
                {
                    return Properties.Settings.Default.BootloaderServerPath;
                }
                catch
                {
                    return "/homes/ftpuser/TORDERO/Tordero_mirozo_4Device/winOTA/Bootloader";
                }
            }
        }

        public static string firmwareBinLocalPath
        {
            get
            {
                try
                {
                    return Properties.Settings.Default.FirmwareBinLocalPath;
                }
                catch
                {
                    return Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Firmware");
                }
            }
        }

        /// <summary>
        /// Falls back to the same Firmware folder as firmwareBinLocalPath, so bin and hex files
        /// share it unless settings differ.
        /// </summary>
        public static string firmwareHexLocalPath
        {
            get
            {
                try
                {
                    return Properties.Settings.Default.FirmwareHexLocalPath;
                }
                catch
                {
                    return Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Firmware");
                }
            }
        }

        public static string firmwareServerPath
        {
            get
            {
                try
                {
                    return Properties.Settings.Default.FirmwareServerPath;
                }
                catch
                {
                    return "/homes/ftpuser/TORDERO/Tordero_mirozo_4Device/winOTA/Firmware";
                }
            }
        }
    }
}
