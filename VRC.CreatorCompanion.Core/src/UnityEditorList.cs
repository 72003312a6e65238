/*
 * Finds installed Unity editors and picks one whose version the settings accept. Candidates come
 * from Windows registry entries, the default Hub editor folder and, on request, the Hub's
 * command-line listing. Each candidate is checked against Settings.AllowedUnityVersions, using the
 * executable's product version on Windows or the app bundle's plist on macOS. RefreshEditorList
 * saves the accepted editors and a default editor path to settings, and FoundValidUnityEditor
 * relies on this when the saved path is empty or rejected. Hub location and version lookups follow
 * the same per-platform split.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using Microsoft.Win32;
using VRC.PackageManagement;
using VRC.PackageManagement.Core;
using Debug = System.Diagnostics.Debug;

namespace VRC.CreatorCompanion.Core;

public class UnityEditorList
{
    /// <summary>
    /// Union drops only exact duplicate strings when merging registry and Hub-folder results. The
    /// Hub CLI, which launches a process, is queried only when forceAll is set.
    /// </summary>
    public static IReadOnlyCollection<string> GetAll(bool forceAll = false) {
        var editors = GetFromRegistry().Union(GetFromHubDirectory()).ToList();

        if (forceAll) {
            editors = editors.Union(GetFromHub()).ToList();
        }
        
        return editors;
    }

    #region USEFUL_FUNCTIONS

    public static string GetUnityExePathFromEditorBase(string baseDir) {
        return Path.Combine(baseDir, "Editor", "Unity.exe");
    }

    /// <summary>
    /// A folder counts as an editor install only if it has modules.json, an Editor subfolder and
    /// the executable inside that subfolder.
    /// </summary>
    public static bool DirectoryIsUnityEditorBase(string path) {
        // contains these 3:
        return File.Exists(Path.Combine(path, "modules.json"))
               && Directory.Exists(Path.Combine(path, "Editor"))
               && File.Exists(GetUnityExePathFromEditorBase(path));
    }

    #endregion
    
    
    /// <summary>
    /// Keeps the saved editor path if it passes the version check and rescans otherwise. Settings
    /// are reloaded afterwards because RefreshEditorList saves the new path through its own
    /// settings instance.
    /// </summary>
    public static bool FoundValidUnityEditor() {
        var settings = Settings.Load();
        var validEditor = settings.pathToUnityExe;
        
        if (string.IsNullOrWhiteSpace(validEditor) || !PathIsValidUnityVersion(validEditor)) {
            // Look for/Refresh list because one of the following is true
            // - User has never auto-detected
            // - There is no Editor path
            // - The Editor path found is incompatible with WeldaRia
            // Found NO Editors!
            if (!RefreshEditorList()) return false;
        }
        settings = Settings.Load();
        return PathIsValidUnityVersion(settings.pathToUnityExe);
    }
    

    /// <summary>
    /// A path set in settings wins. Otherwise, Windows reads the DefaultIcon value of the unityhub
    /// registry class and returns it without checking that the file exists, macOS checks the
    /// standard Applications location, and Linux only logs an error and returns null.
    /// </summary>
    public static string GetUnityHubPath() {
        var settings = Settings.Load();
        if (!string.IsNullOrWhiteSpace(settings.pathToUnityHub)) {
            return settings.pathToUnityHub;
        }

        if (Utilities.OperatingSystem.IsWindows()) {
            string hubPath = 
                Utilities.GetRegistryValueSafe(@"HKEY_LOCAL_MACHINE\SOFTWARE\Classes\unityhub\DefaultIcon", "", "")?.ToString();

            return hubPath;
        }

        if (Utilities.OperatingSystem.IsMacOS()) {
            const string whereHubWouldBe = "/Applications/Unity Hub.app/Contents/MacOS/Unity Hub";
            return File.Exists(whereHubWouldBe) ? whereHubWouldBe : null;
        }

        if (Utilities.OperatingSystem.IsLinux()) {
            VRCLibLogger.LogError("Can't find Unity Hub on Linux Systems, you'll need to set 'pathToUnityHub' in your settings.json file.");
        }
        return null;
    }
    
    /// <summary>
    /// Returns null when no Hub file is found. Windows reads the file's version resource, while
    /// macOS reads CFBundleVersion from the bundle's plist and logs the stack trace if parsing
    /// fails.
    /// </summary>
    public static string GetHubVersion() {
        string hubPath = GetUnityHubPath();
        if (string.IsNullOrWhiteSpace(hubPath) || !File.Exists(hubPath)) {
            return null;
        }
        
        
        if (Utilities.OperatingSystem.IsWindows()) {
            return FileVersionInfo.GetVersionInfo(hubPath).FileVersion;
        } 
        if (Utilities.OperatingSystem.IsMacOS()) {
            
            string plistPath = Utilities.GetPlistForMacApp(hubPath);
            if (string.IsNullOrWhiteSpace(plistPath)) {
                VRCLibLogger.LogError("Could not get plist from "+plistPath);
                return null;
            }
            try {
                var info = new FileInfo(plistPath);
                
                var plist = (Claunia.PropertyList.NSDictionary)Claunia.PropertyList.PropertyListParser.Parse(info);
                string versionString = plist.ObjectForKey("CFBundleVersion").ToString();
                return versionString;
            } catch (Exception e) {
                VRCLibLogger.LogError(e.StackTrace);
                return null;
            }
        }
        VRCLibLogger.LogError("Can only get Hub version on Windows and Mac so far...");
        return null;
    }
    
    /// <summary>
    /// Default Hub editor install folder under Program Files; only its direct subfolders are
    /// scanned.
    /// </summary>
    private static readonly string _hubEditorDir = Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles), "Unity", "Hub", "Editor");
    
    /// <summary>
    /// Each subfolder that passes DirectoryIsUnityEditorBase adds its Unity.exe path; a missing
    /// folder gives an empty list.
    /// </summary>
    public static IReadOnlyCollection<string> GetFromHubDirectory() {
        List<string> editors = new List<string>();
        if (!Directory.Exists(_hubEditorDir)) {
            return editors;
        }

        var directories = Directory.GetDirectories(_hubEditorDir);
        
        foreach (string directory in directories) {
            
            if (DirectoryIsUnityEditorBase(directory))  {
                editors.Add(GetUnityExePathFromEditorBase(directory));
            }
        }
        return editors;
    }

    // gets all versions the hub has installed via CLI
    public static IReadOnlyCollection<string> GetFromHub() {
        // Runs the Hub headless and collects editor paths from its stdout lines; returns an empty
        // list when no Hub file exists.
        var hubPath = GetUnityHubPath();
        
        if (!File.Exists(hubPath)) {
            return new List<string>();
        }

        ProcessStartInfo processStartInfo = new ProcessStartInfo {
            FileName = hubPath,
            Arguments = $"-- --headless editors -i",
            RedirectStandardOutput = true,
            RedirectStandardError = true,
            UseShellExecute = false
        };
        Process process = new Process { StartInfo = processStartInfo, EnableRaisingEvents = true };

        // Lets hope Unity supports the following syntax for a long time:
        // 2022.3.6f1, installed at C:\Program Files\Unity\Editor\Unity.exe
        
        List<string> linelist = new List<string>();
        process.OutputDataReceived += (sender, eventArgs) => {
            if (string.IsNullOrWhiteSpace(eventArgs.Data)) return;
            string outputLine = eventArgs.Data;
            // Skips past "installed at " (12 characters plus the space, hence 13). For the sample
            // line above this yields C:\Program Files\Unity\Editor\Unity.exe.
            int index = outputLine.LastIndexOf("installed at", StringComparison.Ordinal) + 13;
            string path = outputLine.Substring(index, outputLine.Length - index);
            if (Utilities.OperatingSystem.IsMacOS() && path.EndsWith(".app")) { // point into the app bundle's executable
                path = Path.Combine(path, "Contents", "MacOS", "Unity");
            }
            linelist.Add(path);
        };
        
        process.Start();
        process.BeginOutputReadLine();
        // Waits at most five seconds; whatever lines were collected by then are returned.
        process.WaitForExit(5000);
        return linelist;
    }
    
    
    // gets all versions the windows Registry has listed
    public static IReadOnlyCollection<string> GetFromRegistry() {
        // Registry lookups only run on Windows; other platforms get an empty list.
        if (!RuntimeInformation.IsOSPlatform(OSPlatform.Windows)) {
            return new List<string>();
        }
        
        HashSet<string> editors = new HashSet<string>();

        // set editors with reliable installer entry in registry 
        AddIfValidAndNew(Utilities.GetRegistryValueSafe(@"HKEY_LOCAL_MACHINE\SOFTWARE\WOW6432Node\Microsoft\Windows\CurrentVersion\Uninstall\Unity", "DisplayIcon", "")?.ToString(), editors);
        AddIfValidAndNew(GetStringFromCommand(Utilities.GetRegistryValueSafe(@"HKEY_CLASSES_ROOT\Applications\Unity.exe\shell\open\command", "", "")?.ToString()), editors);
        AddIfValidAndNew(GetStringFromCommand(Utilities.GetRegistryValueSafe(@"HKEY_CLASSES_ROOT\com.unity3d.kharma\shell\Open\command", "", "")?.ToString()), editors);
        AddIfValidAndNew(GetStringFromCommand(Utilities.GetRegistryValueSafe(@"HKEY_CLASSES_ROOT\Unity package file\DefaultIcon", "", "")?.ToString()), editors);
        AddIfValidAndNew(GetStringFromCommand(Utilities.GetRegistryValueSafe(@"HKEY_CLASSES_ROOT\Unity scene file\shell\open\command", "", "")?.ToString()), editors);
        return editors;
    }

    // Commands have format "Path.exe" -stuff
    static string GetStringFromCommand(string command) {
        // Returns the text between the first pair of double quotes, so "C:\U\Unity.exe" -openfile
        // "%1" gives C:\U\Unity.exe. Null or unquoted input gives an empty string, which
        // AddIfValidAndNew then rejects.
        if (command == null) return "";
        var args = command.Split('"');
        return args.Length >= 2 ? args[1] : "";
    }
    
    /// <summary>
    /// Accepts only non-blank paths that contain Unity.exe and aren't already in the set.
    /// </summary>
    static void AddIfValidAndNew(string path, HashSet<string> collection) {
        if (!string.IsNullOrWhiteSpace(path) && path.Contains("Unity.exe") && !collection.Contains(path)) {
            collection.Add(path);
        }
    }
    
    

    /// <summary>
    /// True only when a Hub path resolves and the file exists; File.Exists returns false for null.
    /// </summary>
    public static bool HubIsInstalled() {
        string hubPath = GetUnityHubPath();
        return File.Exists(hubPath);
    }

    // pulled out of Settings Controller as it needs to be accessible 'headless'
    public static bool RefreshEditorList() {
        // Scans the registry and the Hub folder, keeps editors that pass the version check and
        // saves them sorted by full path in descending string order, with the first becoming the
        // default. For example, paths differing only in ...\2022.3.6f1\... and ...\2019.4.31f1\...
        // put 2022 first. Returns false without touching settings when nothing is found or nothing
        // passes.
        var settings = Settings.Load();
        
        var validEditors = new List<string>();
        var editors = GetAll();
        if (editors.Count == 0) {
            VRCLibLogger.LogInfo("Found No Editors");
            return false;
        }

        foreach (var editor in editors) {
            if (PathIsValidUnityVersion(editor))
                validEditors.Add(editor);
        }
        
        if (validEditors.Count == 0) return false;
        settings.unityEditors = validEditors.OrderByDescending(e => e).ToList();
        settings.pathToUnityExe = settings.unityEditors.First();
        settings.Save();
        return true;
    }


    /// <summary>
    /// Windows takes the product version up to its last underscore, so "2022.3.6f1_abc" is compared
    /// as "2022.3.6f1", and a product version with no underscore fails. macOS uses the plist's
    /// CFBundleVersion, and a parse failure is logged and fails. Linux accepts any existing file
    /// without a check. Otherwise the result must exactly match an entry in
    /// Settings.AllowedUnityVersions.
    /// </summary>
    public static bool PathIsValidUnityVersion(string path) {
        if (!File.Exists(path)) return false;
        string unityVersionProperty = "";
        
        if (Utilities.OperatingSystem.IsWindows()) {
            FileVersionInfo unityExeVersion = FileVersionInfo.GetVersionInfo(path);
            if (unityExeVersion.ProductVersion == null) {
                return false;
            }
            string productVersion = unityExeVersion.ProductVersion;
            if (productVersion.Contains('_'))
                unityVersionProperty = productVersion.Substring(0, productVersion.LastIndexOf('_'));
        }
        else if (Utilities.OperatingSystem.IsMacOS()) {
            string macPath = Utilities.GetPlistForMacApp(path);
            if (string.IsNullOrWhiteSpace(macPath)) {
                VRCLibLogger.LogError("Could not get plist from "+path);
                return false;
            }
            try {
                var info = new FileInfo(macPath);
            
                var plist = (Claunia.PropertyList.NSDictionary)Claunia.PropertyList.PropertyListParser.Parse(info);
                unityVersionProperty = plist.ObjectForKey("CFBundleVersion").ToString();
            } catch (Exception e) {
                VRCLibLogger.LogError(e.StackTrace);
            }
        }
        else if (Utilities.OperatingSystem.IsLinux()) {
            VRCLibLogger.LogInfo("VPM Doesn't know how to look at Linux executables for version yet, so just returning true for PathIsValidUnityVersion("+path+")");
            return true;
        }
        if (string.IsNullOrWhiteSpace(unityVersionProperty)) return false;
        
        // else, return if file exists and matches accepted versions:
        return File.Exists(path) && Settings.AllowedUnityVersions.Contains(unityVersionProperty);
    }
}
