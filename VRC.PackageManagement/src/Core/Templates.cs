/*
 * Finds and uses project templates, which are folders holding a template.json. The official ones
 * are looked up by fixed names under OfficialTemplatePath, and the user's are every subfolder of
 * UserTemplatePath that has a manifest. CreateProjectFromTemplate copies a template folder on the
 * thread pool, removes the copied manifest and reports whether the copy is a project. The user
 * template folder can be moved once from the old Documents location.
 */
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using Newtonsoft.Json;

namespace VRC.PackageManagement.Core
{
    /// <summary>
    /// Project templates: editor projects with a template.json. The official ones are copied into app data from the
    /// app's Templates folder; the user's own are kept beside them.
    /// </summary>
    public static class Templates
    {
        const string ManifestFileName = "template.json";

        public static string OfficialTemplatePath => Path.Combine(Settings.AppFolder, "OfficialTemplates");

        public static string UserTemplatePath => Path.Combine(Settings.AppFolder, "Templates");

        public static class Names
        {
            /// <summary>
            /// Folder names under OfficialTemplatePath.
            /// </summary>
            public static readonly string[] List = { "Avatar", "World", "UdonSharp" };
        }

        public class Manifest
        {
            public string displayName;
        }

        /// <summary>
        /// Paths are built from the names alone, whether or not those folders exist.
        /// </summary>
        public static List<string> GetIncludedTemplates() => Names.List.Select(GetTemplatePath).ToList();

        public static List<string> GetUserTemplates()
        {
            // No user template folder yields an empty list, not an error.
            if (!Directory.Exists(UserTemplatePath)) return new List<string>();
            // Only direct subfolders are checked, and one without template.json is skipped.
            return Directory.GetDirectories(UserTemplatePath)
                .Where(dir => File.Exists(Path.Combine(dir, ManifestFileName)))
                .ToList();
        }

        /// <summary>
        /// The official template of that name.
        /// </summary>
        public static string GetTemplatePath(string name) => Path.Combine(OfficialTemplatePath, name);

        public static Manifest GetManifestInDir(string dir)
        {
            string path = Path.Combine(dir, ManifestFileName);
            // Null for a folder without a manifest as well as for one whose manifest cannot be
            // parsed. Other read errors are not caught here.
            if (!File.Exists(path)) return null;
            try
            {
                return JsonConvert.DeserializeObject<Manifest>(File.ReadAllText(path), Settings.JsonReadOptions);
            }
            catch (JsonException e)
            {
                VRCLibLogger.LogWarning($"Could not read template manifest {path}: {e.Message}");
                return null;
            }
        }

        /// <summary>
        /// Copies the template into the new folder; true when the result is an editor project.
        /// </summary>
        public static async Task<bool> CreateProjectFromTemplate(string newPath, string templatePath)
        {
            try
            {
                await Task.Run(() => Utilities.DirectoryCopy(templatePath, newPath, true));
                // The new project keeps no template.json. File.Delete does nothing when the file
                // is absent.
                File.Delete(Path.Combine(newPath, ManifestFileName));
            }
            catch (IOException e)
            {
                VRCLibLogger.LogError($"Could not copy template {templatePath} to {newPath}: {e.Message}");
                return false;
            }
            VRCLibLogger.LogInfo($"Made project {newPath} from template {templatePath}");
            // The copy can succeed and still return false when the result does not pass
            // FolderIsUnityProject.
            return Utilities.FolderIsUnityProject(newPath);
        }

        public static void MigrateTemplatesFromDocsToAppdataIfNeeded()
        {
            Settings.MigrateFolderFromDocs("Templates", UserTemplatePath);
        }
    }
}
