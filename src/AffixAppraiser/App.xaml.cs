/*
 * Starts the application as a single instance and keeps its user settings in memory and on disk.
 * OnStartup loads AppSettings from a JSON file and claims a named system mutex. It then prepares
 * the WebView2 environment and builds the main window, showing it only when neither a background
 * flag nor tray minimizing holds it back. OnExit writes AppSettings back and lets go of the mutex.
 * AppSettings is static state shared with the rest of the program, and SettingsData is the private
 * shape it takes in the JSON file, so both property lists and their defaults must change together.
 */
using System;
using System.IO;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Windows;
using System.Threading;
using System.Linq;
using Microsoft.Web.WebView2.Core;

namespace PoECompanionClient
{
    public partial class App : Application
    {
        /// <summary>
        /// Held for the whole life of the process so that a second launch finds the name taken;
        /// ownsMutex records whether this process created it, which decides whether OnExit may
        /// release it.
        /// </summary>
        private static Mutex mutex;
        private static bool ownsMutex;

        /// <summary>
        /// Being async void lets startup await the WebView2 setup; code after the await resumes on
        /// the UI thread, so creating MainWindow there is allowed.
        /// </summary>
        protected override async void OnStartup(StartupEventArgs e)
        {
            // Load settings before anything else
            AppSettings.LoadSettings();

            base.OnStartup(e);

            // Single instance check
            bool isNewInstance;
            // With initiallyOwned true, isNewInstance comes back true only when this call created
            // the mutex, and then this thread owns it; if another process already holds the name,
            // it is false.
            mutex = new Mutex(true, "PoECompanionClient", out isNewInstance);
            ownsMutex = isNewInstance;

            if (!isNewInstance)
            {
                MessageBox.Show("An instance of PoE Companion is already running.", "Already Running",
                               MessageBoxButton.OK, MessageBoxImage.Information);
                // Shutdown is requested before any window exists, and the return stops the rest of
                // startup so no window or WebView2 environment is created.
                Application.Current.Shutdown();
                return;
            }

            // Initialize WebView2 environment
            try
            {
                // Any failure here is caught and ignored, so startup goes on and the window is
                // still built even if WebView2 cannot be initialized.
                await CoreWebView2Environment.CreateAsync(null, null, null);
            }
            catch (Exception)
            {
            }

            base.OnStartup(e);

            bool showWindow = true;

            if (e.Args.Length > 0)
            {
                // Any one of the four flags, in slash or dash form, keeps the window hidden;
                // matching is exact and case-sensitive, so "/Background" does not count.
                if (e.Args.Contains("/background") || e.Args.Contains("-background") ||
                    e.Args.Contains("/minimized") || e.Args.Contains("-minimized"))
                {
                    showWindow = false;
                }
            }

            // The window is constructed even when it stays hidden, so its constructor runs in tray
            // and background mode too.
            MainWindow mainWindow = new MainWindow();

            // Ensure app doesn't shutdown when MainWindow is hidden to tray
            Application.Current.ShutdownMode = ShutdownMode.OnExplicitShutdown;

            // Only show the window if not minimized to tray and not started in background
            if (showWindow && !AppSettings.MinimizeToTray)
            {
                // With the default MinimizeToTray of true the window stays hidden at launch; it
                // shows only when showWindow is true and MinimizeToTray is false, and any
                // background flag or a true MinimizeToTray keeps it hidden.
                mainWindow.Show();
            }
        }

        /// <summary>
        /// Saves settings first; SaveSettings catches its own errors, so the mutex cleanup below
        /// still runs.
        /// </summary>
        protected override void OnExit(ExitEventArgs e)
        {
            // Save settings
            AppSettings.SaveSettings();

            if (mutex != null)
            {
                // ReleaseMutex throws if the calling thread does not own the mutex, so it is
                // called only when this process created it; Close frees the handle in both cases.
                if (ownsMutex)
                    mutex.ReleaseMutex();
                mutex.Close();
            }
            base.OnExit(e);
        }
    }

    /// <summary>
    /// Process-wide settings with built-in defaults; LoadSettings overwrites them from disk at
    /// startup and SaveSettings writes them out at exit.
    /// </summary>
    public static class AppSettings
    {
        public static int StashCellSize { get; set; } = 70;
        public static int StashCellSize24 { get; set; } = 35;
        public static int StashPositionX { get; set; } = 51;
        public static int StashPositionY { get; set; } = 200;
        public static bool UseStoredStashPosition { get; set; } = true;

        public static string ApiUrl { get; set; } = "http://203.0.113.10:3000/rank";
        

        /// <summary>
        /// Kept in the settings file under the key Token rather than ApiToken.
        /// </summary>
        public static string ApiToken { get; set; } = string.Empty;
        public static string Resolution { get; set; } = "1440p";
        public static bool MinimizeToTray { get; set; } = true;
        public static double StashScanPauseSeconds { get; set; } = 0.0;

        public static string AnalyzeItemHotkey { get; set; } = "Shift+E";
        public static string ScanStashHotkey { get; set; } = "Shift+R";
        public static string ScanStash24Hotkey { get; set; } = "Shift+F";
        public static string CloseWindowHotkey { get; set; } = "Shift+Q";

