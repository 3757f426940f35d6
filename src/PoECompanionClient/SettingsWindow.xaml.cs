/*
 * Shows a settings page in a borderless WPF window through WebView2 and trades JSON messages with
 * it. The constructor sizes the window from the stored resolution, then starts the WebView without
 * awaiting it. After each page load, values read from AppSettings are posted to the page as a
 * "settings" command. The page answers with commands: "getSettings" repeats that push,
 * "saveSettings" writes the posted values into AppSettings, saves them, rescales this window and
 * the main window and raises SettingsSaved, and "openResourcesFolder" opens a folder in Explorer.
 */
using System;
using System.IO;
using System.Text.Json;
using System.Windows;
using System.Windows.Input;
using Microsoft.Web.WebView2.Core;
using System.Threading;
using System.Diagnostics;

namespace PoECompanionClient
{
    public partial class SettingsWindow : Window
    {
        /// <summary>
        /// Raised only on a save that reaches its end, just before the success reply is posted to
        /// the page.
        /// </summary>
        public event EventHandler SettingsSaved;
        
        public SettingsWindow()
        {
            // Creates the XAML controls, WebViewControl among them, which the two calls below
            // depend on.
            InitializeComponent();
            
            // Set scaling based on resolution
            ApplyUIScaling();
            
            // Initialize WebView2
            InitializeWebView();
            
            // Configure window properties
            this.WindowStyle = WindowStyle.None;
            // WPF accepts AllowsTransparency only together with WindowStyle.None, so both are set.
            this.AllowsTransparency = true;
        }
        
