/*
 * Holds one package's versions by version string and orders them newest first.
 */
using System.Collections.Generic;
using System.Linq;

namespace VRC.PackageManagement.Core.Types.Packages
{
    public class VRCPackageVersionList : IVRCPackageVersionList
    {
        public Dictionary<string, IVRCPackage> Versions { get; } = new Dictionary<string, IVRCPackage>();

        /// <summary>
        /// A version string that fails to parse becomes null, and the default comparer puts null
        /// lowest, so in descending order such entries come after every parsed version.
        /// </summary>
        public IEnumerable<IVRCPackage> VersionsDescending =>
            Versions.Values.OrderByDescending(p => SemanticVersioning.Version.TryParse(p.Version, out var v) ? v : null);
    }
}
