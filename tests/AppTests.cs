using System;
using System.Diagnostics;
using System.IO;
using Newtonsoft.Json.Linq;
using VRC.PackageManagement.Core;
using Xunit;

/// <summary>
/// Runs the start (example/CreatorCompanion) as the README's start command does, in this test's home, with a
/// script of commands on its input, and returns what it printed.
/// </summary>
public abstract class AppTests : TestHome
{
    protected static readonly string BuildFolder = Path.Combine(RepoRoot, "example", "CreatorCompanion", "bin",
        new DirectoryInfo(AppDomain.CurrentDomain.BaseDirectory).Parent.Name, "net48");

    protected static readonly string Repos = Path.Combine(RepoRoot, "stubs", "repos");
    protected static readonly string Hub = Path.Combine(BuildFolder, "Unity", "Hub", "UnityHub");

    /// <summary>
    /// The folder the app runs in; the build folder holds the stand-in editor, where the app looks for editors.
    /// </summary>
    protected string WorkingFolder = BuildFolder;

    protected AppTests()
    {
        Configure(s =>
        {
            s.officialRepoUrl = FileUrl(Path.Combine(Repos, "official.json"));
            s.curatedRepoUrl = FileUrl(Path.Combine(Repos, "curated.json"));
            s.latestVersionUrl = FileUrl(Path.Combine(RepoRoot, "stubs", "Installer", "bin", "update", "latest.txt"));
            s.updateBaseUrl = FileUrl(Path.Combine(RepoRoot, "stubs", "Installer", "bin", "update")) + "/";
            s.defaultProjectPath = Path.Combine(Home, "Projects");
        });
    }

    protected static void Configure(Action<Settings> change)
    {
        var settings = Settings.Load();
        change(settings);
        settings.Save();
    }

    protected string Run(params string[] commands)
    {
        var start = new ProcessStartInfo("mono", "\"" + Path.Combine(BuildFolder, "CreatorCompanion.exe") + "\"")
        {
            UseShellExecute = false,
            RedirectStandardInput = true,
            RedirectStandardOutput = true,
            WorkingDirectory = WorkingFolder,
        };
        start.EnvironmentVariables["XDG_DATA_HOME"] = Path.Combine(Home, "appdata");
        start.EnvironmentVariables["HOME"] = Home;
        using (var app = Process.Start(start))
        {
            var output = app.StandardOutput.ReadToEndAsync();
            app.StandardInput.Write(string.Join("\n", commands) + "\n");
            app.StandardInput.Close();
            Assert.True(app.WaitForExit(120000), "the app did not quit");
            return output.Result;
        }
    }

    protected static JObject SettingsOnDisk => JObject.Parse(File.ReadAllText(Settings.DefaultPath));

    /// <summary>
    /// A minimal editor project, with the given files (relative path, content).
    /// </summary>
    protected string MakeProject(string name, params (string path, string content)[] files)
    {
        var project = Path.Combine(Home, "Projects", name);
        Directory.CreateDirectory(Path.Combine(project, "Assets"));
        Directory.CreateDirectory(Path.Combine(project, "ProjectSettings"));
        foreach (var (path, content) in files)
        {
            var file = Path.Combine(project, path);
            Directory.CreateDirectory(Path.GetDirectoryName(file));
            File.WriteAllText(file, content);
        }
        return project;
    }
}