        /// <summary>
        /// Being async void and not awaited, this returns to the constructor at its first await.
        /// When the constructor's ApplyUIScaling runs, CoreWebView2 is still null, so only the
        /// window size changes. Any exception in the setup ends in a message box rather than
        /// reaching the caller.
        /// </summary>
        private async void InitializeWebView()
        {
            try
            {
                // Use a writable directory for WebView2 user data
                string userDataFolder = Path.Combine(
                    Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
                    "Affix Appraiser",
                    "WebView2");
                    
                // Make sure directory exists
                Directory.CreateDirectory(userDataFolder);
                
                // Set up WebView2 with custom user data folder
                var environment = await CoreWebView2Environment.CreateAsync(
                    null, 
                    userDataFolder);
                
                // After this completes, CoreWebView2 is non-null, which the zoom step, the script
                // injection and every PostWebMessageAsString call below need.
                await WebViewControl.EnsureCoreWebView2Async(environment);
                
                // Inject a debug helper into every page
                await WebViewControl.CoreWebView2.AddScriptToExecuteOnDocumentCreatedAsync(
                    "window.debug = function(message) { window.chrome.webview.postMessage({debug: message}); }");
                
                // Set up message handling
                WebViewControl.WebMessageReceived += HandleWebMessage;
                
                // Handle navigation events
                WebViewControl.NavigationCompleted += (s, e) => {
                    // Load settings and send them to the WebView
                    AppSettings.LoadSettings();
                    
                    // Wait a moment to ensure the page is fully loaded
                    Thread.Sleep(100);
                    
                    // Apply scaling and settings
                    ApplyUIScaling();
                    // Runs after every completed navigation, the inline not-found page included,
                    // so the zoom and the settings push are repeated on each load.
                    SendCurrentSettings();
                };
                
                // Get the HTML file path
                string htmlPath = Path.Combine(
                    AppDomain.CurrentDomain.BaseDirectory,
                    "UI",
                    "settings.html");
                
                // The page is looked for in a UI folder beside the executable; without it, an
                // inline heading is shown so the window is not blank.
                if (File.Exists(htmlPath))
                {
                    WebViewControl.Source = new Uri(htmlPath);
                }
                else
                {
                    WebViewControl.NavigateToString("<h1>Settings HTML file not found!</h1>");
                }
            }
            catch (Exception ex)
            {
                MessageBox.Show($"Error loading settings: {ex.Message}", 
                    "Error", MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }
        
        /// <summary>
        /// Resizes from a 700 by 500 base. For "1080p" the scale is 0.75, giving 525 by 375; for
        /// "4k" it is 1.5, giving 1050 by 750. The CSS zoom is only set once the WebView core
        /// exists.
        /// </summary>
        private void ApplyUIScaling()
        {
            // Base size at 1440p
            double scale = GetScaleFromResolution(AppSettings.Resolution);
            
            // Apply scaling
            this.Width = 700 * scale;
            this.Height = 500 * scale;
            
            // Apply CSS zoom to the WebView content
            if (WebViewControl?.CoreWebView2 != null)
            {
                try
                {
                    // Invariant culture keeps the decimal point a dot, so 0.75 becomes "0.75" and
                    // not "0,75" under cultures that use a comma. The script's result is not
                    // awaited.
                    string script = $"document.body.style.zoom = '{scale.ToString(System.Globalization.CultureInfo.InvariantCulture)}';";
                    WebViewControl.CoreWebView2.ExecuteScriptAsync(script);
                }
                catch (Exception) {}
            }
        }
        
        /// <summary>
        /// Matching goes through ToLower, so "4K" and "4k" both give 1.5. Null or any unlisted
        /// value falls to 1.0.
        /// </summary>
        public static double GetScaleFromResolution(string resolution)
        {
            return resolution?.ToLower() switch
            {
                "1080p" => 0.75,
                "4k" => 1.5,
                _ => 1.0  // 1440p is base resolution
            };
        }
        
        /// <summary>
        /// The JSON is parsed twice. The first pass drops anything with a "debug" property, which
        /// the injected window.debug helper sends. Messages without a "command", and unknown
        /// commands, do nothing. Malformed JSON or a non-string command throws and is swallowed by
        /// the outer catch, so the page gets no reply.
        /// </summary>
        private void HandleWebMessage(object sender, CoreWebView2WebMessageReceivedEventArgs args)
        {
            try {
                // Get the message as JSON
                string webMessageJson = args.WebMessageAsJson;
                
                // Check if it's a debug message first
                using (JsonDocument checkDoc = JsonDocument.Parse(webMessageJson))
                {
                    // If it has a "debug" property, just ignore it
                    if (checkDoc.RootElement.TryGetProperty("debug", out JsonElement _))
                    {
                        // It's just a debug message, ignore it
                        return;
                    }
                }
                
                // If we got here, it's not a debug message, so proceed with normal handling
                using (JsonDocument doc = JsonDocument.Parse(webMessageJson))
                {
                    // Check if this is a command message
                    if (doc.RootElement.TryGetProperty("command", out JsonElement commandElement))
                    {
                        // GetString throws when "command" is not a JSON string; the outer catch
                        // absorbs it.
                        string command = commandElement.GetString();
                        
                        switch (command)
                        {
                            case "getSettings":
                                // Send current settings to the WebView
                                AppSettings.LoadSettings();
                                SendCurrentSettings();
                                break;
                                
                            // Without a "settings" property, nothing is saved and no saveResult
                            // reply is sent.
                            case "saveSettings":
                                // Save settings from the WebView
                                if (doc.RootElement.TryGetProperty("settings", out JsonElement settingsElement))
                                {
                                    SaveSettings(settingsElement);
                                }
                                break;
                                
                            case "openResourcesFolder":
                                OpenResourcesFolder();
                                break;
                        }
                    }
                }
            }
            catch (Exception) {}
        }
        
        /// <summary>
        /// The folder under local application data is created if it is absent, then opened in
        /// Explorer. Failures are discarded without notice.
        /// </summary>
        private void OpenResourcesFolder()
        {
            try
            {
                string resourcesPath = Path.Combine(
                    Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
                    "Affix Appraiser",
                    "Resources");
                
                // Make sure the directory exists
                if (!Directory.Exists(resourcesPath))
                {
                    Directory.CreateDirectory(resourcesPath);
                }
                
                // Open the folder in Explorer
                Process.Start("explorer.exe", resourcesPath);
            }
            catch (Exception) {}
        }
        
        /// <summary>
        /// The window has no system title bar, so dragging the custom one moves it through
        /// DragMove.
        /// </summary>
        private void TitleBar_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            this.DragMove();
        }
        
        private void CloseButton_Click(object sender, RoutedEventArgs e)
        {
            this.Close();
        }
        
        // Reload settings and send them to the WebView
        public void RefreshSettings()
        {
            AppSettings.LoadSettings();
            SendCurrentSettings();
        }
        
        /// <summary>
        /// Builds an anonymous object whose shape the page reads: a "settings" command wrapping
        /// token, resolution, four hotkeys and six stash scan values. Any failure, including a null
        /// CoreWebView2 before the WebView is ready, is swallowed.
        /// </summary>
        private void SendCurrentSettings()
        {
            try {
                // Create settings object
                AppSettings.LoadSettings();
                
                var settings = new {
                    command = "settings",
                    settings = new {
                        token = AppSettings.ApiToken,
                        resolution = AppSettings.Resolution,
                        hotkeys = new {
                            closeWindow = AppSettings.CloseWindowHotkey,
                            analyzeItem = AppSettings.AnalyzeItemHotkey,
                            scanStash = AppSettings.ScanStashHotkey,
                            scanStash24 = AppSettings.ScanStash24Hotkey
                        },
                        stashScan = new {
                            cellSize = AppSettings.StashCellSize,
                            cellSize24 = AppSettings.StashCellSize24,
                            pauseSeconds = AppSettings.StashScanPauseSeconds,
                            positionX = AppSettings.StashPositionX,
                            positionY = AppSettings.StashPositionY,
                            useStoredPosition = AppSettings.UseStoredStashPosition
                        }
                    }
                };
                
                // Send to WebView
                var options = new JsonSerializerOptions { PropertyNamingPolicy = JsonNamingPolicy.CamelCase, WriteIndented = true };
                // The property names are already camelCase, so the naming policy leaves them as
                // written; WriteIndented only adds whitespace.
                string jsonString = JsonSerializer.Serialize(settings, options);
                
                // Sent as a string, not as a JSON object, so the page receives text it has to
                // parse.
                WebViewControl.CoreWebView2.PostWebMessageAsString(jsonString);
                
                // Log receipt without the settings content, which holds the token
                string script = @"
                    console.log('Received settings from C#');
                    if (window.debug) {
                        window.debug('Received settings');
                    }
                ";
                
                WebViewControl.CoreWebView2.ExecuteScriptAsync(script);
            }
            catch (Exception) {
                // Silently fail
            }
        }
        
        /// <summary>
        /// Each value is assigned only when its key is present, and absent keys keep their current
        /// AppSettings value. On a type mismatch, the values assigned before it stay, but
        /// AppSettings.SaveSettings is not reached and the catch sends a failure reply.
        /// </summary>
        private void SaveSettings(JsonElement settingsElement)
        {
            try
            {
                // Extract values from the settings object
                if (settingsElement.TryGetProperty("hotkeys", out JsonElement hotkeysElement))
                {
                    if (hotkeysElement.TryGetProperty("closeWindow", out JsonElement closeWindowElement))
                    {
                        AppSettings.CloseWindowHotkey = closeWindowElement.GetString();
                    }
                    
                    if (hotkeysElement.TryGetProperty("analyzeItem", out JsonElement analyzeItemElement))
                    {
                        AppSettings.AnalyzeItemHotkey = analyzeItemElement.GetString();
                    }
                    
                    if (hotkeysElement.TryGetProperty("scanStash", out JsonElement scanStashElement))
                    {
                        AppSettings.ScanStashHotkey = scanStashElement.GetString();
                    }
                    
                    if (hotkeysElement.TryGetProperty("scanStash24", out JsonElement scanStashElement24))
                    {
                        AppSettings.ScanStash24Hotkey = scanStashElement24.GetString();
                    }
                }
                
                if (settingsElement.TryGetProperty("token", out JsonElement tokenElement))
                {
                    AppSettings.ApiToken = tokenElement.GetString();
                }
                
                if (settingsElement.TryGetProperty("resolution", out JsonElement resolutionElement))
                {
                    AppSettings.Resolution = resolutionElement.GetString();
                }
                
                // Extract stash scan settings
                if (settingsElement.TryGetProperty("stashScan", out JsonElement stashScanElement))
                {
                    if (stashScanElement.TryGetProperty("cellSize", out JsonElement cellSizeElement))
                    {
                        // GetInt32 needs an integral JSON number; 24.5 or "24" throws and ends the
                        // save in the catch.
                        AppSettings.StashCellSize = cellSizeElement.GetInt32();
                    }
                    
                    if (stashScanElement.TryGetProperty("cellSize24", out JsonElement cellSize24Element))
                    {
                        AppSettings.StashCellSize24 = cellSize24Element.GetInt32();
                    }
                    
                    if (stashScanElement.TryGetProperty("pauseSeconds", out JsonElement pauseSecondsElement))
                    {
                        // Read as a double, so fractional pauses such as 0.5 are accepted.
                        AppSettings.StashScanPauseSeconds = pauseSecondsElement.GetDouble();
                    }
                    
                    if (stashScanElement.TryGetProperty("positionX", out JsonElement positionXElement))
                    {
                        AppSettings.StashPositionX = positionXElement.GetInt32();
                    }
                    
                    if (stashScanElement.TryGetProperty("positionY", out JsonElement positionYElement))
                    {
                        AppSettings.StashPositionY = positionYElement.GetInt32();
                    }
                    
                    if (stashScanElement.TryGetProperty("useStoredPosition", out JsonElement useStoredPositionElement))
                    {
                        AppSettings.UseStoredStashPosition = useStoredPositionElement.GetBoolean();
                    }
                }
                
                // Save settings
                AppSettings.SaveSettings();
                
                // Update UI scaling
                ApplyUIScaling();
                
                // Notify MainWindow about settings change
                var mainWindow = Application.Current.MainWindow as MainWindow;
                // Only a main window of type MainWindow is rescaled; otherwise this window alone
                // changes size.
                if (mainWindow != null)
                {
                    mainWindow.ApplyUIScaling();
                }
                
                // Send success response to UI
                var successResponse = JsonSerializer.Serialize(new { command = "saveResult", success = true });
                
                // Notify any subscribers that settings were saved
                SettingsSaved?.Invoke(this, EventArgs.Empty);
                
                // Posted after the SettingsSaved handlers run. If a handler throws, the catch
                // sends a failure reply even though the settings were already saved.
                WebViewControl.CoreWebView2.PostWebMessageAsString(successResponse);
            }
            catch (Exception ex)
            {
                // Send error response
                var errorResponse = JsonSerializer.Serialize(new { 
                    command = "saveResult", 
                    success = false, 
                    message = ex.Message 
                });
                
                // Carries the exception message so the page can report why the save failed.
                WebViewControl.CoreWebView2.PostWebMessageAsString(errorResponse);
            }
        }
    }
}
