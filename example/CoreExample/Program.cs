// VRC.CreatorCompanion.Core as a library: finds git and the editors, reads a package manifest address, and asks whether an update
// is out. The addresses come from settings.json (see the README).
using System;
using VRC.CreatorCompanion.Core;
using VRC.PackageManagement.Core;

static class Program
{
    static void Main()
    {
        Console.WriteLine("git: " + (GitHelper.GitIsInstalled() ? GitHelper.GetInstalledVersion() : "not installed"));
        Console.WriteLine("Unity Hub: " + (UnityEditorList.HubIsInstalled() ? UnityEditorList.GetUnityHubPath() : "not installed"));
        Console.WriteLine("Editors: " + string.Join(", ", UnityEditorList.GetAll(true)));
        Console.WriteLine("Valid editor found: " + UnityEditorList.FoundValidUnityEditor() + " " + Settings.Load().pathToUnityExe);
        Console.WriteLine("Manifest address: " + GitHelper.GetRawUrlForGitHubManifestUri(new Uri("https://github.com/owner/tool.git?path=/Packages/com.example.tool#main")));
        try
        {
            Console.WriteLine("Update available: " + VCCUpdater.UpdateAvailable("2.0.0").Result);
        }
        catch (AggregateException e)
        {
            Console.WriteLine("Could not check for updates: " + e.InnerException?.Message);
        }
    }
}
