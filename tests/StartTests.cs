/*
 * Drives the app from its start through first-run migration, restoring the last screen, header
 * navigation and the footer's log link. It also covers the project list's order with removing and
 * adding, new projects from official and user templates, and the welcome news cache. Each test
 * arranges files or settings, starts the app and waits on screen text. Saved settings are read
 * either after the app closes or while it runs.
 */
using System;
using System.IO;
using System.Linq;
using VRC.PackageManagement.Core;
using Xunit;

/// <summary>
/// The app as its host starts it: the start, the header and footer, the project list, new projects and Welcome.
/// </summary>
public class StartTests : AppTests
{
    [Fact]
    public void FirstStartMigratesCopiesTemplatesAndAsksForAnEditor()
    {
        // Settings are moved from the default path into the documents app folder, next to a user
        // template, with Home as the working folder; after the first start the documents copy is
        // gone and the templates are under app data.
        var documents = Path.Combine(Home, Settings.AppFolderName);
        Directory.CreateDirectory(Path.Combine(documents, "Templates", "Mine"));
        File.Move(Settings.DefaultPath, Path.Combine(documents, "settings.json"));
        WorkingFolder = Home;

        using (var app = Start())
        {
            app.Until("== RequirementsView");
        }

        Assert.False(File.Exists(Path.Combine(documents, "settings.json")));
        // Checked after the run that reached the requirements screen, in the settings saved to
        // disk.
        Assert.Equal(8, (int)SettingsOnDisk["lastUIState"]);
        Assert.True(Directory.Exists(Path.Combine(AppData, "Templates", "Mine")));
        // Official templates are copied into app data on this first start as well.
        Assert.True(File.Exists(Path.Combine(AppData, "OfficialTemplates", "World", "template.json")));
    }

    [Fact]
    public void TheLastScreenIsRestoredAndThePackagesScreenOnlyForAValidProject()
    {
        using (var app = Start())
        {
            // The screen reached in one run is the one the next run opens on.
            app.Send("click HeaderView/SettingsButton").Until("== SettingsView");
        }
        using (var app = Start())
        {
            app.Until("== SettingsView");
        }

        // A path that doesn't exist falls back to the welcome screen, while a real project opens
        // its packages screen.
        OpenAtStart(Path.Combine(Home, "Projects", "Gone"));
        using (var app = Start())
        {
            app.Until("== WelcomeView");
        }

        OpenAtStart(ProjectFromTemplate("World", "Kept"));
        using (var app = Start())
        {
            app.Until("ManageProjectPackagesView/projectNameLabel: Kept");
        }
    }

    [Fact]
    public void HeaderReachesEveryScreenAndTheFooterShowsTheLog()
    {
        using (var app = Start())
        {
            app.Send("click HeaderView/ProjectsButton").Until("== NewOrExistingView");
            app.Send("click HeaderView/NewProjectButton").Until("== ChooseTemplateView");
            // Clicks the launcher's learn-more link and then the launcher button; the awaited URL
            // is the Tools folder relative to the build's data folder, and the learn-more URL is
            // checked in the output at the end.
            app.Send("click HeaderView/ToolsButton", "click ToolsView/_VRCQuickLauncherLearnMoreButton", "click ToolsView/_VRCQuickLauncherButton")
                .Until("OpenURL: file:///" + Path.Combine(BuildFolder, "CreatorCompanion_Data", "../Tools"));
            app.Send("click HeaderView/LearnButton", "click LearnView/_udonButton").Until("OpenURL: https://docs.example/docs/getting-started-with-udon");
            app.Send("click HeaderView/SettingsButton").Until("== SettingsView");
            app.Send("click HeaderView/LogoButton").Until("== WelcomeView");
            var screen = app.Screen();
            Assert.Contains("FooterView/readout/textField: ", screen);
            Assert.Contains("HeaderView/ExploreButton: [ExploreButton] (disabled)", screen);

            // Single requires exactly one file in Logs, the one the footer button must open.
            var logFile = Directory.GetFiles(Path.Combine(AppData, "Logs")).Single();
            app.Send("click FooterView/overallButton").Until("OpenURL: file:///" + logFile);
            Assert.Contains("OpenURL: https://docs.vendor.example/docs/quick-launcher", app.Output);
        }
    }

