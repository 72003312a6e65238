/*
 * Tests the package model: installing, updating and removing VPM packages, reading a project's SDK
 * type from its layout, backups, migrations, templates and the repository listings.
 * PackageModelHome points the official and curated repository URLs at local JSON files. Its
 * MakeProject writes a minimal editor project, so each test starts from known files. Results are
 * checked through the VPM provider and by reading vpm-manifest.json and manifest.json back from
 * disk.
 */
using System;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using VRC.PackageManagement.Core;
using VRC.PackageManagement.Core.Types;
using VRC.PackageManagement.Core.Types.Packages;
using Xunit;
using SDK = VRC.PackageManagement.Core.Types.UnityProject.ProjectSDKType;

/// <summary>
/// Points the repositories at the stand-in in stubs/repos and makes editor projects from lists of files.
/// </summary>
public abstract class PackageModelHome : TestHome
{
    /// <summary>
    /// Folder of repository JSON files that the settings are pointed at.
    /// </summary>
    protected static readonly string StubRepos = Path.Combine(RepoRoot, "stubs", "repos");

    protected PackageModelHome()
    {
        // xUnit builds a new test class instance for each test, so this runs before every test and
        // saves these URLs into its settings.
        var settings = Settings.Load();
        settings.officialRepoUrl = FileUrl(Path.Combine(StubRepos, "official.json"));
        settings.curatedRepoUrl = FileUrl(Path.Combine(StubRepos, "curated.json"));
        settings.Save();
    }

    protected UnityProject MakeProject(string name, params string[] files)
    {
        string path = Path.Combine(Home, name);
        // Every project also gets Assets/.gitkeep and ProjectSettings/ProjectVersion.txt. The
        // version file holds 2019.4.31f1, and every other file holds {} so that JSON files parse.
        foreach (string file in files.Concat(new[] { "Assets/.gitkeep", "ProjectSettings/ProjectVersion.txt" }))
        {
            Directory.CreateDirectory(Path.GetDirectoryName(Path.Combine(path, file)));
            File.WriteAllText(Path.Combine(path, file), file.EndsWith("ProjectVersion.txt") ? "m_EditorVersion: 2019.4.31f1" : "{}");
        }
        return new UnityProject(path);
    }

    /// <summary>
    /// Reads a project file as JSON and throws if it does not parse.
    /// </summary>
    protected static JObject Json(UnityProject project, string file) =>
        JObject.Parse(File.ReadAllText(Path.Combine(project.Path, file)));
}

public class PackageModelInstallTests : PackageModelHome
{
    [Fact]
    public void AddsPackageWithItsDependencyThenRemovesIt()
    {
        var project = MakeProject("P", "Packages/manifest.json");
        var worlds = Repos.Official.GetAllWithVersions()["com.weldaria.worlds"].Versions["3.1.0"];
        // Round-tripping through JSON yields a separate manifest, so adding a dependency to it
        // leaves the repository's 3.1.0 entry unchanged.
        var needsMissing = VRCPackageManifest.FromJson(JsonConvert.SerializeObject(worlds));
        needsMissing.vpmDependencies["com.weldaria.missing"] = "^1.0.0";
        // A dependency that no repository offers makes the add throw, and the package is left out
        // of the project.
        Assert.Throws<InvalidOperationException>(() => project.AddVPMPackage(needsMissing));
        Assert.False(project.VPMProvider.HasPackage("com.weldaria.worlds"));

        project.AddVPMPackage(worlds);

        // Adding worlds 3.1.0 also installs com.weldaria.base 3.1.0, copies the package files and
        // writes the version into vpm-manifest.json.
        Assert.Equal("3.1.0", project.VPMProvider.GetPackage("com.weldaria.base").Version);
        Assert.True(File.Exists(Path.Combine(project.Path, "Packages/com.weldaria.worlds/Runtime/WorldsInfo.cs")));
        Assert.Equal("3.1.0", (string)Json(project, "Packages/vpm-manifest.json")["dependencies"]["com.weldaria.worlds"]["version"]);

        // Removing the package also deletes its entry from the manifest.
        Assert.True(project.RemoveVPMPackage("com.weldaria.worlds"));
        Assert.False(project.VPMProvider.HasPackage("com.weldaria.worlds"));
        Assert.Null(Json(project, "Packages/vpm-manifest.json")["dependencies"]["com.weldaria.worlds"]);
    }

