using System.IO;

namespace VRC.PackageManagement.Core
{
    /// <summary>
    /// Where the app finds its installed version and its updates. The addresses come from settings.json.
    /// </summary>
    public static class VCC
    {
        public const string RegKeyPath = @"HKEY_CURRENT_USER\Software\WeldaRia\CreatorCompanion";

        public static string LatestVersionEndpoint => Settings.Load().latestVersionUrl;

        public static string UpdateEndpointBase => Settings.Load().updateBaseUrl;

        public static string UpdaterPath => Path.Combine(Settings.AppFolder, "Updater");
    }
}
