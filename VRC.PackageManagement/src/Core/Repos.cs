using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using Newtonsoft.Json.Linq;
using VRC.PackageManagement.Core.Types.Packages;
using VRC.PackageManagement.Core.Types.Providers;

namespace VRC.PackageManagement.Core
{
    /// <summary>
    /// The package sources: the official and curated repository listings, read from the addresses in settings,
    /// and the user's local package folders.
    /// </summary>
    public static class Repos
    {
        public static IVRCPackageProvider Official =>
            FromListing("Official", GetOfficialRepoContents(), Settings.Load().officialRepoUrl);

        public static IVRCPackageProvider Curated =>
            FromListing("Curated", GetCuratedRepoContents(), Settings.Load().curatedRepoUrl);

        static IVRCPackageProvider LocalUserPackages =>
            new VPMPackageProvider("Local User Packages",
                Settings.Load().userPackageFolders.Where(Utilities.FolderIsVPMPackage).Select(VRCPackageManifest.FromFolder));

        /// <summary>
        /// Official, curated, then local packages; the order is fixed, as settings.selectedProviders holds one bit per
        /// provider.
        /// </summary>
        public static IEnumerable<IVRCPackageProvider> GetAll
        {
            get
            {
                yield return Official;
                yield return Curated;
                yield return LocalUserPackages;
            }
        }

        public static string GetOfficialRepoContents() => GetContents(Settings.Load().officialRepoUrl, "official");

        public static string GetCuratedRepoContents() => GetContents(Settings.Load().curatedRepoUrl, "curated");

        /// <summary>
        /// The listing at the address, kept in app data so that the last good copy serves when the address fails;
        /// null when neither is there.
        /// </summary>
        static string GetContents(string url, string cacheName)
        {
            string cachePath = Path.Combine(Settings.AppFolder, "Repos", cacheName + ".json");
            try
            {
                string json;
                using (var client = new VRCWebClient(10000) { Encoding = Encoding.UTF8 })
                {
                    json = client.DownloadString(url);
                }
                JObject.Parse(json);
                Directory.CreateDirectory(Path.GetDirectoryName(cachePath));
                File.WriteAllText(cachePath, json);
                return json;
            }
            catch (Exception e)
            {
                VRCLibLogger.LogWarning($"Could not read the repository at {url}: {e.Message}");
            }
            return File.Exists(cachePath) ? File.ReadAllText(cachePath) : null;
        }

        /// <summary>
        /// Reads { "name", "packages": { id: { "versions": { version: package.json with "url" } } } }; a relative url
        /// is taken from the listing's address.
        /// </summary>
        static IVRCPackageProvider FromListing(string name, string json, string url)
        {
            var packages = new List<VRCPackageManifest>();
            if (json != null)
            {
                foreach (var package in ((JObject)JObject.Parse(json)["packages"]).Properties())
                {
                    foreach (var version in ((JObject)package.Value["versions"]).Properties())
                    {
                        var manifest = version.Value.ToObject<VRCPackageManifest>();
                        if (manifest.url != null) manifest.url = new Uri(new Uri(url), manifest.url).AbsoluteUri;
                        packages.Add(manifest);
                    }
                }
            }
            return new VPMPackageProvider(name, packages);
        }
    }
}
