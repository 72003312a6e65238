using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading;
using Newtonsoft.Json.Linq;
using VRC.PackageManagement.Core;
using Xunit;

/// <summary>
/// Runs the start (example/CreatorCompanion) as the README's start command does, in this test's home, and talks to
/// it through its input: a test sends commands and waits for what the app prints.
/// </summary>
public abstract class AppTests : TestHome
{
    protected static readonly string BuildFolder = Path.Combine(RepoRoot, "example", "CreatorCompanion", "bin",
        new DirectoryInfo(AppDomain.CurrentDomain.BaseDirectory).Parent.Name, "net48");

    protected static readonly string Hub = Path.Combine(BuildFolder, "Unity", "Hub", "UnityHub");
    protected static readonly string Editor = Path.Combine(BuildFolder, "Unity", "Hub", "Editor", "2019.4.31f1", "Editor", "Unity.exe");
    protected static readonly string UpdateFolder = Path.Combine(RepoRoot, "stubs", "Installer", "bin", "update");

    /// <summary>
    /// The folder the app runs in; the build folder holds the stand-in editor, where the app looks for editors.
    /// </summary>
    protected string WorkingFolder = BuildFolder;

    protected AppTests()
    {
        Configure(s =>
        {
            s.officialRepoUrl = FileUrl(Path.Combine(RepoRoot, "stubs", "repos", "official.json"));
            s.curatedRepoUrl = FileUrl(Path.Combine(RepoRoot, "stubs", "repos", "curated.json"));
            s.latestVersionUrl = FileUrl(Path.Combine(UpdateFolder, "latest.txt"));
            s.updateBaseUrl = FileUrl(UpdateFolder) + "/";
            s.defaultProjectPath = Path.Combine(Home, "Projects");
        });
    }

    protected static void Configure(Action<Settings> change)
    {
        var settings = Settings.Load();
        change(settings);
        settings.Save();
    }

    protected static JObject SettingsOnDisk => JObject.Parse(File.ReadAllText(Settings.DefaultPath));

    protected string AppData => Path.Combine(Home, "appdata", Settings.AppFolderName);

    protected App Start() => new App(this);

    /// <summary>
    /// An editor project made from the official template of that name.
    /// </summary>
    protected string ProjectFromTemplate(string template, string name)
    {
        var project = Path.Combine(Home, "Projects", name);
        Utilities.DirectoryCopy(Path.Combine(BuildFolder, "Templates", template), project, true);
        return project;
    }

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

    /// <summary>
    /// Opens the packages screen for the project at the next start.
    /// </summary>
    protected static void OpenAtStart(string project) => Configure(s =>
    {
        s.userProjects.Add(project);
        s.lastSelectedProject = project;
        s.lastUIState = 4;
    });

    public override void Dispose()
    {
        StopEditors(Home);
        base.Dispose();
    }

    /// <summary>
    /// Stops the stand-in editors whose project lies under the folder.
    /// </summary>
    protected static void StopEditors(string folder)
    {
        foreach (var dir in Directory.GetDirectories("/proc"))
        {
            try
            {
                var args = File.ReadAllText(Path.Combine(dir, "cmdline")).Split('\0');
                int i = Array.IndexOf(args, "-projectPath");
                if (i >= 0 && i + 1 < args.Length && args[i + 1].StartsWith(folder)) Process.GetProcessById(int.Parse(Path.GetFileName(dir))).Kill();
            }
            catch (Exception e) when (e is IOException || e is FormatException || e is ArgumentException || e is UnauthorizedAccessException)
            {
            }
        }
    }

    protected class App : IDisposable
    {
        const string EndOfScreen = "== end of screen";
        readonly Process _process;
        readonly StringBuilder _output = new StringBuilder();
        int _seen;
        int _screens;

        public App(AppTests test)
        {
            var start = new ProcessStartInfo("mono", "\"" + Path.Combine(BuildFolder, "CreatorCompanion.exe") + "\"")
            {
                UseShellExecute = false,
                RedirectStandardInput = true,
                RedirectStandardOutput = true,
                WorkingDirectory = test.WorkingFolder,
            };
            start.EnvironmentVariables["XDG_DATA_HOME"] = Path.Combine(test.Home, "appdata");
            start.EnvironmentVariables["HOME"] = test.Home;
            _process = Process.Start(start);
            _process.OutputDataReceived += (s, e) => { lock (_output) _output.AppendLine(e.Data); };
            _process.BeginOutputReadLine();
        }

        public string Output
        {
            get { lock (_output) return _output.ToString(); }
        }

        public App Send(params string[] lines)
        {
            foreach (var line in lines)
            {
                _process.StandardInput.WriteLine(line);
                if (line == "screen") _screens++;
            }
            _process.StandardInput.Flush();
            return this;
        }

        /// <summary>
        /// Waits until the app has printed the text since the last wait, asking for the screen meanwhile, and until
        /// it has answered every request sent so far; returns what it printed since the last wait.
        /// </summary>
        public string Until(string text, int timeoutMs = 30000)
        {
            var clock = Stopwatch.StartNew();
            while (Output.IndexOf(text, _seen, StringComparison.Ordinal) < 0)
            {
                Assert.True(clock.ElapsedMilliseconds < timeoutMs && !_process.HasExited, $"never saw \"{text}\" in:\n{Output.Substring(_seen)}");
                Send("screen");
                Thread.Sleep(250);
            }
            while (Count(Output, EndOfScreen) < _screens && !_process.HasExited) Thread.Sleep(50);
            string output = Output;
            string since = output.Substring(_seen);
            _seen = output.Length;
            return since;
        }

        /// <summary>
        /// The screen as it is now, after every command sent before.
        /// </summary>
        public string Screen()
        {
            Send("screen");
            string since = Until(EndOfScreen);
            int end = since.LastIndexOf(EndOfScreen, StringComparison.Ordinal);
            int start = since.LastIndexOf(EndOfScreen, end - 1 < 0 ? 0 : end - 1, StringComparison.Ordinal);
            return since.Substring(start < 0 ? 0 : start, end - (start < 0 ? 0 : start));
        }

        static int Count(string text, string part) => (text.Length - text.Replace(part, "").Length) / part.Length;

        public bool WaitForExit(int timeoutMs = 30000) => _process.WaitForExit(timeoutMs);

        public void Dispose()
        {
            if (!_process.HasExited)
            {
                Send("quit");
                if (!_process.WaitForExit(30000)) _process.Kill();
            }
            _process.Dispose();
        }
    }
}