    [Fact]
    public void ProjectListOpensRemovesAndAdds()
    {
        var older = ProjectFromTemplate("World", "Older");
        var newer = ProjectFromTemplate("Avatar", "Newer");
        // Older is backdated two days and Newer must be listed in row 0 above it.
        Directory.SetLastWriteTime(older, DateTime.Now.AddDays(-2));
        var batch = Path.Combine(Home, "Batch");
        // Batch holds two template copies, and adding Batch adds both as projects; Plain has no
        // template content, so it is refused as type None.
        Utilities.DirectoryCopy(Path.Combine(BuildFolder, "Templates", "UdonSharp"), Path.Combine(batch, "One"), true);
        Utilities.DirectoryCopy(Path.Combine(BuildFolder, "Templates", "Avatar"), Path.Combine(batch, "Two"), true);
        var plain = MakeProject("Plain");
        Configure(s => s.userProjects.AddRange(new[] { older, newer }));

        using (var app = Start())
        {
            var list = app.Send("click HeaderView/ProjectsButton").Until("== NewOrExistingView");
            list = app.Screen();
            Assert.True(list.IndexOf("projectListContainer/0/projectButtonLabel: Newer") < list.IndexOf("projectListContainer/1/projectButtonLabel: Older"));

            // Removes row 1, Older; userProjects then holds Newer and the two batch projects,
            // compared sorted since the saved order isn't checked.
            app.Send("click NewOrExistingView/projectListContainer/1/removeProjectButton");
            app.Send("click HeaderView/AddProjectButton", batch);
            app.Send("click NewOrExistingView/addProjectButton", plain).Until("looks like the type None, which cannot be added");
            Assert.DoesNotContain("Older", app.Screen());
            Assert.Equal(new[] { newer, Path.Combine(batch, "One"), Path.Combine(batch, "Two") }.OrderBy(p => p),
                SettingsOnDisk["userProjects"].Select(p => (string)p).OrderBy(p => p));

            app.Send("click NewOrExistingView/projectListContainer/0/selectProjectButton").Until("ManageProjectPackagesView/projectNameLabel: ");
        }
    }

    [Fact]
    public void NewProjectFromOfficialAndUserTemplates()
    {
        // A taken name under Projects disables the make button with a "Directory already exists"
        // message.
        Directory.CreateDirectory(Path.Combine(Home, "Projects", "Taken"));
        var mine = Path.Combine(AppData, "Templates", "Mine");
        Utilities.DirectoryCopy(Path.Combine(BuildFolder, "Templates", "Avatar"), mine, true);
        // The template.json gives the copied folder a display name for its button, while the setup
        // screen names the folder Mine.
        File.WriteAllText(Path.Combine(mine, "template.json"), "{\"displayName\": \"My Template\"}");
        var elsewhere = Path.Combine(Home, "Elsewhere");

        using (var app = Start())
        {
            app.Send("click HeaderView/NewProjectButton", "click ChooseTemplateView/newWorldButton", "type NewProjectSetupView/projectNameField Taken");
            Assert.Contains("NewProjectSetupView/makeProjectButton: [makeProjectButton] (disabled)", app.Until("Directory already exists"));
            // "My World!?" is shown as "My World", with the ! and ? dropped from the field.
            app.Send("type NewProjectSetupView/projectNameField My World!?").Until("NewProjectSetupView/projectNameField: <My World>");
            app.Send("click NewProjectSetupView/chooseFolderButton", elsewhere).Until($"projectFolderField: <{elsewhere}>");
            // Enter submits the form, so the project is made in the chosen Elsewhere folder and
            // added to userProjects.
            app.Send("enter NewProjectSetupView/projectNameField My World").Until("ManageProjectPackagesView/projectTypeLabel: Udon World");
            Assert.Contains(Path.Combine(elsewhere, "My World"), SettingsOnDisk["userProjects"].Select(p => (string)p));

            app.Send("click HeaderView/NewProjectButton").Until("ChooseTemplateView/userTemplateContainer/0: [My Template]");
            app.Send("click ChooseTemplateView/userTemplateContainer/0").Until("projectTemplateText: Based on template Mine");
        }
    }

    [Fact]
    public void WelcomeShowsTheCachedNewsAndTriesAFreshCopyWhenItIsOld()
    {
        // The cached news has {VERSION} replaced with 2.0.0; with lastNewsUpdate set to now, no
        // fresh copy is checked for.
        File.WriteAllText(Path.Combine(AppData, "latest-news.txt"), "Welcome to {VERSION}");
        Configure(s => { s.lastUIState = 0; s.lastNewsUpdate = DateTime.UtcNow; });
        using (var app = Start())
        {
            app.Until("WelcomeView/introText: Welcome to 2.0.0");
            Assert.DoesNotContain("Welcome.CheckForUpdates", app.Screen());
        }

        // News that is two hours old makes the app check for a fresh copy while still showing the
        // cached text.
        Configure(s => s.lastNewsUpdate = DateTime.UtcNow.AddHours(-2));
        using (var app = Start())
        {
            app.Until("Welcome.CheckForUpdates");
            Assert.Contains("WelcomeView/introText: Welcome to 2.0.0", app.Screen());
        }
    }
}
