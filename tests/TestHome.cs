using System;
using System.IO;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

/// <summary>
/// Gives each test its own app-data folder (through XDG_DATA_HOME, which Mono reads on every call) and a
/// scratch folder, both removed afterwards.
/// </summary>
public abstract class TestHome : IDisposable
{
    protected readonly string Home = Path.Combine(Path.GetTempPath(), "cc-tests", Guid.NewGuid().ToString("N"));

    protected TestHome()
    {
        Directory.CreateDirectory(Home);
        Environment.SetEnvironmentVariable("XDG_DATA_HOME", Path.Combine(Home, "appdata"));
    }

    public static string RepoRoot
    {
        get
        {
            var dir = new DirectoryInfo(AppDomain.CurrentDomain.BaseDirectory);
            while (!Directory.Exists(Path.Combine(dir.FullName, "stubs"))) dir = dir.Parent;
            return dir.FullName;
        }
    }

    public static string FileUrl(string path) => new Uri(path).AbsoluteUri;

    public virtual void Dispose()
    {
        try
        {
            Directory.Delete(Home, true);
        }
        catch (IOException)
        {
        }
    }
}
