/*
 * Round-trips AppSettings through the real settings file under local application data, and checks
 * that null fields or text that is not JSON load as defaults. Because Save and Load use that fixed
 * path, the test keeps a copy of any existing file and restores it or deletes the file in finally.
 */
using System;
using System.Collections.Generic;
using System.IO;
using Xunit;

namespace TallaNor.Tests
{
    public class SettingsTests
    {
        /// <summary>
        /// The test writes raw text to this path and expects Load to read it back, so it has to be
        /// the file AppSettings uses.
        /// </summary>
        private static readonly string FilePath = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "TXDownloader", "settings.json");

        [Fact]
        public void SettingsAreKeptBetweenRunsAndBadFilesGiveDefaults()
        {
            // The user's own settings file is put back as it was.
            byte[] original = File.Exists(FilePath) ? File.ReadAllBytes(FilePath) : null;
            try
            {
                new AppSettings { BaudRate = 921600, Programmer = "TX_Link_pro", FactoryFirmwarePath = "/fw/a.dlf", FactoryPorts = "COM3,COM4", FirmwareHistory = new List<string> { "/fw/b.dlf", "/fw/a.dlf" } }.Save();
                AppSettings loaded = AppSettings.Load();
                Assert.Equal(921600, loaded.BaudRate);
                Assert.Equal("TX_Link_pro", loaded.Programmer);
                Assert.Equal("/fw/a.dlf", loaded.FactoryFirmwarePath);
                Assert.Equal("COM3,COM4", loaded.FactoryPorts);
                // FirmwareHistory keeps the order it was saved in, not a sorted order.
                Assert.Equal(new[] { "/fw/b.dlf", "/fw/a.dlf" }, loaded.FirmwareHistory);

                // Explicit nulls and text that is not JSON both give defaults: baud 115200,
                // programmer TX_Link, empty strings and an empty history, never null.
                foreach (string text in new[] { "{\"Programmer\":null,\"FactoryFirmwarePath\":null,\"FactoryPorts\":null,\"FirmwareHistory\":null}", "not json" })
                {
                    File.WriteAllText(FilePath, text);
                    AppSettings defaults = AppSettings.Load();
                    Assert.Equal(115200, defaults.BaudRate);
                    Assert.Equal("TX_Link", defaults.Programmer);
                    Assert.Equal(string.Empty, defaults.FactoryFirmwarePath);
                    Assert.Equal(string.Empty, defaults.FactoryPorts);
                    Assert.Empty(defaults.FirmwareHistory);
                }
            }
            finally
            {
                // When no file existed before, it is deleted, so the test leaves nothing behind.
                if (original != null) File.WriteAllBytes(FilePath, original);
                else File.Delete(FilePath);
            }
        }
    }
}
