/*
 * Read-only identity and text of one package version.
 */
namespace VRC.PackageManagement.Core.Types.Packages
{
    public interface IVRCPackage
    {
        string Id { get; }
        string Version { get; }
        string Title { get; }
        string Description { get; }
    }
}