    [Fact]
    public void UpdatesToAnotherVersion()
    {
        var project = MakeProject("P", "Packages/manifest.json");
        var versions = Repos.Official.GetAllWithVersions()["com.weldaria.worlds"].Versions;
        project.AddVPMPackage(versions["3.0.0"]);
        project.AddVPMPackage(Repos.Official.GetAllWithVersions()["com.weldaria.base"].Versions["3.0.0"]);

        // Updating worlds from 3.0.0 to 3.1.0 also brings base from 3.0.0 up to 3.1.0.
        project.UpdateVPMPackage(versions["3.1.0"]);

        Assert.Equal("3.1.0", project.VPMProvider.GetPackage("com.weldaria.worlds").Version);
        Assert.Equal("3.1.0", project.VPMProvider.GetPackage("com.weldaria.base").Version);
        Assert.Equal("3.1.0", (string)Json(project, "Packages/vpm-manifest.json")["dependencies"]["com.weldaria.worlds"]["version"]);
    }
}

public class PackageModelProjectTests : PackageModelHome
{
    [Theory]
    [InlineData("com.weldaria.avatars", "", "", SDK.SDK3Avatar)]
    [InlineData("com.weldaria.base,com.weldaria.worlds", "", "", SDK.SDK3World)]
    [InlineData("com.weldaria.base", "", "", SDK.SDK3Package)]
    [InlineData("com.weldaria.avatars", "com.other.tool", "", SDK.SDK3AvatarGit)]
    [InlineData("", "com.weldaria.base,com.weldaria.worlds", "", SDK.VRCSDKGitMigrationEligible)]
    [InlineData("", "com.weldaria.worlds,com.other.tool", "", SDK.VRCSDKWithGitPackages)]
    [InlineData("com.weldaria.base", "com.weldaria.worlds", "", SDK.VRCMixedSDKWithGitPackages)]
    [InlineData("", "", "Assets/VRCSDK/Plugins/VRCSDK2.dll", SDK.SDK2)]
    [InlineData("", "", "Assets/VRCSDK/a.txt,Assets/Udon/a.txt", SDK.SDK3LegacyWorld)]
    [InlineData("", "", "Assets/VRCSDK/a.txt", SDK.SDK3LegacyAvatar)]
    [InlineData("", "", "", SDK.None)]
    public void ReadsTheSdkTypeOfEachLayout(string embedded, string git, string files, SDK expected)
    {
        // files, embedded and git are comma lists, and empty parts are dropped. Embedded ids
        // become Packages/<id>/package.json, while git ids become URL entries in manifest.json.
        // For example, embedded base with git worlds gives VRCMixedSDKWithGitPackages.
        var paths = files.Split(',').Concat(embedded.Split(',').Where(id => id != "").Select(id => $"Packages/{id}/package.json"));
        var project = MakeProject("P", paths.Where(p => p != "").ToArray());
        var manifest = new JObject { ["dependencies"] = new JObject() };
        foreach (string id in git.Split(',').Where(id => id != ""))
        {
            manifest["dependencies"][id] = $"https://git.example/{id}.git";
        }
        // manifest.json is written for every case, including one with no dependencies.
        Directory.CreateDirectory(Path.Combine(project.Path, "Packages"));
        File.WriteAllText(Path.Combine(project.Path, "Packages/manifest.json"), manifest.ToString());

        Assert.Equal(expected, project.GetSDKType());
    }

    [Fact]
    public void BacksUpWithoutLibrary()
    {
        var project = MakeProject("P", "Assets/a.txt", "Library/big.bin");
        // The path is set on one Load and saved through another, which relies on loads sharing one
        // settings state.
        Settings.Load().projectBackupPath = Path.Combine(Home, "Backups");
        Settings.Load().Save();

        // The zip must keep Assets but leave out Library.
        Assert.True(project.MakeBackup(out string backup));

        using (var zip = ZipFile.OpenRead(backup))
        {
            var names = zip.Entries.Select(e => e.FullName).ToList();
            Assert.Contains("Assets/a.txt", names);
            Assert.DoesNotContain(names, n => n.StartsWith("Library"));
        }
    }

