/*
 * Tests the updater, the git helper, GitHub manifest lookup and the platform helpers. The update
 * tests point Settings at a local folder through file URLs, so VCCUpdater reads the latest version
 * and fetches the installer from disk. One test copies that folder and alters the installer to
 * check that a mismatch is refused. The GitHub lookups are answered from a cache file that the
 * test writes where GitHelper reads it.
 */
using System;
using System.IO;
using System.Reflection;
using System.Threading.Tasks;
using Newtonsoft.Json;
using VRC.CreatorCompanion.Core;
using VRC.PackageManagement.Core;
using Xunit;

public class CreatorCompanionCoreTests : TestHome
{
    static string UpdateFolder => Path.Combine(RepoRoot, "stubs", "Installer", "bin", "update");

    /// <summary>
    /// Both URLs come from one folder: latest.txt holds the version, and the base URL gets a
    /// trailing slash so names can be appended after it.
    /// </summary>
    void PointUpdatesAt(string folder)
    {
        var settings = Settings.Load();
        settings.latestVersionUrl = FileUrl(Path.Combine(folder, "latest.txt"));
        settings.updateBaseUrl = FileUrl(folder) + "/";
        settings.Save();
    }

    [Fact]
    public async Task UpdateAvailableComparesSemanticVersions()
    {
        // Versions compare by numeric part. 10.0.0 against 9.0.0 must not count as an update,
        // although a plain string comparison would rank "9" higher.
        Assert.True(await VCCUpdater.UpdateAvailable("2.0.0", "2.1.0"));
        Assert.False(await VCCUpdater.UpdateAvailable("2.1.0", "2.1.0"));
        Assert.False(await VCCUpdater.UpdateAvailable("10.0.0", "9.0.0"));
    }

    [Fact]
    public async Task DownloadUpdateFetchesAndVerifiesTheInstaller()
    {
        PointUpdatesAt(UpdateFolder);

        Assert.Equal("2.1.0", await VCCUpdater.GetAvailableVersion());
        var installer = await VCCUpdater.DownloadUpdate();

        // The installer lands in a Game folder under VCC.UpdaterPath, and its bytes must equal the
        // file served for version 2.1.0.
        Assert.Equal(Path.Combine(VCC.UpdaterPath, "Game", "CreatorCompanionSetup.exe"), installer);
        Assert.Equal(File.ReadAllBytes(Path.Combine(UpdateFolder, "2.1.0", "CreatorCompanionSetup.exe")), File.ReadAllBytes(installer));
    }

    [Fact]
    public async Task DownloadUpdateRefusesAnInstallerThatDoesNotMatch()
    {
        var folder = Path.Combine(Home, "update");
        VRC.PackageManagement.Core.Utilities.DirectoryCopy(UpdateFolder, folder, true);
        // Appending text changes the installer's bytes, so the verification fails and
        // DownloadUpdate returns null instead of a path.
        File.AppendAllText(Path.Combine(folder, "2.1.0", "CreatorCompanionSetup.exe"), "tampered");
        PointUpdatesAt(folder);

        Assert.Null(await VCCUpdater.DownloadUpdate());
    }

    [Fact]
    public async Task GitRunsInAWorkingDirectory()
    {
        Assert.True(GitHelper.GitIsInstalled());
        Assert.Matches(@"^\d+\.\d+", GitHelper.GetInstalledVersion());

        var repo = Directory.CreateDirectory(Path.Combine(Home, "repo")).FullName;
        // init and status both run with repo as the working directory. Status run in Home, which
        // is not a repository, must return a nonzero exit code.
        Assert.Equal(0, GitHelper.Run("init", repo).ExitCode);
        var status = await GitHelper.RunAsync("status", repo);

        Assert.Equal(0, status.ExitCode);
        Assert.Contains("No commits yet", status.StdOut);
        Assert.NotEqual(0, GitHelper.Run("status", Home).ExitCode);
    }

