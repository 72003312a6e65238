/*
 * Drives the packages screen of a started app through four scenarios. The first lists, adds,
 * removes and changes package versions, and changes settings between restarts. The second makes a
 * backup and opens the project folder. The third migrates legacy projects on a copy, in place, and
 * with failing installs, and the fourth offers Git-package projects the upgrade. Each scenario
 * writes a project to disk, marks it to open at start, starts the app, sends clicks, picks and
 * folder answers, waits for screen text, and then checks files and saved settings once the app is
 * disposed.
 */
using System.IO;
using System.Linq;
using Newtonsoft.Json.Linq;
using Xunit;

/// <summary>
/// The packages screen, as the app's host starts it on a project.
/// </summary>
public class PackagesScreenTests : AppTests
{
    /// <summary>
    /// Path prefix shared by every package row; a row index and child name are appended, as in Rows
    /// + "0/packageName".
    /// </summary>
    const string Rows = "ManageProjectPackagesView/vrcPackagesSection/packageListContainer/";

    /// <summary>
    /// The official listing, copied where its package zips can't be found, so every install from it fails.
    /// </summary>
    string ListingWithoutZips()
    {
        // The copy goes into this test's Home, so the stub listing under the repo is never
        // changed; overwrite is true, so a second call in one test does not throw. The file URL is
        // what officialRepoUrl accepts.
        var copy = Path.Combine(Home, "official.json");
        File.Copy(Path.Combine(RepoRoot, "stubs", "repos", "official.json"), copy, true);
        return FileUrl(copy);
    }

    /// <summary>
    /// Reads the version field of the package.json under Packages/&lt;id&gt;; it throws if that
    /// folder is missing, so call it only after an install has finished.
    /// </summary>
    static string InstalledVersion(string project, string id) =>
        (string)JObject.Parse(File.ReadAllText(Path.Combine(project, "Packages", id, "package.json")))["version"];

    [Fact]
    public void PackagesAreListedAddedRemovedAndChanged()
    {
        // A project made from the World template and opened at start, so the app opens straight on
        // its packages screen.
        var project = ProjectFromTemplate("World", "Shop");
        OpenAtStart(project);

        using (var app = Start())
        {
            var screen = app.Until("ManageProjectPackagesView/projectTypeLabel: Udon World");
            Assert.Contains("ManageProjectPackagesView/projectPathLabel: " + project, screen);
            // Takes a fresh screen for the row checks rather than the text Until returned for the
            // type label.
            screen = app.Screen();
            Assert.Contains(Rows + "0/packageName: Base", screen);
            Assert.Contains(Rows + "1/packageName: Worlds", screen);
            Assert.Contains(Rows + "0/versionDropdown: *3.1.0 | 3.0.0", screen);
            Assert.DoesNotContain(Rows + "0/removeButton", screen);

            // Provider entry 3 brings in more packages, so a fifth row appears, and the pick is
            // saved as selectedProviders 3 in settings on disk.
            app.Send("pick ManageProjectPackagesView/providerDropdown 3").Until(Rows + "4/packageName: AudioLink");
            Assert.Equal(3, (int)SettingsOnDisk["selectedProviders"]);

            // Adding row 2 beside the installed worlds package is refused with this dialog; the
            // next Send dismisses it with its first button before row 3 is added.
            app.Send($"click {Rows}2/addButton").Until("ModalDialog/header: The Worlds and Avatars packages can't be in the same project yet, sorry.");
            app.Send("click ModalDialog/buttonsParent/0", $"click {Rows}3/addButton").Until("Added com.weldaria.udonsharp 1.0.0");
            // The newly added package sits at row 2, which is why the remove button on the next
            // line is row 2's.
            app.Until(Rows + "2/packageName: UdonSharp");
            app.Send($"click {Rows}2/removeButton").Until("Removed Package com.weldaria.udonsharp");
            // Removing deletes the package folder from Packages, not only its row.
            Assert.False(Directory.Exists(Path.Combine(project, "Packages", "com.weldaria.udonsharp")));

            // Entry 1 is the older 3.0.0, so the button reads Downgrade; installing it updates
            // both the version label and the package.json.
            app.Send($"pick {Rows}1/versionDropdown 1").Until($"{Rows}1/updateButton: [Downgrade]");
            app.Send($"click {Rows}1/updateButton").Until("Added com.weldaria.worlds 3.0.0");
            app.Until($"{Rows}1/versionLabel: 3.0.0");
            Assert.Equal("3.0.0", InstalledVersion(project, "com.weldaria.worlds"));
            // Entry 0 is the newer 3.1.0, so the button flips back to Update; the pick is not
            // applied.
            app.Send($"pick {Rows}1/versionDropdown 0").Until($"{Rows}1/updateButton: [Update]");
        }

        // With prereleases shown, the beta is listed first, ahead of both releases in row 0's
        // dropdown.
        Configure(s => s.showPrereleasePackages = true);
        using (var app = Start())
        {
            app.Until(Rows + "0/versionDropdown: *3.2.0-beta.1 | 3.1.0 | 3.0.0");
        }

        // With the zip-less listing, the update of row 1 fails; 300 ms later no Curtain overlay
        // may be left on screen.
        Configure(s => s.officialRepoUrl = ListingWithoutZips());
        using (var app = Start())
        {
            app.Send($"pick {Rows}1/versionDropdown 0").Until($"{Rows}1/updateButton: [Update]");
            app.Send($"click {Rows}1/updateButton").Until("Could not Update com.weldaria.worlds");
            Assert.DoesNotContain("Curtain", app.Send("wait 300").Screen());
        }

        // A provider mask with only bit 5 set (value 32); the packages screen must still open with
        // it.
        Configure(s => s.selectedProviders = 1u << 5);
        using (var app = Start())
        {
            app.Until("ManageProjectPackagesView/projectTypeLabel: Udon World");
        }
    }

