/*
 * Exercises the core services against files under Home: settings persistence and list rules,
 * folder utilities, window size, log files and the async process runner. Each test writes what it
 * needs, calls the service, then checks either the returned values or the bytes written to disk.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using VRC.PackageManagement.Core;
using Xunit;

public class CoreServicesTests : TestHome
{
    [Fact]
    public void SettingsKeepOneStateAcrossCallers()
    {
        // The two Settings.Load results act as two callers. The file ends up holding both the
        // editor path and windowSize 2, although the first instance saved last. So the loads must
        // share one state or merge on save; separate copies would overwrite each other with stale
        // values.
        var app = Settings.Load();
        app.lastUIState = 3;
        app.Save();

        var editorList = Settings.Load();
        editorList.pathToUnityExe = "/editors/Unity.exe";
        editorList.Save();

        app.windowSize = 2;
        app.Save();

        var onDisk = File.ReadAllText(Settings.DefaultPath);
        Assert.Contains("/editors/Unity.exe", onDisk);
        Assert.Contains("\"windowSize\": 2", onDisk);
        // The settings file must sit under Home's appdata folder, so the test's writes stay inside
        // Home.
        Assert.StartsWith(Path.Combine(Home, "appdata", "WeldaRiaCreatorCompanion-Beta"), Settings.DefaultPath);
    }

    [Fact]
    public void SettingsListRules()
    {
        var project = Directory.CreateDirectory(Path.Combine(Home, "Project")).FullName;
        Directory.CreateDirectory(Path.Combine(project, "Assets"));
        Directory.CreateDirectory(Path.Combine(project, "ProjectSettings"));
        var package = Directory.CreateDirectory(Path.Combine(Home, "Package")).FullName;
        File.WriteAllText(Path.Combine(package, "package.json"), "{\"name\": \"com.example.tool\", \"version\": \"1.0.0\"}");
        var settings = Settings.Load();

        // The project is added twice, and a folder that does not exist is added once. After
        // pruning, exactly one entry must remain: the duplicate is ignored and
        // RemoveInvalidProjects drops the missing path.
        settings.AddProject(project);
        settings.AddProject(project);
        settings.AddProject(Path.Combine(Home, "Gone"));
        settings.RemoveInvalidProjects();
        Assert.Equal(new[] { project }, settings.userProjects);

        // AddLocalPackage returns false on a repeat add, and also on a folder with no
        // package.json, such as the project. RemoveLocalPackage returns false once the entry is
        // gone.
        Assert.True(settings.AddLocalPackage(package));
        Assert.False(settings.AddLocalPackage(package));
        Assert.False(settings.AddLocalPackage(project));
        Assert.True(settings.RemoveLocalPackage(package));
        Assert.False(settings.RemoveLocalPackage(package));
    }

    [Fact]
    public void UtilitiesTellFoldersApartAndCopyThem()
    {
        var source = Directory.CreateDirectory(Path.Combine(Home, "src", "Runtime")).Parent.FullName;
        File.WriteAllText(Path.Combine(source, "package.json"), "{\"name\": \"com.example.tool\"}");
        File.WriteAllText(Path.Combine(source, "Runtime", "Tool.cs"), "class Tool {}");
        // A package.json with only a name is not enough to make a VPM package folder.
        Assert.False(Utilities.FolderIsVPMPackage(source));

        var copy = Path.Combine(Home, "copy");
        Utilities.DirectoryCopy(source, copy, true);
        Assert.True(File.Exists(Path.Combine(copy, "Runtime", "Tool.cs")));

        Assert.True(Utilities.IsPathDirectory(copy));
        // A path that does not exist yet still counts as a directory, while an existing file does
        // not.
        Assert.True(Utilities.IsPathDirectory(Path.Combine(Home, "not-yet")));
        Assert.False(Utilities.IsPathDirectory(Path.Combine(copy, "package.json")));
    }

    [Fact]
    public void WindowSizeFollowsSettings()
    {
        var settings = Settings.Load();
        settings.windowSize = 3;
        settings.Save();

        // ApplyWindowSize reads the saved windowSize. Here value 3 gives 1920x1200, and the width
        // also reaches UnityEngine.Screen.
        Utilities.ApplyWindowSize();

        Assert.Equal("1920x1200", Utilities.GetWindowSize());
        Assert.Equal(1920, UnityEngine.Screen.width);
    }

    [Fact]
    public void LoggerWritesFilesAndDropsOldOnes()
    {
        VRCLibLogger.LogInfo("hello from the test");
        Directory.CreateDirectory(VRCLibLogger.LogFolder);
        var old = Path.Combine(VRCLibLogger.LogFolder, "old.txt");
        File.WriteAllText(old, "old");
        // Backdating the file 30 days makes DeleteOldLogFiles remove it, while the log saved just
        // now must survive.
        File.SetLastWriteTime(old, DateTime.Now.AddDays(-30));

        var saved = VRCLibLogger.SaveStringAsLog("install output", "Unity Install");
        VRCLibLogger.DeleteOldLogFiles();

        Assert.Equal("install output", File.ReadAllText(saved));
        Assert.False(File.Exists(old));
        Assert.True(File.Exists(saved));
    }

    [Fact]
    public async Task ProcessHelperHandsOnLinesAndTheExitCode()
    {
        var lines = new List<string>();
        // The shell writes one line to each stream and exits with 3. This lets the test tell the
        // stdout and stderr callbacks apart and check that the exit code is passed through.
        var start = new ProcessStartInfo("sh", "-c \"echo one; echo two >&2; exit 3\"")
        {
            RedirectStandardOutput = true, RedirectStandardError = true, UseShellExecute = false,
        };

        var result = await ProcessAsyncHelper.RunAsync(start, (s, e) => lines.Add("out " + e.Data), (s, e) => lines.Add("err " + e.Data));

        Assert.Equal(3, result.ExitCode);
        Assert.Equal("one", result.StdOut.Trim());
        // Sorting removes any dependence on which stream's event fires first.
        Assert.Equal(new[] { "err two", "out one" }, lines.OrderBy(l => l));
        // The task is kept and awaited inside ThrowsAnyAsync, so the test expects the failure when
        // the task is awaited, not a throw from the call itself.
        var missing = ProcessAsyncHelper.RunAsync(new ProcessStartInfo("no-such-program") { UseShellExecute = false });
        await Assert.ThrowsAnyAsync<Exception>(() => missing);
    }
}