        /// <summary>
        /// Creates the folder under the user's local application data on every read, so callers can
        /// use the returned path without checking that the folder exists.
        /// </summary>
        private static string SettingsFilePath
        {
            get
            {
                string folder = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Affix Appraiser", "Resources");

                if (!Directory.Exists(folder))
                    Directory.CreateDirectory(folder);

                return Path.Combine(folder, "settings.json");
            }
        }

        /// <summary>
        /// A missing file leaves every default in place. Keys absent from the JSON take
        /// SettingsData's initializer values, because the serializer starts from a new SettingsData
        /// and matches names case-sensitively by default. Any read or parse error is ignored and
        /// the current values stay.
        /// </summary>
        public static void LoadSettings()
        {
            try
            {
                string path = SettingsFilePath;
                if (File.Exists(path))
                {
                    string json = File.ReadAllText(path);
                    var settings = JsonSerializer.Deserialize<SettingsData>(json);
                    if (settings != null)
                    {
                        // Normalize API URL if it was stored without protocol
                        ApiUrl = NormalizeApiUrl(settings.ApiUrl);
                        // Only some fields get fallbacks: a null Token, Resolution or
                        // ScanStash24Hotkey, and a StashCellSize24 of zero or less (0 becomes 35).
                        // Other values are taken as stored, including an explicit null hotkey or a
                        // zero StashCellSize.
                        ApiToken = settings.Token ?? string.Empty;
                        MinimizeToTray = settings.MinimizeToTray;
                        Resolution = settings.Resolution ?? "1440p";
                        StashCellSize = settings.StashCellSize;
                        StashCellSize24 = settings.StashCellSize24 > 0 ? settings.StashCellSize24 : 35;
                        StashScanPauseSeconds = settings.StashScanPauseSeconds;
                        AnalyzeItemHotkey = settings.AnalyzeItemHotkey;
                        ScanStashHotkey = settings.ScanStashHotkey;
                        ScanStash24Hotkey = settings.ScanStash24Hotkey ?? "Shift+F";
                        CloseWindowHotkey = settings.CloseWindowHotkey;
                        StashPositionX = settings.StashPositionX;
                        StashPositionY = settings.StashPositionY;
                        UseStoredStashPosition = settings.UseStoredStashPosition;
                    }
                }
            }
            catch (Exception) { }
        }

        public static void SaveSettings()
        {
            try
            {
                var settings = new SettingsData
                {
                    ApiUrl = ApiUrl,
                    Token = ApiToken,
                    Resolution = Resolution,
                    MinimizeToTray = MinimizeToTray,
                    StashCellSize = StashCellSize,
                    StashCellSize24 = StashCellSize24,
                    StashScanPauseSeconds = StashScanPauseSeconds,
                    AnalyzeItemHotkey = AnalyzeItemHotkey,
                    ScanStashHotkey = ScanStashHotkey,
                    ScanStash24Hotkey = ScanStash24Hotkey,
                    CloseWindowHotkey = CloseWindowHotkey,
                    StashPositionX = StashPositionX,
                    StashPositionY = StashPositionY,
                    UseStoredStashPosition = UseStoredStashPosition
                };
                // Indented output keeps the file readable by hand; the folder is created again in
                // case it has gone since the path was built.
                string json = JsonSerializer.Serialize(settings, new JsonSerializerOptions { WriteIndented = true });
                Directory.CreateDirectory(Path.GetDirectoryName(SettingsFilePath));
                File.WriteAllText(SettingsFilePath, json);
            }
            catch (Exception) { }
        }

        private static string NormalizeApiUrl(string url)
        {
            if (string.IsNullOrWhiteSpace(url))
                return ApiUrl; // Return current default

            // If URL doesn't have protocol, add http:// by default
            if (!url.StartsWith("http://", StringComparison.OrdinalIgnoreCase) &&
                !url.StartsWith("https://", StringComparison.OrdinalIgnoreCase))
            {
                return "http://" + url;
            }

            return url;
        }

        /// <summary>
        /// Serialized shape of the settings file: its property names are the JSON keys, and its
        /// initializers supply values for keys the file lacks.
        /// </summary>
        private class SettingsData
        {
            public string ApiUrl { get; set; } = "http://203.0.113.10:3000/rank";
            public string Token { get; set; } = "";
            public string Resolution { get; set; } = "1440p";
            public bool MinimizeToTray { get; set; } = true;
            public int StashCellSize { get; set; } = 70;
            public int StashCellSize24 { get; set; } = 35;
            public double StashScanPauseSeconds { get; set; } = 0.0;
            public string AnalyzeItemHotkey { get; set; } = "Shift+E";
            public string ScanStashHotkey { get; set; } = "Shift+R";
            public string ScanStash24Hotkey { get; set; } = "Shift+F";
            public string CloseWindowHotkey { get; set; } = "Shift+Q";

            public int StashPositionX { get; set; } = 51;
            public int StashPositionY { get; set; } = 200;
            public bool UseStoredStashPosition { get; set; } = true;
        }
    }
}
