/*
 * Checks folders on disk (whether one is an editor project, or holds a package manifest with a
 * name and version, or whether a path names a directory), copies directory trees, opens a folder
 * through the engine, and reads or applies the window size chosen in saved settings. Both
 * window-size methods index the WindowSizes table by settings.windowSize.
 */
using System.IO;
using Newtonsoft.Json.Linq;

namespace VRC.PackageManagement.Core
{
    public static class Utilities
    {
        /// <summary>
        /// Window sizes that settings.windowSize picks from, 0 to 3.
        /// </summary>
        static readonly int[,] WindowSizes = { { 1024, 640 }, { 1280, 800 }, { 1600, 1000 }, { 1920, 1200 } };

        public static bool FolderIsUnityProject(string path)
        {
            // A blank path returns false before the disk is touched. Both subfolders must exist.
            return !string.IsNullOrWhiteSpace(path)
                   && Directory.Exists(Path.Combine(path, "Assets"))
                   && Directory.Exists(Path.Combine(path, "ProjectSettings"));
        }

        /// <summary>
        /// A package folder holds a package.json that names the package and its version.
        /// </summary>
        public static bool FolderIsVPMPackage(string path)
        {
            if (string.IsNullOrWhiteSpace(path)) return false;
            string manifestPath = Path.Combine(path, "package.json");
            if (!File.Exists(manifestPath)) return false;
            try
            {
                var manifest = JObject.Parse(File.ReadAllText(manifestPath));
                // A missing key casts to null, so a manifest lacking name or version gives false.
                return !string.IsNullOrWhiteSpace((string)manifest["name"])
                       && !string.IsNullOrWhiteSpace((string)manifest["version"]);
            }
            catch (Newtonsoft.Json.JsonException)
            {
                return false;
            }
        }

        public static void DirectoryCopy(string sourceDirName, string destDirName, bool copySubDirs)
        {
            var dir = new DirectoryInfo(sourceDirName);
            if (!dir.Exists)
            {
                throw new DirectoryNotFoundException("Source directory does not exist or could not be found: " + sourceDirName);
            }

            Directory.CreateDirectory(destDirName);
            foreach (FileInfo file in dir.GetFiles())
            {
                // Existing files at the destination are overwritten. Extra files already there are
                // left in place.
                file.CopyTo(Path.Combine(destDirName, file.Name), true);
            }

            if (!copySubDirs) return;
            foreach (DirectoryInfo subdir in dir.GetDirectories())
            {
                // Passing true copies the whole subtree, not just one level.
                DirectoryCopy(subdir.FullName, Path.Combine(destDirName, subdir.Name), true);
            }
        }

        /// <summary>
        /// A path that does not exist yet counts as a directory when it has no file extension.
        /// </summary>
        public static bool IsPathDirectory(string path)
        {
            // An existing file is never a directory, even without an extension. A missing "docs"
            // counts as a directory; a missing "a.txt" does not.
            if (string.IsNullOrWhiteSpace(path) || File.Exists(path)) return false;
            return Directory.Exists(path) || string.IsNullOrEmpty(Path.GetExtension(path));
        }

        public static void OpenFolder(string path)
        {
            UnityEngine.Application.OpenURL("file:///" + path);
        }

        public static string GetWindowSize()
        {
            int size = Settings.Load().windowSize;
            // For example, windowSize 1 gives "1280x800".
            return $"{WindowSizes[size, 0]}x{WindowSizes[size, 1]}";
        }

        public static void ApplyWindowSize()
        {
            int size = Settings.Load().windowSize;
            // The false argument keeps the app windowed rather than fullscreen.
            UnityEngine.Screen.SetResolution(WindowSizes[size, 0], WindowSizes[size, 1], false);
        }
    }
}
