/*
 * Small cross-platform helpers: operating-system checks, finding a macOS app's Info.plist,
 * registry reads that return null instead of throwing, and loading a package manifest from a
 * GitHub URL through GitHelper.
 */
using System;
using System.IO;
using VRC.PackageManagement;
using VRC.PackageManagement.Core;
using VRC.PackageManagement.Core.Types.Packages;

namespace VRC.CreatorCompanion.Core
{
    public class Utilities
    {
        public static class OperatingSystem
        {
            public static bool IsWindows() =>
                System.Runtime.InteropServices.RuntimeInformation.IsOSPlatform(System.Runtime.InteropServices.OSPlatform.Windows);

            public static bool IsMacOS() =>
                System.Runtime.InteropServices.RuntimeInformation.IsOSPlatform(System.Runtime.InteropServices.OSPlatform.OSX);
            
            public static bool IsLinux() =>
                System.Runtime.InteropServices.RuntimeInformation.IsOSPlatform(System.Runtime.InteropServices.OSPlatform.Linux);
        }

        public static string GetPlistForMacApp(string appPath)
        {
            // This needs the exact segment /MacOS/. For example,
            // /Applications/X.app/Contents/MacOS/X is cut to /Applications/X.app/Contents and
            // gives /Applications/X.app/Contents/Info.plist if that file exists, otherwise null.
            var pos = appPath.LastIndexOf("/MacOS/");
            if (pos < 0)
                return null;
            var path = appPath.Substring(0, pos);
            var plist = path + "/Info.plist";
            return File.Exists(plist) ? plist : null;
        }
        
        /// <summary>
        /// Wrapper for Registry.GetValue that wont throw exceptions on non-windows systems and returns null instead
        /// </summary>
        public static object GetRegistryValueSafe(string keyName, string valueName, object defaultValue)
        {
            try
            {
                return Microsoft.Win32.Registry.GetValue(keyName, valueName, defaultValue);
            }
            catch (Exception)
            {
                // Every exception lands here, not only the non-Windows case, yet the warning
                // always names the platform; callers just see null.
                VRCLibLogger.LogWarning($"Cannot look for registry key {keyName} on non-Windows platform");
                return null;
            }
        }

        public static VRCPackageManifest GetManifestFromGitHub(string url, bool skipCache = false)
        {
            // new Uri throws for a malformed url, while a null raw URL from GitHelper makes this
            // method return null without fetching anything.
            var rawUrl = GitHelper.GetRawUrlForGitHubManifestUri(new Uri(url));
            if (rawUrl == null)
                return null;
            
            return VRCPackageManifest.FromJson(GitHelper.GetJsonForGitHubUrl(rawUrl, skipCache));
        }
    }
}
