/*
 * Installs and removes Unity Hub, then installs a fixed Unity editor version through it, by
 * launching each installer or the hub as a hidden child process. InstallHub first calls
 * DownloadHub to fetch the setup into the temp folder and then runs it.
 * InstallBestUnityForWeldaRia needs the hub already present, because it finds the hub through
 * UnityEditorList. Every process run goes through ProcessAsyncHelper.RunAsync, with output routed
 * to the caller's callbacks or, when those are null, to the library logger.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Threading.Tasks;
using VRC.PackageManagement;
using VRC.PackageManagement.Core;

namespace VRC.CreatorCompanion.Core
{
    public class UnityInstaller
    {
        private static readonly string _hubSetupFilename = "UnityHubSetup.exe";
        private static readonly string _hubDownloadUrl = $"https://public-cdn.cloud.unity3d.com/hub/prod/{_hubSetupFilename}";
        /// <summary>
        /// This is a fixed path in the user temp folder, so each download overwrites the previous
        /// setup file, and InstallHub runs whatever DownloadHub left there.
        /// </summary>
        private static readonly string _hubLocalDownloadLocation = Path.Combine(Path.GetTempPath(), _hubSetupFilename);

        /// <summary>
        /// These three values together form the headless install arguments, for example -v
        /// 2019.4.31f1 -c bd5abf232a62 -m android.
        /// </summary>
        private static string _unityVersion = "2019.4.31f1";
        private static string _changeset = "bd5abf232a62";
        private static string _modules = "android";
        
        public static async Task<bool> InstallHub(Action<object, CustomDataReceivedEventArgs> stdOutCallback = null, Action<object, CustomDataReceivedEventArgs> stdErrCallback = null)
        {
            // Download the hub installer
            if (!DownloadHub()) return false;
     
            // Setup the execution arguments
            var args = $"/S";
            
            var psi = new ProcessStartInfo()
            {
                FileName = _hubLocalDownloadLocation,
                Arguments = args,
                RedirectStandardOutput = true,
                RedirectStandardError = true,
                UseShellExecute = false,
                CreateNoWindow = true,
                Verb = "runas", // Runas is required for installation
            };
            
            // Execute our install and return the results
            var result = await ProcessAsyncHelper.RunAsync(psi, stdOutCallback ?? VRCLibLogger.StdOut, stdErrCallback ?? VRCLibLogger.StdErr);
            VRCLibLogger.LogInfo($"Finished Installing Hub with ExitCode {result.ExitCode}");
            // Success is judged only by the installer's exit code; a nonzero code is logged and
            // returns false.
            return result.ExitCode == 0;
        }

        public static async Task<bool> UninstallHub(Action<object, CustomDataReceivedEventArgs> stdOutCallback = null, Action<object, CustomDataReceivedEventArgs> stdErrCallback = null)
        {
            // Setup the execution arguments
            var args = $"/S";
            
            var psi = new ProcessStartInfo()
            {
                FileName = Path.Combine(UnityEditorList.GetUnityHubPath(), "..", "Uninstall Unity Hub.exe"),
                Arguments = args,
                RedirectStandardOutput = true,
                RedirectStandardError = true,
                UseShellExecute = false,
                CreateNoWindow = true,
                Verb = "runas", // Runas is required for un-installation
            };
            
            // Execute our un-install and return the results
            var result = await ProcessAsyncHelper.RunAsync(psi, stdOutCallback ?? VRCLibLogger.StdOut, stdErrCallback ?? VRCLibLogger.StdErr);
            VRCLibLogger.LogInfo($"Finished Uninstalling Hub with ExitCode {result.ExitCode}");
            return result.ExitCode == 0;
        }
        
        public static bool DownloadHub()
        {
            using (var wc = new WebClient())
            {
                try
                {
                    wc.DownloadFile(_hubDownloadUrl, _hubLocalDownloadLocation);
                    var fi = new FileInfo(_hubLocalDownloadLocation);
                    // A file of 10000 bytes or fewer counts as a failed download, so a small error
                    // body saved in place of the setup returns false.
                    return fi.Exists && fi.Length > 10000;
                }
                catch (Exception)
                {
                    // Any exception from the download, such as a network error or an unwritable
                    // temp path, comes back only as false, so callers cannot tell the causes
                    // apart.
                    return false;
                }
            }
        }
    
        public static async Task<bool> InstallBestUnityForWeldaRia(Action<object, CustomDataReceivedEventArgs> stdOutCallback = null, Action<object, CustomDataReceivedEventArgs> stdErrCallback = null)
        {
            // 1. Retrieve the hub path
            var hubPath = UnityEditorList.GetUnityHubPath();
            // Both an empty path and a path to a missing file stop here with a logged error,
            // instead of failing later at process start.
            if (string.IsNullOrWhiteSpace(hubPath) || !File.Exists(hubPath))
            {
                VRCLibLogger.LogError($"Could not find Unity Hub at {hubPath}, will not be able to install Unity.");
                return false;
            }

            // 2. Setup the execution arguments
            var args = $"-- --headless install -v {_unityVersion} -c {_changeset} -m {_modules}";
            
            var psi = new ProcessStartInfo()
            {
                FileName = hubPath,
                Arguments = args,
                RedirectStandardOutput = true,
                RedirectStandardError = true,
                UseShellExecute = false,
                CreateNoWindow = true,
                Verb = "runas", // Runas is required for installation
            };
            
            // 3. Execute our install and return the results
            var result = await ProcessAsyncHelper.RunAsync(psi, stdOutCallback ?? VRCLibLogger.StdOut, stdErrCallback ?? VRCLibLogger.StdErr);
            // The hub's standard output is saved as a log first. The result then ignores the exit
            // code and rescans for a valid editor, so a nonzero exit that still leaves a usable
            // editor counts as success, and a zero exit without one returns false.
            VRCLibLogger.SaveStringAsLog(result.StdOut, $"Unity Install");
            return UnityEditorList.FoundValidUnityEditor();
        }
    }
}
