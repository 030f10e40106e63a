using System;
using System.Collections.Generic;
using System.IO;
using System.Web.Script.Serialization;

namespace TallaNor
{
    /// <summary>
    /// Kept as JSON in %LocalAppData%\TXDownloader\settings.json. A missing or unreadable file
    /// gives the defaults.
    /// </summary>
    public sealed class AppSettings
    {
        private static readonly string FilePath = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "TXDownloader", "settings.json");

        public int BaudRate { get; set; } = 115200;
        public string Programmer { get; set; } = "TX_Link";
        public string FactoryFirmwarePath { get; set; } = string.Empty;
        public string FactoryPorts { get; set; } = string.Empty;
        /// <summary>
        /// Firmware paths, newest first.
        /// </summary>
        public List<string> FirmwareHistory { get; set; } = new List<string>();

        public static AppSettings Load()
        {
            try
            {
                AppSettings settings = new JavaScriptSerializer().Deserialize<AppSettings>(File.ReadAllText(FilePath));
                // Null values in the file fall back to the defaults, so callers never see null.
                settings.Programmer = settings.Programmer ?? "TX_Link";
                settings.FactoryFirmwarePath = settings.FactoryFirmwarePath ?? string.Empty;
                settings.FactoryPorts = settings.FactoryPorts ?? string.Empty;
                settings.FirmwareHistory = settings.FirmwareHistory ?? new List<string>();
                return settings;
            }
            catch { return new AppSettings(); }
        }

        public void Save()
        {
            Directory.CreateDirectory(Path.GetDirectoryName(FilePath));
            File.WriteAllText(FilePath, new JavaScriptSerializer().Serialize(this));
        }
    }
}
