/*
 * Drives the app and the Unity-related core classes through editor discovery, choice,
 * installation, project opening and the editor connection. Most tests start the app with Start,
 * wait for screen text with Until, and send clicks or typing with Send. They then check the saved
 * settings through SettingsOnDisk. Other tests call UnityEditorList, UnityEditorControl,
 * UnityWindow and StateManager.SharedData directly. Editors are processes started with a
 * -projectPath argument, and the tests kill them or call StopEditors so the app sees them close.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using VRC.CreatorCompanion.Core;
using VRC.PackageManagement;
using VRC.PackageManagement.Core;
using VRC.PackageManagement.FSM;
using VRC.PackageManagement.UI;
using Xunit;
using Utilities = VRC.PackageManagement.Core.Utilities;

/// <summary>
/// The editor and its Hub (stand-ins): finding, choosing, installing and opening it, its window and its connection.
/// </summary>
public class EditorTests : AppTests
{
    /// <summary>
    /// A relative path, which is how a found editor is stored in settings and returned by GetAll.
    /// </summary>
    const string EditorPath = "Unity/Hub/Editor/2019.4.31f1/Editor/Unity.exe";

    /// <summary>
    /// A working folder holding the stand-in editor and Hub, as the start's build folder does.
    /// </summary>
    string WorkingFolderWithEditor()
    {
        // Copies the Unity folder from the build folder, then marks the Hub and editor scripts
        // executable so they can be started as programs.
        var folder = Path.Combine(Home, "work");
        Utilities.DirectoryCopy(Path.Combine(BuildFolder, "Unity"), Path.Combine(folder, "Unity"), true);
        foreach (var script in new[] { "Unity/Hub/UnityHub", EditorPath }) Process.Start("chmod", "+x " + Path.Combine(folder, script)).WaitForExit();
        return folder;
    }

    static void WaitFor(Func<bool> condition)
    {
        // Polls every 100 ms for about ten seconds, then asserts once more, so a condition met on
        // the last check still passes.
        for (int i = 0; i < 100 && !condition(); i++) Thread.Sleep(100);
        Assert.True(condition());
    }

    [Fact]
    public void RequirementsFindsTheEditorAndMovesOnToWelcome()
    {
        using (var app = Start())
        {
            app.Until("== WelcomeView");
            // Once an editor has been found, the header no longer offers the editor button.
            Assert.DoesNotContain("HeaderView/EditorButton", app.Screen());
        }
        Assert.Equal(EditorPath, (string)SettingsOnDisk["pathToUnityExe"]);
    }

    [Fact]
    public void RequirementsTakesATypedBrowsedOrRefreshedEditor()
    {
        // With Home as the working folder and auto-find turned off, no editor is found, so the app
        // waits on the editor button.
        WorkingFolder = Home;
        Configure(s => s.skipUnityAutoFind = true);
        using (var app = Start())
        {
            app.Until("HeaderView/EditorButton: [EditorButton]");
            app.Send("click HeaderView/EditorButton").Screen();
            // Opening the requirements view must print exactly two elevation messages.
            Assert.Equal(2, Regex.Matches(app.Output, "^Process (Not )?Elevated", RegexOptions.Multiline).Count);
            // A path to a file that is not an editor is refused with a message. The real editor
            // path then moves the app on to Welcome.
            app.Send("type RequirementsView/unityChooseSection/unityPathField /tmp/NotUnity.exe", "click RequirementsView/unityChooseSection/unityPathUpdateButton")
                .Until("The path /tmp/NotUnity.exe does not point to a valid Unity.exe");
            app.Send("type RequirementsView/unityChooseSection/unityPathField " + Editor, "click RequirementsView/unityChooseSection/unityPathUpdateButton").Until("== WelcomeView");
        }
        Assert.Equal(Editor, (string)SettingsOnDisk["pathToUnityExe"]);

        // Each run clears the saved editor, so the next way of choosing one, browsing and then
        // refreshing, can be checked on its own.
        Configure(s => { s.pathToUnityExe = null; s.lastUIState = 8; });
        using (var app = Start())
        {
            app.Send("click RequirementsView/unityChooseSection/unityPathBrowseButton", Editor).Until("== WelcomeView");
        }

        Configure(s => { s.pathToUnityExe = null; s.lastUIState = 8; });
        using (var app = Start())
        {
            app.Until("RequirementsView/buttonRefreshUnity");
            // Two refreshes with no editor present find nothing. After the editor is copied under
            // Home, one more refresh finds it, and the new path is set only once.
            app.Send("click RequirementsView/buttonRefreshUnity", "click RequirementsView/buttonRefreshUnity").Screen();
            WorkingFolderWithEditor();
            Utilities.DirectoryCopy(Path.Combine(Home, "work", "Unity"), Path.Combine(Home, "Unity"), true);
            app.Send("click RequirementsView/buttonRefreshUnity").Until("== WelcomeView");
            Assert.Single(Regex.Matches(app.Output, "^Set new Unity Path", RegexOptions.Multiline));
        }
        Assert.Equal(EditorPath, (string)SettingsOnDisk["pathToUnityExe"]);
    }

    [Fact]
    public void InstallingRunsAsItsCodeSaysOnThisSystem()
    {
        WorkingFolder = Home;
        using (var app = Start())
        {
            // Without a Hub, the install button offers both Hub and editor. With a Hub configured
            // it offers only the editor. On this system every click fails with the Hub version
            // message.
            app.Until("RequirementsView/unityInstallSection/buttonInstallUnity: [buttonInstallUnity]");
            Assert.Contains("RequirementsView/unityInstallSection/buttonInstallUnityText: Install Hub and Unity", app.Screen());
        }

        Configure(s => s.pathToUnityHub = Hub);
        using (var app = Start())
        {
            app.Until("RequirementsView/unityInstallSection/buttonInstallUnityText: Install Best Unity Editor");
            app.Send("click RequirementsView/unityInstallSection/buttonInstallUnity").Until("Could not install Unity Hub.");
            Assert.Contains("Can only get Hub version on Windows and Mac so far...", app.Output);
            app.Send("click RequirementsView/unityInstallSection/buttonInstallUnity").Until("Could not install Unity Hub.");
        }
    }

    [Fact]
    public void OpeningAProjectStartsTheEditorOrBringsTheOpenOneForward()
    {
        var project = MakeProject("Stage", ("Assets/VRCSDK/SDK.cs", ""), ("Packages/manifest.json", "{}"));
        OpenAtStart(project);
        // An editor that has the project open, as the app sees one: a process with its -projectPath.
        var open = Process.Start(new ProcessStartInfo("python3", $"-c \"import time; time.sleep(120)\" -projectPath \"{project}\"") { UseShellExecute = false });
        using (var app = Start())
        {
            // While an editor for the project is running, the view shows bring-to-front instead of
            // open.
            Assert.DoesNotContain("openProjectButton", app.Until("ManageProjectPackagesView/bringToFrontButton: [bringToFrontButton]"));
            app.Send("click ManageProjectPackagesView/bringToFrontButton").Until("Can't bring the editor's window to the front on this system.");
            // Migration is refused while the project is open, and the dialog is dismissed with
            // button 1.
            app.Send("click ManageProjectPackagesView/migrateButton").Until("ModalDialog/header: Please close the project before migrating it");
            app.Send("click ModalDialog/buttonsParent/1");
            open.Kill();
            open.WaitForExit();
            // Another project's editor connecting leaves this project's status as it is.
            using (var other = Process.Start(new ProcessStartInfo(Editor, "-projectPath " + Path.Combine(Home, "Other")) { UseShellExecute = false }))
            {
                // A green status image would mean a connection. An editor for another project must
                // not produce it within two seconds.
                Assert.DoesNotContain("RGBA(0.000, 1.000", app.Send("wait 2000").Screen());
                other.Kill();
            }

            // After refresh and open, the status turns green, open is hidden, and UnityWindow
            // finds the project's window.
            app.Send("click ManageProjectPackagesView/refreshButton", "click ManageProjectPackagesView/openProjectButton")
                .Until("projectConnectionStatusImage: (image RGBA(0.000, 1.000, 0.000, 1.000))");
            var screen = app.Screen();
            Assert.Contains("ManageProjectPackagesView/bringToFrontButton: [bringToFrontButton]", screen);
            Assert.DoesNotContain("openProjectButton", screen);
            Assert.NotNull(UnityWindow.GetUnityWindowFromPath(project));

            // Stopping the editors turns the status white again, and the window lookup then
            // returns null.
            StopEditors(Home);
            app.Until("projectConnectionStatusImage: (image RGBA(1.000, 1.000, 1.000, 1.000))");
        }
        Assert.Null(UnityWindow.GetUnityWindowFromPath(project));
    }

    [Fact]
    public void WindowServerListsTheProjectsOfConnectedEditors()
    {
        // SharedData keeps its server in a private static field, so the test disposes it and
        // clears the field in finally.
        var serverField = typeof(StateManager.SharedData).GetField("_server", BindingFlags.NonPublic | BindingFlags.Static);
        // An editor started without -projectPath connects with no project name and must never
        // appear in connectedProjects.
        var nameless = Process.Start(new ProcessStartInfo(Editor) { UseShellExecute = false });
        try
        {
            var data = new StateManager.SharedData();
            var editor = Process.Start(new ProcessStartInfo(Editor, "-projectPath " + Path.Combine(Home, "Projects", "Named")) { UseShellExecute = false });
            // The project's folder name, not its full path, is what gets listed.
            WaitFor(() => data.connectedProjects.Contains("Named"));
            Assert.Equal(new[] { "Named" }, data.connectedProjects);

            editor.Kill();
            WaitFor(() => data.connectedProjects.Count == 0);
        }
        finally
        {
            nameless.Kill();
            (serverField.GetValue(null) as UnityWindowServer)?.Dispose();
            serverField.SetValue(null, null);
        }
    }

    [Fact]
    public async Task CreatorCompanionCoreFindsListsOpensAndRunsTheEditor()
    {
        var work = WorkingFolderWithEditor();
        var hub = Path.Combine(work, "Unity", "Hub", "UnityHub");
        var project = ProjectFromTemplate("World", "Batch");
        // The current directory is switched to work so the relative editor path resolves there,
        // and finally restores it.
        var before = Environment.CurrentDirectory;
        Environment.CurrentDirectory = work;
        try
        {
            // With no Hub path set, none is found. Once a Hub path is configured, GetAll lists the
            // editor by its relative path, and GetAll(true) also adds the full path under work.
            Assert.Null(UnityEditorList.GetUnityHubPath());
            Assert.False(UnityEditorList.HubIsInstalled());
            Configure(s => s.pathToUnityHub = hub);
            Assert.True(UnityEditorList.HubIsInstalled());
            Assert.Equal(new[] { EditorPath }, UnityEditorList.GetAll());
            Assert.Equal(new[] { EditorPath, Path.Combine(work, EditorPath) }, UnityEditorList.GetAll(true));

            // FoundValidUnityEditor also saves the list of found editors into settings.
            Assert.True(UnityEditorList.FoundValidUnityEditor());
            Assert.Equal(new[] { EditorPath }, Settings.Load().unityEditors);

            // Opening a folder that does not exist returns false.
            Assert.False(UnityEditorControl.OpenProject(Path.Combine(Home, "NoProject")));
            Assert.True(UnityEditorControl.OpenProject(project));
            WaitFor(() => UnityWindow.GetUnityWindowFromPath(project)?.handle != IntPtr.Zero);

            var lines = new List<string>();
            // With no editor path given, the batch run exits 0 and prints the project line.
            // Passing the 2022.3.6f1 path runs that copy instead.
            var batch = await UnityEditorControl.MakeUnityAsyncProcess("-projectPath " + project, null, (s, e) => lines.Add(e.Data));
            Assert.Equal(0, batch.ExitCode);
            Assert.Contains("Batch mode, project: " + project, lines);
            var newer = Path.Combine(work, "Unity", "Hub", "Editor", "2022.3.6f1");
            Utilities.DirectoryCopy(Path.Combine(work, "Unity", "Hub", "Editor", "2019.4.31f1"), newer, true);
            // The copied editor is marked executable before it is run.
            Process.Start("chmod", "+x " + Path.Combine(newer, "Editor", "Unity.exe")).WaitForExit();
            lines.Clear();
            await UnityEditorControl.MakeUnityAsyncProcess("-projectPath " + project, Path.Combine(newer, "Editor", "Unity.exe"), (s, e) => lines.Add(e.Data));
            Assert.Contains("Editor stand-in 2022.3.6f1", lines);

            var errors = new List<string>();
            // The Hub reports the headless install command on stderr, yet
            // InstallBestUnityForWeldaRia still returns true and writes exactly one Unity Install
            // log.
            Assert.True(await UnityInstaller.InstallBestUnityForWeldaRia(null, (s, e) => errors.Add(e.Data)));
            Assert.Contains(errors, e => e.Contains("unsupported command: -- --headless install -v 2019.4.31f1"));
            Assert.Single(Directory.GetFiles(VRCLibLogger.LogFolder, "Unity Install-*"));
        }
        finally
        {
            Environment.CurrentDirectory = before;
        }
    }

    [Fact]
    public void RestartAsAdministratorStartsTheAppFromTheWorkingFolderAndQuits()
    {
        var folder = Directory.CreateDirectory(Path.Combine(Home, "app")).FullName;
        // The installer is copied in under the app's executable name, so the process the restart
        // starts is the one that leaves installer-ran.txt.
        File.Copy(Path.Combine(UpdateFolder, "2.1.0", "CreatorCompanionSetup.exe"), Path.Combine(folder, "CreatorCompanion.exe"));
        var before = Environment.CurrentDirectory;
        Environment.CurrentDirectory = folder;
        try
        {
            // RestartAsAdmin starts the app from the current directory and asks the engine to
            // quit, which QuitRequested then shows.
            Requirements.RestartAsAdmin();
        }
        finally
        {
            Environment.CurrentDirectory = before;
        }
        Assert.True(UnityEngine.Engine.QuitRequested);
        WaitFor(() => File.Exists(Path.Combine(folder, "installer-ran.txt")));
    }
}
