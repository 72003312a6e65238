/*
 * Holds the app's user settings as public fields that are serialised to settings.json in the local
 * app-data folder. Load caches one shared instance together with the file's last-write time. It
 * reads the file again only when that time changes, and Save refreshes the stored time after
 * writing the shared instance. The helper methods change a list or field and save at once, but
 * only when something actually changed. Two migration helpers move data left under the old
 * Documents folder into app data.
 */
using System;
using System.Collections.Generic;
using System.IO;
using Newtonsoft.Json;

namespace VRC.PackageManagement.Core
{
    /// <summary>
    /// The app's settings, kept as settings.json in the app-data folder. Load hands every caller the same
    /// instance until the file changes on disk, so a value one caller saves is not lost when another saves.
    /// </summary>
    public class Settings
    {
        public const string AppFolderName = "WeldaRiaCreatorCompanion-Beta";

        public static string AppFolder =>
            Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), AppFolderName);

        public static string DefaultPath => Path.Combine(AppFolder, "settings.json");

        static string DocumentsFolder =>
            Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.MyDocuments), AppFolderName);

        /// <summary>
        /// Editor versions the app accepts, as full version strings.
        /// </summary>
        public static readonly HashSet<string> AllowedUnityVersions = new HashSet<string> { "2019.4.31f1" };

        /// <summary>
        /// Replace makes the file's lists take the place of the field initialisers instead of being
        /// added to them, and Ignore lets files with unknown or old keys load.
        /// </summary>
        public static readonly JsonSerializerSettings JsonReadOptions = new JsonSerializerSettings
        {
            ObjectCreationHandling = ObjectCreationHandling.Replace,
            MissingMemberHandling = MissingMemberHandling.Ignore,
        };

        public static readonly JsonSerializerSettings JsonWriteOptions = new JsonSerializerSettings
        {
            Formatting = Formatting.Indented,
        };

        public string pathToUnityExe;
        public string pathToUnityHub;
        public List<string> unityEditors = new List<string>();
        public List<string> userProjects = new List<string>();
        // The first start opens the Requirements screen.
        public int lastUIState = (int) FSM.StateManager.State.Requirements;
        public string lastSelectedProject;
        public string defaultProjectPath = Environment.GetFolderPath(Environment.SpecialFolder.MyDocuments);
        public string projectBackupPath = Path.Combine(AppFolder, "ProjectBackups");
        public List<string> userPackageFolders = new List<string>();
        /// <summary>
        /// A bit mask over Repos.GetAll, so the default 1 selects only the first provider there,
        /// the official one.
        /// </summary>
        public uint selectedProviders = 1;
        public bool showPrereleasePackages;
        public bool skipUnityAutoFind;
        public bool allowPii;
        public int windowSize = 1;
        public DateTime lastNewsUpdate;

        // Addresses, so that a run can point them at files on this machine.
        public string officialRepoUrl = "https://packages.weldaria.example/official.json";
        public string curatedRepoUrl = "https://packages.weldaria.example/curated.json";
        public string latestVersionUrl = "https://vcc.weldaria.example/releases/latest.txt";
        public string updateBaseUrl = "https://vcc.weldaria.example/releases/";

        /// <summary>
        /// Cache for Load. It holds the shared instance, the path it came from, and that file's
        /// last-write time, or MinValue when no file existed.
        /// </summary>
        static Settings _shared;
        static string _sharedPath;
        static DateTime _sharedStamp;

        public static Settings Load()
        {
            string path = DefaultPath;
            // A missing file gives MinValue, so the default instance stays cached until a file
            // appears.
            DateTime stamp = File.Exists(path) ? File.GetLastWriteTimeUtc(path) : DateTime.MinValue;
            // The instance is reused only while the path and write time match. A change made to
            // the file by hand or by another process is picked up at the next Load.
            if (_shared != null && _sharedPath == path && _sharedStamp == stamp)
            {
                return _shared;
            }

            Settings settings = null;
            if (File.Exists(path))
            {
                try
                {
                    // A file holding only "null" deserialises to null and falls through to
                    // defaults, the same as a file that cannot be read.
                    settings = JsonConvert.DeserializeObject<Settings>(File.ReadAllText(path), JsonReadOptions);
                }
                catch (Exception e)
                {
                    // On a read error defaults are used, and the bad file stays as it is until the
                    // next Save writes over it.
                    VRCLibLogger.LogError($"Could not read settings at {path}: {e.Message}");
                }
            }

            _shared = settings ?? new Settings();
            _sharedPath = path;
            _sharedStamp = stamp;
            return _shared;
        }

        public void Save()
        {
            string path = DefaultPath;
            Directory.CreateDirectory(Path.GetDirectoryName(path));
            File.WriteAllText(path, JsonConvert.SerializeObject(this, JsonWriteOptions));
            // Storing the new write time keeps the next Load from rereading the file and replacing
            // the shared instance. Saving any other instance leaves the stamp unchanged, so the
            // next Load reloads and that instance becomes the shared one.
            if (this == _shared && _sharedPath == path)
            {
                _sharedStamp = File.GetLastWriteTimeUtc(path);
            }
        }

        /// <summary>
        /// Earlier versions kept settings.json under Documents. It is moved once, while app data has none.
        /// </summary>
        public static void MigrateSettingsFromDocsToAppdataIfNeeded()
        {
            string oldPath = Path.Combine(DocumentsFolder, "settings.json");
            // Does nothing once app data has a settings file. After a move the old file is gone,
            // so repeat calls are harmless.
            if (File.Exists(DefaultPath) || !File.Exists(oldPath)) return;

            Directory.CreateDirectory(AppFolder);
            File.Move(oldPath, DefaultPath);
            VRCLibLogger.LogInfo($"Moved settings from {oldPath} to {DefaultPath}");
        }

        /// <summary>
        /// Moves a folder from the old Documents location into app data when app data has none yet.
        /// </summary>
        internal static void MigrateFolderFromDocs(string name, string destination)
        {
            string oldPath = Path.Combine(DocumentsFolder, name);
            // The same rule as the settings move: nothing happens when the destination already
            // exists or there is nothing at the old location.
            if (Directory.Exists(destination) || !Directory.Exists(oldPath)) return;

            // Only the parent folder is created, because Directory.Move needs the destination
            // itself to be absent.
            Directory.CreateDirectory(Path.GetDirectoryName(destination));
            Directory.Move(oldPath, destination);
            VRCLibLogger.LogInfo($"Moved {oldPath} to {destination}");
        }

        public void AddProject(string path)
        {
            // A path already in the list is ignored without saving; matching is exact and
            // case-sensitive.
            if (userProjects.Contains(path)) return;
            userProjects.Add(path);
            Save();
        }

        public void RemoveProject(string path)
        {
            // Saves only when the path was actually in the list.
            if (userProjects.Remove(path)) Save();
        }

        public void RemoveInvalidProjects()
        {
            // RemoveAll returns how many were dropped, so the file is written only when at least
            // one project folder no longer qualifies.
            if (userProjects.RemoveAll(p => !Utilities.FolderIsUnityProject(p)) > 0) Save();
        }

        public void SaveLastSelectedProject(string path)
        {
            lastSelectedProject = path;
            Save();
        }

        public bool AddLocalPackage(string path)
        {
            // Returns false without saving for a folder that is not a package or is already
            // listed.
            if (!Utilities.FolderIsVPMPackage(path) || userPackageFolders.Contains(path)) return false;
            userPackageFolders.Add(path);
            Save();
            return true;
        }

        public bool RemoveLocalPackage(string path)
        {
            if (!userPackageFolders.Remove(path)) return false;
            Save();
            return true;
        }

        public void RemoveInvalidPackages()
        {
            if (userPackageFolders.RemoveAll(p => !Utilities.FolderIsVPMPackage(p)) > 0) Save();
        }
    }
}