    [Fact]
    public void BackupAndOpenFolder()
    {
        // Avatar project named Keep, so its backup zip name starts with "Keep-".
        var project = ProjectFromTemplate("Avatar", "Keep");
        OpenAtStart(project);

        using (var app = Start())
        {
            app.Send("click ManageProjectPackagesView/makeBackupButton").Until("ModalDialog/header: Made Backup:<br><size=40%>Keep-");
            // The dialog's second button opens the backups folder under app data, which must then
            // hold exactly one Keep-*.zip.
            app.Send("click ModalDialog/buttonsParent/1").Until("OpenURL: file:///" + Path.Combine(AppData, "ProjectBackups"));
            Assert.Single(Directory.GetFiles(Path.Combine(AppData, "ProjectBackups"), "Keep-*.zip"));
            app.Send("click ManageProjectPackagesView/openFolderButton").Until("OpenURL: file:///" + project);
        }
    }

    [Fact]
    public void LegacyProjectsMigrateOnACopyOrInPlace()
    {
        // Legacy layout: files under Assets/VRCSDK and Assets/Udon and no manifest, so the screen
        // offers a migrate button and no package list.
        var copied = MakeProject("Legacy", ("Assets/VRCSDK/SDK.cs", ""), ("Assets/Udon/Udon.cs", ""));
        OpenAtStart(copied);
        using (var app = Start())
        {
            app.Until("ManageProjectPackagesView/migrateButton");
            Assert.DoesNotContain("packageListContainer", app.Screen());
            app.Send("click ManageProjectPackagesView/migrateButton").Until("ModalDialog/buttonsParent/0: [Migrate a copy]");
            // Migrating a copy opens a new project with the -Migrated suffix and deletes
            // Assets/Udon there, while the original keeps its VRCSDK folder.
            var progress = app.Send("click ModalDialog/buttonsParent/0").Until("ManageProjectPackagesView/projectNameLabel: Legacy-Migrated");
            Assert.Contains("Deleted Assets/Udon", progress);
            Assert.Contains("Udon World", app.Screen());
        }
        Assert.True(Directory.Exists(Path.Combine(copied, "Assets", "VRCSDK")));

        var inPlace = MakeProject("Old", ("Assets/VRCSDK/SDK.cs", ""), ("Packages/manifest.json", "{}"));
        OpenAtStart(inPlace);
        using (var app = Start())
        {
            // With a manifest present, button 1 migrates in place; the 600 ms wait lets the dialog
            // appear first, and the original loses its VRCSDK folder.
            app.Send("click ManageProjectPackagesView/migrateButton", "wait 600", "click ModalDialog/buttonsParent/1").Until("Migrated Old to " + inPlace);
            app.Until("ManageProjectPackagesView/projectTypeLabel: Avatar Project");
        }
        Assert.False(Directory.Exists(Path.Combine(inPlace, "Assets", "VRCSDK")));

        var failed = MakeProject("Failed", ("Assets/VRCSDK/SDK.cs", ""), ("Packages/manifest.json", "{}"));
        OpenAtStart(failed);
        // The zip-less listing makes the same in-place migration end with errors; after dismissing
        // that dialog, the Assets folder must still exist.
        Configure(s => s.officialRepoUrl = ListingWithoutZips());
        using (var app = Start())
        {
            app.Send("click ManageProjectPackagesView/migrateButton", "wait 600", "click ModalDialog/buttonsParent/1").Until("ModalDialog/header: Migration Finished With Errors");
            app.Send("click ModalDialog/buttonsParent/1", "wait 600").Screen();
        }
        Assert.True(Directory.Exists(Path.Combine(failed, "Assets")));
    }

    [Fact]
    public void GitProjectsAreOfferedTheUpgrade()
    {
        // The worlds dependency points at a Git URL, which the app detects when the project opens.
        const string gitManifest = "{\"dependencies\": {\"com.weldaria.worlds\": \"https://github.com/weldaria/worlds.git\"}}";
        var upgraded = MakeProject("Git", ("Packages/manifest.json", gitManifest));
        OpenAtStart(upgraded);
        using (var app = Start())
        {
            app.Until("ModalDialog/header: This project uses Git packages");
            // Accepting with button 1 makes one Git-*.zip backup and rewrites the manifest without
            // any "git" text.
            app.Send("click ModalDialog/buttonsParent/1").Until("ModalDialog/header: Successfully Migrated Git");
            app.Send("click ModalDialog/buttonsParent/0").Until("ManageProjectPackagesView/projectTypeLabel: Udon World");
        }
        Assert.Single(Directory.GetFiles(Path.Combine(AppData, "ProjectBackups"), "Git-*.zip"));
        Assert.DoesNotContain("git", File.ReadAllText(Path.Combine(upgraded, "Packages", "manifest.json")));

        var declined = MakeProject("Declined", ("Packages/manifest.json", gitManifest));
        OpenAtStart(declined);
        using (var app = Start())
        {
            app.Until("ModalDialog/header: This project uses Git packages");
            // Declining with button 2 leads back to the project list.
            app.Send("click ModalDialog/buttonsParent/2").Until("ModalDialog/buttonsParent/0: [Return to Projects]");
            app.Send("click ModalDialog/buttonsParent/0").Until("== NewOrExistingView");
        }
    }
}
