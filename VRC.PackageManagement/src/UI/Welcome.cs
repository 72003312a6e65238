/*
 * Shows news text on the welcome screen. A locally cached copy is displayed at once, then a fresh
 * copy is downloaded when the cache is missing or the last download is more than an hour old. A
 * successful, non-blank download updates the view, the saved timestamp and the cache file.
 */
using System;
using System.IO;
using System.Net.Http;
using VRC.PackageManagement.Core;
using VRC.PackageManagement.FSM;

namespace VRC.PackageManagement.UI
{
    public class Welcome : StateControllerBase
    {
        private WelcomeView _view;
        private Core.Settings _settings;
        private string _newsEndpoint = "https://news.example/vcc/docs/Welcome.txt";
        private string _cachedNewsPath = Path.Combine(Path.GetDirectoryName(Core.Settings.DefaultPath), "latest-news.txt");
        private TimeSpan _checkFrequency = TimeSpan.FromHours(1);
        
        public Welcome(Core.Settings settings, WelcomeView view, StateManager.SharedData data) : base(settings, view, data)
        {
            _view = view;
            _settings = settings;
        }

        public override void OnEnter()
        {
            base.OnEnter();
            DisplayCachedNews();
        }
        
        private void DisplayCachedNews()
        {
            if (File.Exists(_cachedNewsPath))
            {
                _view.SetText(File.ReadAllText(_cachedNewsPath));
                // Not forced: if the last update was 45 minutes ago nothing is fetched, while at
                // 61 minutes the news is downloaded.
                CheckForUpdates();
            }
            else
            {
                CheckForUpdates(true);
            }
        }

        private async void CheckForUpdates(bool forceUpdate = false)
        {
            var timeSliceStart = _settings.lastNewsUpdate;
            var elapsedSinceLastUpdate = DateTime.UtcNow - timeSliceStart;
            if (forceUpdate || elapsedSinceLastUpdate > _checkFrequency)
            {
                using (var client = new VRCWebClient(60000))
                {
                    var newText = await client.DownloadStringTaskAsync(_newsEndpoint);
                    // A blank result leaves the text, timestamp and cache unchanged, so the next
                    // entry tries again.
                    if (!string.IsNullOrWhiteSpace(newText))
                    {
                        _view.SetText(newText);
                        // Stored as UTC to match the DateTime.UtcNow comparison above.
                        _settings.lastNewsUpdate = DateTime.UtcNow;
                        _settings.Save();
                        File.WriteAllText(_cachedNewsPath, newText);
                    }
                }
                
            }
            
            
        }
        
    }
}
