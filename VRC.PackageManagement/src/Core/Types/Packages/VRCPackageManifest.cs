using System.Collections.Generic;
using System.IO;
using Newtonsoft.Json;

namespace VRC.PackageManagement.Core.Types.Packages
{
    /// <summary>
    /// A package's package.json, or one version's entry in a repository listing, where url is its zip.
    /// </summary>
    public class VRCPackageManifest : IVRCPackage
    {
        public string name;
        public string displayName;
        public string version;
        public string description;
        public string url;

        /// <summary>
        /// Package id to the range of its versions that this package needs.
        /// </summary>
        public Dictionary<string, string> vpmDependencies = new Dictionary<string, string>();

        /// <summary>
        /// The oldest editor the package works in, as "major.minor" (e.g. "2019.4").
        /// </summary>
        public string unity;

        /// <summary>
        /// The folder holding the package, for packages that are installed by copying a folder.
        /// </summary>
        internal string localPath;

        public string Id => name;
        public string Version => version;
        public string Title => displayName;
        public string Description => description;

        public static VRCPackageManifest FromJson(string json)
        {
            return JsonConvert.DeserializeObject<VRCPackageManifest>(json, Settings.JsonReadOptions);
        }

        internal static VRCPackageManifest FromFolder(string folder)
        {
            var manifest = FromJson(File.ReadAllText(Path.Combine(folder, "package.json")));
            manifest.localPath = folder;
            return manifest;
        }

        /// <summary>
        /// False when the package needs a newer editor than the project's; an unknown version on either side allows it.
        /// </summary>
        public bool CanBeAddedTo(UnityProject project)
        {
            var needed = UnityProject.ParseEditorVersion(unity);
            var current = project.EditorVersion;
            return needed == null || current == null || current >= needed;
        }
    }
}
