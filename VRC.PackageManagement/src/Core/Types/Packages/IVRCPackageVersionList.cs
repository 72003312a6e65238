using System.Collections.Generic;

namespace VRC.PackageManagement.Core.Types.Packages
{
    /// <summary>
    /// The versions of one package, keyed by version string.
    /// </summary>
    public interface IVRCPackageVersionList
    {
        Dictionary<string, IVRCPackage> Versions { get; }

        /// <summary>
        /// Newest first by semantic version; versions that are not semantic versions come last.
        /// </summary>
        IEnumerable<IVRCPackage> VersionsDescending { get; }
    }
}