    [Fact]
    public void MigratesALegacyWorldOnACopy()
    {
        var legacy = MakeProject("Legacy", "Assets/VRCSDK/a.txt", "Assets/Udon/a.txt", "Assets/AudioLink/a.txt",
            "Assets/Scene.unity", "Library/a.txt");

        // Migration works on a copy named with -Migrated beside the original. The copy becomes
        // SDK3World with base installed, keeps the scene, and drops Library and AudioLink. The
        // original stays a legacy world.
        var migrated = UnityProject.MigrateLegacyProject(legacy.Path, null, false, CancellationToken.None);

        Assert.Equal(Path.Combine(Home, "Legacy-Migrated"), migrated.Path);
        Assert.Equal(SDK.SDK3World, migrated.GetSDKType());
        Assert.True(migrated.VPMProvider.HasPackage("com.weldaria.base"));
        Assert.True(File.Exists(Path.Combine(migrated.Path, "Assets/Scene.unity")));
        Assert.False(Directory.Exists(Path.Combine(migrated.Path, "Assets/AudioLink")));
        Assert.False(Directory.Exists(Path.Combine(migrated.Path, "Library")));
        Assert.Equal(SDK.SDK3LegacyWorld, legacy.GetSDKType());
    }

    [Fact]
    public async Task MigratesGitDependenciesToEmbeddedPackages()
    {
        var project = MakeProject("P");
        Directory.CreateDirectory(Path.Combine(project.Path, "Packages"));
        File.WriteAllText(Path.Combine(project.Path, "Packages/manifest.json"),
            "{ \"dependencies\": { \"com.weldaria.worlds\": \"https://git.example/worlds.git\", \"com.unity.tmp\": \"2.1.1\" } }");

        // The git dependency becomes an embedded VPM package at 3.1.0, and only the registry entry
        // com.unity.tmp stays in manifest.json.
        var result = await UnityProject.MigrateGitProject(project.Path);

        Assert.True(result.valid);
        Assert.Equal(SDK.SDK3World, result.GetSDKType());
        Assert.Equal("3.1.0", result.VPMProvider.GetPackage("com.weldaria.worlds").Version);
        Assert.Equal(new[] { "com.unity.tmp" }, ((JObject)Json(result, "Packages/manifest.json")["dependencies"]).Properties().Select(p => p.Name));
    }

    [Fact]
    public async Task MakesAWorldProjectFromTheTemplate()
    {
        string newPath = Path.Combine(Home, "New");

        // The World template folder from the repository produces an SDK3World project.
        Assert.True(await Templates.CreateProjectFromTemplate(newPath, Path.Combine(RepoRoot, "VRC.PackageManagement/Templates/World")));

        Assert.Equal(SDK.SDK3World, new UnityProject(newPath).GetSDKType());
    }
}

public class PackageModelRepoTests : PackageModelHome
{
    [Fact]
    public void ListsTheStandInRepository()
    {
        var official = Repos.Official;

        Assert.Equal("Official", official.Description.name);
        var baseVersions = official.GetAllWithVersions()["com.weldaria.base"].VersionsDescending.Select(p => p.Version);
        // Versions are listed newest first, with 3.2.0-beta.1 ranked above 3.1.0. GetAll lists
        // official, then curated, then local user packages.
        Assert.Equal(new[] { "3.2.0-beta.1", "3.1.0", "3.0.0" }, baseVersions);
        Assert.Equal(new[] { "Official", "Curated", "Local User Packages" }, Repos.GetAll.Select(p => p.Description.name));
    }

    [Fact]
    public void ListsFromTheCacheWhenTheAddressFails()
    {
        // The first fetch fills the cache. After the URL is pointed at a missing file, the
        // official listing still answers from that cache.
        Assert.NotNull(Repos.GetOfficialRepoContents());
        Settings.Load().officialRepoUrl = FileUrl(Path.Combine(Home, "missing.json"));
        Settings.Load().Save();

        Assert.True(Repos.Official.HasPackage("com.weldaria.worlds"));
    }
}
