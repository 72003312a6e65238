/*
 * Groups package manifests by id and then by version string, and answers lookups with each
 * package's newest version.
 */
using System.Collections.Generic;
using System.Linq;
using VRC.PackageManagement.Core.Types.Packages;

namespace VRC.PackageManagement.Core.Types.Providers
{
    /// <summary>
    /// Packages from one source: a project's Packages folder, a repository listing or the user's package folders.
    /// </summary>
    public class VPMPackageProvider : IVRCPackageProvider
    {
        /// <summary>
        /// Holds only the base package id.
        /// </summary>
        public static readonly HashSet<string> nonRemovablePackages = new HashSet<string> { UnityProject.BasePackage };

        readonly Dictionary<string, IVRCPackageVersionList> _packages = new Dictionary<string, IVRCPackageVersionList>();

        public VPMPackageProvider(string name, IEnumerable<VRCPackageManifest> packages)
        {
            Description = new ProviderDescription { name = name };
            foreach (var package in packages)
            {
                // A list is made only when a package is added to it, so no stored list is ever
                // empty and First() below cannot fail.
                if (!_packages.TryGetValue(package.Id, out var list))
                {
                    _packages[package.Id] = list = new VRCPackageVersionList();
                }
                // A later manifest with the same id and version replaces the earlier one.
                list.Versions[package.Version] = package;
            }
        }

        public ProviderDescription Description { get; }

        public IEnumerable<IVRCPackage> GetAll() => _packages.Values.Select(list => list.VersionsDescending.First());

        /// <summary>
        /// Returns the provider's own dictionary, so callers share it with this provider.
        /// </summary>
        public Dictionary<string, IVRCPackageVersionList> GetAllWithVersions() => _packages;

        public bool HasPackage(string id) => _packages.ContainsKey(id);

        public IVRCPackage GetPackage(string id) =>
            _packages.TryGetValue(id, out var list) ? list.VersionsDescending.First() : null;
    }
}
