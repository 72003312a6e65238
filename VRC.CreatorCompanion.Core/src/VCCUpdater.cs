/*
 * Checks for and downloads updates of the companion app. The installed version comes from a
 * registry value read through Utilities.GetRegistryValueSafe, and the latest version comes from a
 * remote endpoint. UpdateAvailable compares the two as semantic versions. DownloadUpdate fetches
 * installer metadata for the latest version and downloads the named installer into a freshly
 * emptied folder. It returns the installer's path only when metadata built from the local file
 * equals the remote metadata.
 */
using System;
using System.IO;
using System.Net;
using System.Threading.Tasks;
using Newtonsoft.Json;
using VRC.PackageManagement;
using VRC.PackageManagement.Core;
using VRC.PackageManagement.Core.Types;
using SetupConstants = VRC.PackageManagement.Core.VCC;
using Utilities = VRC.CreatorCompanion.Core.Utilities;

namespace VRC.CreatorCompanion.Core
{
    public class VCCUpdater
    {
        public const string UserAgent = "VCCLauncher 1.0";
        
        public static string GetInstalledVersion()
        {
            // An empty default (value missing) and null (key missing or registry unavailable) both
            // become null here.
            var regVersion = GetVersionFromRegistry();
            if (string.IsNullOrWhiteSpace(regVersion))
            {
                return null;
            }

            return regVersion;
        }

        public static string GetVersionFromRegistry()
        {
            return Utilities.GetRegistryValueSafe(
                SetupConstants.RegKeyPath,
                "Version",
                ""
            )?.ToString();
        }

        public static async Task<string> GetAvailableVersion()
        {
            try
            {
                return await GetRemoteString(SetupConstants.LatestVersionEndpoint);
            }
            catch (Exception e)
            {
                throw e;
            }
        }

        public static async Task<string> GetRemoteString(string url)
        {
            using (var client = new WebClient())
            {
                // Each remote request sends the fixed UserAgent header.
                client.Headers.Add(HttpRequestHeader.UserAgent, UserAgent);
                return await client.DownloadStringTaskAsync(url);
            }
        }

        public static async Task<bool> UpdateAvailable(string local = null, string remote = null)
        {
            local = local ?? GetInstalledVersion();
            // With no installed version there is nothing to compare, so no update is offered.
            if (local == null) return false;
            // The remote version is fetched only when the caller passed none, and network errors
            // propagate out of this method.
            remote = remote ?? await GetAvailableVersion();
            
            // Parse throws if either string is not a valid semantic version, and nothing here
            // catches that.
            var localVer = SemanticVersioning.Version.Parse(local);
            var remoteVer = SemanticVersioning.Version.Parse(remote);

            var diff = localVer.CompareTo(remoteVer);

            return diff == -1; // If local version is lower, update is available.
        }

        public static async Task<string> DownloadUpdate()
        {
            var latestVersion = await GetAvailableVersion();
            // URLs are built by plain concatenation: base plus version, then a slash and the
            // metadata file name, and later a slash and the installer name taken from that
            // metadata.
            var baseUrlForLatestVersion = SetupConstants.UpdateEndpointBase + latestVersion;
            var metadataUrl = baseUrlForLatestVersion + "/" + InstallerMetadata.InstallerMetadataFileName;

            var metadataBody = await GetRemoteString(metadataUrl);
            var remoteInstallerMetadata =
                JsonConvert.DeserializeObject<InstallerMetadata>(metadataBody, Settings.JsonReadOptions);

            var installerUrl = baseUrlForLatestVersion + "/" + remoteInstallerMetadata.Name;
            var targetFile = Path.Combine(SetupConstants.UpdaterPath, "Game", remoteInstallerMetadata.Name);
            // targetDir is everything before the last separator, so <UpdaterPath>/Game/Setup.exe
            // gives <UpdaterPath>/Game. It is deleted recursively and recreated so no earlier
            // download stays behind.
            var targetDir = targetFile.Substring(0, targetFile.LastIndexOf(Path.DirectorySeparatorChar));

            if (Directory.Exists(targetDir))
            {
                Directory.Delete(targetDir, true);
            }
            Directory.CreateDirectory(targetDir);

            using (var client = new WebClient())
            {
                client.Headers.Add(HttpRequestHeader.UserAgent, UserAgent);
                client.DownloadProgressChanged += LogDownloadProgress;
                await client.DownloadFileTaskAsync(installerUrl, targetFile);
                client.DownloadProgressChanged -= LogDownloadProgress;

                if (File.Exists(targetFile))
                {
                    VRCLibLogger.LogInfo("Verifying installer...");
                    var localInstallerMetadata = new InstallerMetadata(targetFile);
                    
                    // Metadata is recomputed from the downloaded file and compared with the remote
                    // copy; on a mismatch a warning is logged and null is returned, leaving the
                    // file on disk.
                    if (localInstallerMetadata == remoteInstallerMetadata)
                    {
                        VRCLibLogger.LogInfo("Installer looks good.");
                        return targetFile;
                    }
                    
                    VRCLibLogger.LogWarning("An error has occurred downloading the VCC update. Please try again.");
                }
            }

            // This line is also reached when the download left no file at the target path.
            return null;
        }

        private static void LogDownloadProgress(object sender, DownloadProgressChangedEventArgs e)
        {
            VRCLibLogger.Log.Information($"Download Progress: {e.ProgressPercentage}%");
        }
    }
}