    [Fact]
    public void GitHubManifestUrls()
    {
        // The path query and the #dev fragment of the clone URL become the contents API path and
        // the ref parameter. A host other than GitHub yields null.
        Assert.Equal("https://api.github.com/repos/owner/tool/contents/Packages/com.example.tool/package.json?ref=dev",
            GitHelper.GetRawUrlForGitHubManifestUri(new Uri("https://github.com/owner/tool.git?path=/Packages/com.example.tool#dev")));
        Assert.Null(GitHelper.GetRawUrlForGitHubManifestUri(new Uri("https://gitlab.com/owner/tool.git?path=/Packages/x")));
    }

    [Fact]
    public void GitHubJsonIsAnsweredFromAFreshCache()
    {
        const string repoUrl = "https://github.com/owner/tool.git?path=/Packages/com.example.tool";
        var rawUrl = GitHelper.GetRawUrlForGitHubManifestUri(new Uri(repoUrl));
        const string staleUrl = "https://api.github.com/repos/owner/stale/contents/package.json";
        var lookup = new GitHelper.CachedGitHubResponseLookup();
        lookup.entries[rawUrl] = new GitHelper.CachedGitHubResponse(rawUrl, "{\"name\": \"com.example.tool\", \"version\": \"1.2.0\"}");
        // The stale entry is two hours old. GetJsonForGitHubUrl throws for it, while the fresh
        // entry supplies the manifest.
        lookup.entries[staleUrl] = new GitHelper.CachedGitHubResponse(staleUrl, "{}") { lastUpdate = DateTime.Now.AddHours(-2) };
        // The cache file path is a private static field, so reflection reads it in order to place
        // the lookup where GitHelper loads it.
        var cacheFile = (string)typeof(GitHelper).GetField("_pathToGitHubResponseLookupFile", BindingFlags.NonPublic | BindingFlags.Static).GetValue(null);
        Directory.CreateDirectory(Path.GetDirectoryName(cacheFile));
        File.WriteAllText(cacheFile, JsonConvert.SerializeObject(lookup));

        var manifest = VRC.CreatorCompanion.Core.Utilities.GetManifestFromGitHub(repoUrl);

        Assert.Equal("com.example.tool", manifest.name);
        Assert.Equal("1.2.0", manifest.version);
        Assert.ThrowsAny<Exception>(() => GitHelper.GetJsonForGitHubUrl(staleUrl));
    }

    [Fact]
    public void PlatformHelpers()
    {
        var app = Directory.CreateDirectory(Path.Combine(Home, "Hub.app", "Contents", "MacOS")).FullName;
        File.WriteAllText(Path.Combine(Home, "Hub.app", "Contents", "Info.plist"), "<plist/>");
        // For an executable inside Contents/MacOS, the plist is found in the enclosing Contents
        // folder. A path outside any .app bundle gives null.
        Assert.Equal(Path.Combine(Home, "Hub.app", "Contents", "Info.plist"), VRC.CreatorCompanion.Core.Utilities.GetPlistForMacApp(app + "/Hub"));
        Assert.Null(VRC.CreatorCompanion.Core.Utilities.GetPlistForMacApp("/usr/bin/hub"));

        // A missing key under a known root returns the fallback, but an unknown root returns null,
        // so the fallback does not cover a bad root.
        Assert.Equal("fallback", VRC.CreatorCompanion.Core.Utilities.GetRegistryValueSafe(@"HKEY_CURRENT_USER\Software\WeldaRiaTest", "Version", "fallback"));
        Assert.Null(VRC.CreatorCompanion.Core.Utilities.GetRegistryValueSafe(@"NOT_A_ROOT\Software", "Version", "fallback"));
        // These platform checks expect the tests to run on Linux.
        Assert.True(VRC.CreatorCompanion.Core.Utilities.OperatingSystem.IsLinux());
        Assert.False(VRC.CreatorCompanion.Core.Utilities.OperatingSystem.IsWindows());
    }
}
