/*
 * Reads and changes one editor project folder. GetSDKType classifies the project from its Packages
 * and Assets folders and from Git dependencies in Packages/manifest.json. AddVPMPackage works out
 * a package and its missing dependencies against the project's own packages and Repos.GetAll, and
 * Install then copies or downloads each into Packages/id and records it in vpm-manifest.json.
 * MakeBackup zips the project. The two migration methods turn legacy or Git-based projects into
 * ones with embedded packages. Path, Name and valid are set when the object is built, while every
 * other property reads the disk again at each use.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Net;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using Newtonsoft.Json.Linq;
using VRC.PackageManagement.Core.Types.Packages;
using VRC.PackageManagement.Core.Types.Providers;
using SysPath = System.IO.Path;

namespace VRC.PackageManagement.Core.Types
{
    /// <summary>
    /// An editor project folder and the packages in its Packages folder, which Packages/vpm-manifest.json records.
    /// </summary>
    public class UnityProject
    {
        internal const string BasePackage = "com.weldaria.base";
        internal const string AvatarsPackage = "com.weldaria.avatars";
        internal const string WorldsPackage = "com.weldaria.worlds";
        internal const string UdonSharpPackage = "com.weldaria.udonsharp";
        /// <summary>
        /// The ids GetSDKType treats as SDK packages.
        /// </summary>
        static readonly string[] SdkPackages = { BasePackage, AvatarsPackage, WorldsPackage, UdonSharpPackage };

        /// <summary>
        /// Left out of backups and migrated copies: the editor rebuilds them.
        /// </summary>
        static readonly string[] GeneratedFolders = { "Library", "Temp", "Logs" };

        public enum ProjectSDKType
        {
            None,
            SDK2,
            SDK3LegacyAvatar,
            SDK3LegacyWorld,
            SDK3Avatar,
            SDK3World,
            SDK3Package,
            SDK3AvatarGit,
            SDK3WorldGit,
            SDK3PackageGit,
            VRCSDKGitMigrationEligible,
            VRCSDKWithGitPackages,
            VRCMixedSDKWithGitPackages,
        }

        public string Path { get; }
        public string Name { get; }
        /// <summary>
        /// Set from FolderIsUnityProject when the object is built and cleared by the migrations on
        /// failure. It is never recomputed.
        /// </summary>
        public bool valid;

        public UnityProject(string path)
        {
            // Trailing separators are trimmed so GetFileName returns the folder name:
            // "D:/Work/Foo/" gives Path "D:/Work/Foo" and Name "Foo". A null path stays null.
            Path = path?.TrimEnd('/', '\\');
            Name = SysPath.GetFileName(Path);
            valid = Utilities.FolderIsUnityProject(Path);
        }

        string PackagesPath => SysPath.Combine(Path, "Packages");
        string ManifestPath => SysPath.Combine(PackagesPath, "manifest.json");
        string VpmManifestPath => SysPath.Combine(PackagesPath, "vpm-manifest.json");

        /// <summary>
        /// Builds a new provider at each read from the subfolders of Packages that pass
        /// FolderIsVPMPackage. Without a Packages folder the provider is empty.
        /// </summary>
        public IVRCPackageProvider VPMProvider =>
            new VPMPackageProvider(Name, Directory.Exists(PackagesPath)
                ? Directory.GetDirectories(PackagesPath).Where(Utilities.FolderIsVPMPackage).Select(VRCPackageManifest.FromFolder)
                : Enumerable.Empty<VRCPackageManifest>());

        /// <summary>
        /// The editor version in ProjectSettings/ProjectVersion.txt, as major.minor, or null.
        /// </summary>
        internal Version EditorVersion
        {
            get
            {
                string file = SysPath.Combine(Path, "ProjectSettings", "ProjectVersion.txt");
                // The file is read again at each use, so deleting it, as the legacy migration
                // does, makes this null.
                return File.Exists(file) ? ParseEditorVersion(File.ReadAllText(file)) : null;
            }
        }

        internal static Version ParseEditorVersion(string text)
        {
            // Takes the first two dot-separated numbers anywhere in the text. "m_EditorVersion:
            // 2019.4.31f1" gives 2019.4, and null or text without digits gives null.
            var match = Regex.Match(text ?? "", @"(\d+)\.(\d+)");
            return match.Success ? new Version(int.Parse(match.Groups[1].Value), int.Parse(match.Groups[2].Value)) : null;
        }

        /// <summary>
        /// True when Packages/manifest.json is absent.
        /// </summary>
        public static bool IsPreUPMProject(string path) => !File.Exists(SysPath.Combine(path, "Packages", "manifest.json"));

        /// <summary>
        /// Only the two legacy SDK3 types qualify.
        /// </summary>
        public static bool ProjectTypeCanBeMigrated(ProjectSDKType type) =>
            type == ProjectSDKType.SDK3LegacyAvatar || type == ProjectSDKType.SDK3LegacyWorld;

        public static bool ProjectTypeShouldBeAdded(ProjectSDKType type) => type != ProjectSDKType.None;

        /// <summary>
        /// First rule that holds; "SDK packages" are base, avatars, worlds and udonsharp, "embedded" means a folder
        /// Packages/id, "Git" a dependency in Packages/manifest.json whose value is a Git URL.
        ///   SDK packages as Git, and some embedded          -> VRCMixedSDKWithGitPackages
        ///   SDK packages as Git, plus other Git packages    -> VRCSDKWithGitPackages
        ///   SDK packages as Git only                        -> VRCSDKGitMigrationEligible
        ///   avatars embedded                                -> SDK3Avatar  (SDK3AvatarGit with other Git packages)
        ///   worlds or udonsharp embedded                    -> SDK3World   (SDK3WorldGit with other Git packages)
        ///   base embedded                                   -> SDK3Package (SDK3PackageGit with other Git packages)
        ///   Assets/VRCSDK/Plugins/VRCSDK2.dll               -> SDK2
        ///   Assets/VRCSDK and Assets/Udon                   -> SDK3LegacyWorld
        ///   Assets/VRCSDK                                   -> SDK3LegacyAvatar
        ///   otherwise                                       -> None
        /// </summary>
        public ProjectSDKType GetSDKType()
        {
            var git = GitDependencies().Keys;
            // The Git keys are split into SDK ids and all others; both flags can be true at once.
            bool sdkGit = git.Any(SdkPackages.Contains);
            bool otherGit = git.Any(id => !SdkPackages.Contains(id));
            // Counts as embedded whenever the folder Packages/id exists, whatever it holds.
            bool Embedded(string id) => Directory.Exists(SysPath.Combine(PackagesPath, id));

            if (sdkGit)
            {
                // For example, base given as a Git URL plus an existing
                // Packages/com.weldaria.avatars folder gives the Mixed type before other Git
                // packages are even considered.
                return SdkPackages.Any(Embedded) ? ProjectSDKType.VRCMixedSDKWithGitPackages
                    : otherGit ? ProjectSDKType.VRCSDKWithGitPackages
                    : ProjectSDKType.VRCSDKGitMigrationEligible;
            }
            // Avatars is checked before worlds, so a project with both embedded is SDK3Avatar.
            if (Embedded(AvatarsPackage)) return otherGit ? ProjectSDKType.SDK3AvatarGit : ProjectSDKType.SDK3Avatar;
            if (Embedded(WorldsPackage) || Embedded(UdonSharpPackage))
            {
                return otherGit ? ProjectSDKType.SDK3WorldGit : ProjectSDKType.SDK3World;
            }
            if (Embedded(BasePackage)) return otherGit ? ProjectSDKType.SDK3PackageGit : ProjectSDKType.SDK3Package;

            string sdk = SysPath.Combine(Path, "Assets", "VRCSDK");
            // The SDK2 plugin is checked before the bare folder, because an SDK2 project also has
            // Assets/VRCSDK.
            if (File.Exists(SysPath.Combine(sdk, "Plugins", "VRCSDK2.dll"))) return ProjectSDKType.SDK2;
            if (Directory.Exists(sdk))
            {
                return Directory.Exists(SysPath.Combine(Path, "Assets", "Udon"))
                    ? ProjectSDKType.SDK3LegacyWorld
                    : ProjectSDKType.SDK3LegacyAvatar;
            }
            return ProjectSDKType.None;
        }

        /// <summary>
        /// Dependencies in Packages/manifest.json given as Git URLs, id to URL.
        /// </summary>
        Dictionary<string, string> GitDependencies()
        {
            // A missing manifest gives an empty object, so the lookup is null and the result is
            // empty. Invalid JSON throws from ReadJson.
            var dependencies = ReadJson(ManifestPath)["dependencies"] as JObject;
            if (dependencies == null) return new Dictionary<string, string>();
            return dependencies.Properties()
                .Where(p => p.Value.Type == JTokenType.String && Regex.IsMatch((string)p.Value, @"^git[+@:]|\.git(#.*)?$"))
                .ToDictionary(p => p.Name, p => (string)p.Value);
        }

        /// <summary>
        /// Installs the package into Packages/id, replacing any installed version, then those of its dependencies
        /// that the project lacks or has outside the needed range, each at the newest release that a repository
        /// has in that range. All of them are looked up first, so a dependency that no repository has changes nothing.
        /// </summary>
        public void AddVPMPackage(IVRCPackage package)
        {
            // The installed set is read once, before anything is installed, so planned packages
            // are checked against the project as it was.
            var installed = VPMProvider;
            var packages = new List<VRCPackageManifest>();
            // Plans depth first: the package comes first, then each missing dependency with its
            // own dependencies.
            void Add(VRCPackageManifest manifest)
            {
                packages.Add(manifest);
                foreach (var dependency in manifest.vpmDependencies)
                {
                    // A dependency is skipped when an entry with that id is already planned,
                    // whatever its version, or when an installed version meets the range. For
                    // example, if A needs B "^1.0", an installed B 1.2 is kept, while an installed
                    // B 0.9 leads to planning the newest B 1.x any repository has.
                    if (packages.Any(p => p.Id == dependency.Key) || Newest(new[] { installed }, dependency.Key, dependency.Value) != null) continue;
                    Add(Newest(Repos.GetAll, dependency.Key, dependency.Value)
                        ?? throw new InvalidOperationException($"No repository has {dependency.Key} {dependency.Value}, which {manifest.Id} needs"));
                }
            }
            // The package must be a VRCPackageManifest, or the cast throws before anything
            // changes.
            Add((VRCPackageManifest)package);
            // Installs in planning order. If one install fails, the ones before it stay installed.
            packages.ForEach(Install);
        }

        /// <summary>
        /// Same path as adding, because Install replaces any installed folder.
        /// </summary>
        public void UpdateVPMPackage(IVRCPackage package) => AddVPMPackage(package);

        public bool RemoveVPMPackage(string id)
        {
            string folder = SysPath.Combine(PackagesPath, id);
            // False for a package that is not installed, and vpm-manifest.json is then left
            // untouched.
            if (!Directory.Exists(folder)) return false;
            Directory.Delete(folder, true);
            // The null-conditional leaves a manifest without dependencies unchanged. EditJson
            // still writes the file, creating "{}" when it was missing.
            EditJson(VpmManifestPath, json => ((JObject)json["dependencies"])?.Remove(id));
            VRCLibLogger.LogInfo($"Removed {id} from {Name}");
            return true;
        }

        /// <summary>
        /// Copies a local package's folder, or downloads and unpacks its zip.
        /// </summary>
        void Install(VRCPackageManifest package)
        {
            string target = SysPath.Combine(PackagesPath, package.Id);
            string zip = null;
            // A null localPath marks a repository package, which is downloaded from its url. The
            // download happens before the old folder is deleted, so a failed download leaves the
            // installed version in place.
            if (package.localPath == null)
            {
                zip = SysPath.GetTempFileName();
                using (var client = new WebClient())
                {
                    client.DownloadFile(package.url, zip);
                }
            }

            // The old folder is removed first so that no files of the previous version remain and
            // extraction does not hit existing files.
            if (Directory.Exists(target)) Directory.Delete(target, true);
            if (zip == null)
            {
                Utilities.DirectoryCopy(package.localPath, target, true);
            }
            else
            {
                ZipFile.ExtractToDirectory(zip, target);
                File.Delete(zip);
            }

            EditJson(VpmManifestPath, json =>
            {
                // Creates the dependencies object when the file lacks one.
                var dependencies = json["dependencies"] as JObject ?? (JObject)(json["dependencies"] = new JObject());
                // Writes only the version, replacing any earlier entry for this id.
                dependencies[package.Id] = new JObject { ["version"] = package.Version };
            });
            VRCLibLogger.LogInfo($"Added {package.Id} {package.Version} to {Name}");
        }

        /// <summary>
        /// The newest release of the package in the range ("*" for any) among the providers' packages, or null.
        /// </summary>
        static VRCPackageManifest Newest(IEnumerable<IVRCPackageProvider> providers, string id, string range)
        {
            // "*" accepts any version; a range the library cannot parse throws here.
            var wanted = SemanticVersioning.Range.Parse(range);
            // Merges the versions of the id from every provider and drops version strings that do
            // not parse. The highest version wins, and because the sort is stable, a tie goes to
            // the earlier provider. Every shown provider holds manifests, which the cast relies
            // on.
            return providers
                .SelectMany(p => p.GetAllWithVersions().TryGetValue(id, out var list) ? list.Versions.Values : Enumerable.Empty<IVRCPackage>())
                .Select(p => (package: (VRCPackageManifest)p, version: SemanticVersioning.Version.TryParse(p.Version, out var v) ? v : null))
                .Where(p => p.version != null && wanted.IsSatisfied(p.version))
                .OrderByDescending(p => p.version)
                .Select(p => p.package)
                .FirstOrDefault();
        }

        /// <summary>
        /// A missing file counts as an empty object; invalid JSON throws.
        /// </summary>
        static JObject ReadJson(string file) => File.Exists(file) ? JObject.Parse(File.ReadAllText(file)) : new JObject();

        static void EditJson(string file, Action<JObject> edit)
        {
            var json = ReadJson(file);
            edit(json);
            // Rewrites the whole file, creating it when absent; the containing folder must already
            // exist.
            File.WriteAllText(file, json.ToString());
        }

        /// <summary>
        /// Zips the project, without the folders the editor rebuilds, into settings' projectBackupPath.
        /// </summary>
        public bool MakeBackup(out string path)
        {
            // Names the file with the project name and the local time to the second. A second
            // backup in the same second finds the file already there, the create fails with an
            // IOException, and false is returned.
            path = SysPath.Combine(Settings.Load().projectBackupPath, $"{Name}-{DateTime.Now:yyyy-MM-dd_HH-mm-ss}.zip");
            try
            {
                Directory.CreateDirectory(SysPath.GetDirectoryName(path));
                using (var zip = ZipFile.Open(path, ZipArchiveMode.Create))
                {
                    AddToZip(zip, Path, "");
                }
                VRCLibLogger.LogInfo($"Backed up {Name} to {path}");
                return true;
            }
            catch (Exception e) when (e is IOException || e is UnauthorizedAccessException)
            {
                VRCLibLogger.LogError($"Could not back up {Name} to {path}: {e.Message}");
                return false;
            }
        }

        /// <summary>
        /// Entry names are relative to the project root with "/" separators, for example
        /// "Assets/Scenes/Main.unity".
        /// </summary>
        static void AddToZip(ZipArchive zip, string folder, string prefix)
        {
            foreach (string file in Directory.GetFiles(folder))
            {
                zip.CreateEntryFromFile(file, prefix + SysPath.GetFileName(file));
            }
            foreach (string dir in Directory.GetDirectories(folder))
            {
                string name = SysPath.GetFileName(dir);
                // Generated folders are skipped only at the top level, so an Assets/Library folder
                // is still backed up.
                if (prefix == "" && GeneratedFolders.Contains(name)) continue;
                AddToZip(zip, dir, prefix + name + "/");
            }
        }

        /// <summary>
        /// Turns a project with a legacy SDK in Assets into one with the newest SDK packages from the repository
        /// (null: the official one), on a copy "name-Migrated" beside it unless in place. Null when cancelled.
        /// </summary>
        public static UnityProject MigrateLegacyProject(string path, IVRCPackageProvider repository, bool inPlace, CancellationToken token)
        {
            var source = new UnityProject(path);
            // The type is read from the source before copying. Anything other than
            // SDK3LegacyWorld, including None, gets the avatars package.
            string sdkPackage = source.GetSDKType() == ProjectSDKType.SDK3LegacyWorld ? WorldsPackage : AvatarsPackage;
            string target = inPlace ? source.Path : SysPath.Combine(SysPath.GetDirectoryName(source.Path), source.Name + "-Migrated");
            try
            {
                if (!inPlace)
                {
                    VRCLibLogger.LogInfo($"Copying {source.Path} to {target}");
                    Directory.CreateDirectory(target);
                    // A copy gets the top-level files, overwriting existing ones, and every
                    // top-level folder except the generated ones.
                    foreach (string file in Directory.GetFiles(source.Path))
                    {
                        File.Copy(file, SysPath.Combine(target, SysPath.GetFileName(file)), true);
                    }
                    foreach (string dir in Directory.GetDirectories(source.Path))
                    {
                        string name = SysPath.GetFileName(dir);
                        if (!GeneratedFolders.Contains(name)) Utilities.DirectoryCopy(dir, SysPath.Combine(target, name), true);
                    }
                }

                // Paths relative to the target. Library and Logs are listed for in-place runs,
                // since a copy never has them. After ProjectVersion.txt is deleted, EditorVersion
                // of the result is null.
                var obsolete = new List<string>
                {
                    "Assets/VRCSDK", "Assets/Udon", "Assets/WeldaRia Examples", "Packages/com.weldaria.vrcsdk3",
                    "ProjectSettings/ProjectVersion.txt", "Library", "Logs",
                };
                // Also deletes an Assets folder named after each curated package's title. Reading
                // Repos.Curated fetches that listing, or its cached copy.
                obsolete.AddRange(Repos.Curated.GetAll().Where(p => !string.IsNullOrEmpty(p.Title)).Select(p => "Assets/" + p.Title));
                foreach (string relative in obsolete)
                {
                    // Cancellation is checked between deletions, so a cancel keeps the copy and
                    // whatever was already deleted.
                    if (token.IsCancellationRequested) return Cancelled();
                    string full = SysPath.Combine(target, relative);
                    if (Directory.Exists(full)) Directory.Delete(full, true);
                    else if (File.Exists(full)) File.Delete(full);
                    else continue;
                    VRCLibLogger.LogInfo($"Deleted {relative}");
                }

                if (token.IsCancellationRequested) return Cancelled();
                var project = new UnityProject(target);
                // A project without Packages/manifest.json gets an empty one, so IsPreUPMProject
                // is false afterwards.
                if (!File.Exists(project.ManifestPath))
                {
                    Directory.CreateDirectory(project.PackagesPath);
                    File.WriteAllText(project.ManifestPath, "{\n  \"dependencies\": {}\n}\n");
                    VRCLibLogger.LogInfo("Made Packages/manifest.json");
                }

                if (token.IsCancellationRequested) return Cancelled();
                // Only the SDK package comes from the given repository; its dependencies are then
                // found through Repos.GetAll inside AddVPMPackage.
                var package = Newest(new[] { repository ?? Repos.Official }, sdkPackage, "*")
                    ?? throw new InvalidOperationException($"The repository has no release of {sdkPackage}");
                VRCLibLogger.LogInfo($"Installing {package.Id} {package.Version}");
                project.AddVPMPackage(package);
                VRCLibLogger.LogInfo($"Migrated {source.Name} to {target}");
                return project;
            }
            catch (Exception e)
            {
                VRCLibLogger.LogError($"Could not migrate {source.Name}: {e.Message}");
                // Any failure, including one during the copy, returns a project with valid false.
                // Null means only that the run was cancelled.
                return new UnityProject(target) { valid = false };
            }
        }

        static UnityProject Cancelled()
        {
            VRCLibLogger.LogWarning("Migration cancelled");
            return null;
        }

        /// <summary>
        /// Replaces each Git dependency that a repository provides with its newest release, embedded.
        /// </summary>
        public static async Task<UnityProject> MigrateGitProject(string path)
        {
            var project = new UnityProject(path);
            try
            {
                await Task.Run(() =>
                {
                    // The list is built once, so each listing is fetched once for the whole loop
                    // instead of once for every dependency.
                    var providers = Repos.GetAll.ToList();
                    // GitDependencies returns a new dictionary, so removing entries from the
                    // manifest inside the loop does not disturb this enumeration.
                    foreach (var dependency in project.GitDependencies())
                    {
                        var package = Newest(providers, dependency.Key, "*");
                        if (package == null)
                        {
                            VRCLibLogger.LogWarning($"No repository has {dependency.Key}; it stays a Git dependency");
                            continue;
                        }
                        VRCLibLogger.LogInfo($"Replacing Git dependency {dependency.Key} with {package.Version}");
                        // The cast holds because GitDependencies found this dependencies object.
                        // The Git entry is removed before the embedded copy is installed.
                        EditJson(project.ManifestPath, json => ((JObject)json["dependencies"]).Remove(dependency.Key));
                        project.AddVPMPackage(package);
                    }
                });
            }
            catch (Exception e)
            {
                VRCLibLogger.LogError($"Could not migrate {project.Name}: {e.Message}");
                // The first failure stops the loop. Dependencies already replaced stay replaced,
                // and the project is still returned, marked invalid.
                project.valid = false;
            }
            return project;
        }
    }
}
