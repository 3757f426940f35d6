using System;
using System.IO;
using PoECompanionClient;
using Xunit;

namespace AffixAppraiser.Tests
{
    public class AppSettingsTests
    {
        private readonly string settingsFile;

        public AppSettingsTests()
        {
            // LocalApplicationData is XDG_DATA_HOME on Linux: never the real one
            string dataHome = Directory.CreateTempSubdirectory().FullName;
            Environment.SetEnvironmentVariable("XDG_DATA_HOME", dataHome);
            settingsFile = Path.Combine(dataHome, "Affix Appraiser", "Resources", "settings.json");
        }

        [Fact]
        public void SavedSettingsLoadAgain()
        {
            AppSettings.ApiToken = "secret";
            AppSettings.Resolution = "4k";
            AppSettings.ScanStash24Hotkey = "Ctrl+F5";
            AppSettings.StashScanPauseSeconds = 0.5;
            AppSettings.SaveSettings();
            AppSettings.ApiToken = AppSettings.Resolution = AppSettings.ScanStash24Hotkey = "";
            AppSettings.StashScanPauseSeconds = 0;

            AppSettings.LoadSettings();

            Assert.True(File.Exists(settingsFile));
            Assert.Equal("secret", AppSettings.ApiToken);
            Assert.Equal("4k", AppSettings.Resolution);
            Assert.Equal("Ctrl+F5", AppSettings.ScanStash24Hotkey);
            Assert.Equal(0.5, AppSettings.StashScanPauseSeconds);
        }

        [Fact]
        public void MissingFieldsFallBackAndApiUrlGetsProtocol()
        {
            Directory.CreateDirectory(Path.GetDirectoryName(settingsFile));
            File.WriteAllText(settingsFile, "{\"ApiUrl\": \"127.0.0.1:3000/rank\", \"StashCellSize24\": 0}");

            AppSettings.LoadSettings();

            Assert.Equal("http://127.0.0.1:3000/rank", AppSettings.ApiUrl);
            Assert.Equal(35, AppSettings.StashCellSize24);
            Assert.Equal("Shift+E", AppSettings.AnalyzeItemHotkey);
            Assert.Equal("1440p", AppSettings.Resolution);
        }
    }
}
