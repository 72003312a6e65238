using System.Collections.Generic;
using VRC.PackageManagement.Core.Types.Packages;

namespace VRC.PackageManagement.Core.Types.Providers
{
    public interface IVRCPackageProvider
    {
        ProviderDescription Description { get; }

        /// <summary>
        /// The newest version of each package.
        /// </summary>
        IEnumerable<IVRCPackage> GetAll();

        Dictionary<string, IVRCPackageVersionList> GetAllWithVersions();

        bool HasPackage(string id);

        /// <summary>
        /// The newest version of the package, or null.
        /// </summary>
        IVRCPackage GetPackage(string id);
    }

    public class ProviderDescription
    {
        public string name;
    }
}
