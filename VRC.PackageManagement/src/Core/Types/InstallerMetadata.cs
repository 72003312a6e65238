/*
 * Describes an installer file by name, byte size and SHA-256 hash, read from disk by the path
 * constructor, and compares two descriptions by value.
 */
using System;
using System.IO;
using System.Security.Cryptography;

namespace VRC.PackageManagement.Core.Types
{
    /// <summary>
    /// Describes an installer by its file name, size and SHA-256 hash. Two descriptions are equal when all
    /// three match.
    /// </summary>
    public class InstallerMetadata
    {
        public const string InstallerMetadataFileName = "installer-metadata.json";

        public string Name;
        public long Size;
        public string Hash;

        /// <summary>
        /// Lets an instance be made and filled without reading a file.
        /// </summary>
        public InstallerMetadata()
        {
        }

        public InstallerMetadata(string path)
        {
            var file = new FileInfo(path);
            Name = file.Name;
            Size = file.Length;
            using (var stream = file.OpenRead())
            using (var sha = SHA256.Create())
            {
                // Produces 64 lowercase hex digits: BitConverter gives "AB-CD-…", the dashes are
                // removed and the rest is lowercased.
                Hash = BitConverter.ToString(sha.ComputeHash(stream)).Replace("-", "").ToLowerInvariant();
            }
        }

        public static bool operator ==(InstallerMetadata a, InstallerMetadata b)
        {
            if (ReferenceEquals(a, b)) return true;
            if (a is null || b is null) return false;
            // The hash is compared ignoring case, so an uppercase hash from elsewhere still
            // matches a computed one; names compare exactly.
            return a.Name == b.Name && a.Size == b.Size && string.Equals(a.Hash, b.Hash, StringComparison.OrdinalIgnoreCase);
        }

        public static bool operator !=(InstallerMetadata a, InstallerMetadata b) => !(a == b);

        public override bool Equals(object obj) => obj is InstallerMetadata other && this == other;

        /// <summary>
        /// Only Name and Size feed the hash, which is consistent because equal descriptions always
        /// share both.
        /// </summary>
        public override int GetHashCode() => (Name, Size).GetHashCode();
    }
}
