/*
 * Drives the settings screen and the header's update offer in a started app. One test changes each
 * setting through the screen, then reads settings.json on disk after the app closes to confirm
 * every value was kept. The other opens the update dialog, ignores it, then accepts it and checks
 * that the app exits and the installer ran silently. The update button is then checked twice more:
 * it is absent when the latest version is 2.0.0 and back when a version-override file sits beside
 * the build.
 */
using System.IO;
using System.Linq;
using Xunit;

/// <summary>
/// The settings screen and the header's update, as the app's host starts them.
/// </summary>
public class SettingsAndUpdateTests : AppTests
{
    [Fact]
    public void SettingsScreenChangesEverySetting()
    {
        // Two local packages, each a folder with its own package.json, so adding the parent folder
        // lists two rows.
        var packages = Path.Combine(Home, "MyPackages");
        foreach (var id in new[] { "com.example.one", "com.example.two" })
        {
            Directory.CreateDirectory(Path.Combine(packages, id));
            File.WriteAllText(Path.Combine(packages, id, "package.json"), $"{{\"name\": \"{id}\", \"version\": \"1.0.0\"}}");
        }
        var backups = Path.Combine(Home, "Backups");

        using (var app = Start())
        {
            app.Send("click HeaderView/SettingsButton").Until("SettingsView/_unityEditorsDropdown: *" + Path.Combine("Unity", "Hub", "Editor"));
            // A path sent right after a browse click is the picker's answer; here the editor path
            // becomes the preferred Unity path.
            app.Send("click SettingsView/_refreshEditorsButton", "click SettingsView/_browseForEditorButton", Editor).Until("Updated preferred Unity path to " + Editor);
            app.Send("click SettingsView/_addLocalPackageFolderButton", packages).Until("SettingsView/_localPackageListContainer/1/packageButtonLabel: ");
            // The order of the two packages isn't fixed, so the test reads which one is in row 0
            // and expects that one's folder to open.
            string first = app.Screen().Contains("_localPackageListContainer/0/packageButtonLabel: com.example.one") ? "com.example.one" : "com.example.two";
            app.Send("click SettingsView/_localPackageListContainer/0/selectPackageButton").Until("OpenURL: file:///" + Path.Combine(packages, first));
            // The backups path answers the backup-location picker in the same Send, after the
            // removal of row 0.
            app.Send("click SettingsView/_localPackageListContainer/0/removePackageButton", "click SettingsView/_backupLocationButton", backups)
                .Until("SettingsView/_backupLocationText: " + backups);
            // Size button 2 is saved as windowSize 2 and reported as 1600x1000.
            app.Send("click SettingsView/_windowSizeButton2").Until("Updated preferred Window size to 1600x1000");
            app.Send("toggle SettingsView/_piiToggle").Until("ModalDialog/header: This setting requires a restart to be applied");
            // Button 1 dismisses the restart dialog while allowPii stays saved as true; only the
            // last of the three folder links is awaited, and the other two are checked in the
            // whole output below.
            app.Send("click ModalDialog/buttonsParent/1", "click SettingsView/_settingsButton", "click SettingsView/_logsButton", "click SettingsView/_templatesButton")
                .Until("OpenURL: file:///" + Path.Combine(AppData, "Templates"));
            Assert.Contains("OpenURL: file:///" + Path.Combine(AppData, "settings.json"), app.Output);
            Assert.Contains("OpenURL: file:///" + Path.Combine(AppData, "Logs"), app.Output);
        }

        var settings = SettingsOnDisk;
        Assert.Equal(Editor, (string)settings["pathToUnityExe"]);
        Assert.Single(settings["userPackageFolders"]);
        Assert.Equal(backups, (string)settings["projectBackupPath"]);
        Assert.Equal(2, (int)settings["windowSize"]);
        Assert.True((bool)settings["allowPii"]);
    }

    [Fact]
    public void HeaderOffersANewerVersionAndInstallsIt()
    {
        using (var app = Start())
        {
            app.Until("HeaderView/UpdateButton: [UpdateButton]");
            app.Send("click HeaderView/UpdateButton").Until("ModalDialog/buttonsParent/1: [Ignore for Now]");
            // Ignore for Now closes the dialog and leaves the update button in the header.
            app.Send("click ModalDialog/buttonsParent/1").Until("== end of screen");
            Assert.Contains("HeaderView/UpdateButton: [UpdateButton]", app.Screen());

            // The 600 ms wait lets the dialog appear before button 0 accepts; the app must then
            // exit for the installer.
            app.Send("click HeaderView/UpdateButton", "wait 600", "click ModalDialog/buttonsParent/0");
            Assert.True(app.WaitForExit(), "the app did not quit for the installer");
            Assert.Contains("Installer looks good.", app.Output);
        }
        var ran = Path.Combine(AppData, "Updater", "Game", "installer-ran.txt");
        // The installer runs outside the app, so its marker file is polled up to 100 times at 100
        // ms, 10 seconds in all.
        for (int i = 0; i < 100 && !File.Exists(ran); i++) System.Threading.Thread.Sleep(100);
        Assert.Contains("/SILENT", File.ReadAllText(ran));

        var current = Path.Combine(Home, "current");
        Directory.CreateDirectory(current);
        File.WriteAllText(Path.Combine(current, "latest.txt"), "2.0.0");
        // A latest version of 2.0.0 shows no update button after 1.5 seconds.
        Configure(s => s.latestVersionUrl = FileUrl(Path.Combine(current, "latest.txt")));
        using (var app = Start())
        {
            app.Send("wait 1500");
            Assert.DoesNotContain("UpdateButton", app.Screen());
        }

        // The version to check can be overridden by a file beside the player's data folder.
        var versionOverride = Path.Combine(BuildFolder, "version-override.txt");
        // An override of 1.0.0 brings the update button back; the file sits in the shared build
        // folder, not in Home, so the finally deletes it.
        File.WriteAllText(versionOverride, "1.0.0");
        try
        {
            using (var app = Start())
            {
                Assert.Contains("HeaderView/UpdateButton: [UpdateButton]", app.Send("wait 1500").Screen());
            }
        }
        finally
        {
            File.Delete(versionOverride);
        }
    }
}
