/*
 * Launches the Unity editor, either interactively to open a project or headless in batch mode to
 * run a command. When no executable path is passed, both take it from the loaded settings. Only
 * MakeNewUnityProcess falls back to editor auto-detection, which saves the found path to settings
 * before it is read again.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Threading.Tasks;
using VRC.PackageManagement;
using VRC.PackageManagement.Core;

namespace VRC.CreatorCompanion.Core;

public class UnityEditorControl
{
    
    /// <summary>
    /// Returns false without starting anything if the folder isn't a Unity project or no editor can
    /// be found. The path is quoted so a folder name with spaces stays one argument.
    /// </summary>
    public static bool OpenProject(string path) {
        if (!VRC.PackageManagement.Core.Utilities.FolderIsUnityProject(path)) {
            return false;
        }
        using Process process = MakeNewUnityProcess();
        if (process == null) return false;
        process.StartInfo.Arguments = $"-projectPath \"{path}\"";
        process.Start();
        return true;
    }

    /// <summary>
    /// Only checks that a file exists at the path, not that it is a Unity editor; a null path gives
    /// false.
    /// </summary>
    public static bool CheckUnityProcessPath(string path) {
        return File.Exists(path);
    }

    /// <summary>
    /// Returns an unstarted Process whose only setting is the executable; callers set the arguments
    /// and start it. If that file is missing, FoundValidUnityEditor may rescan and save settings,
    /// which is why settings are loaded a second time.
    /// </summary>
    public static Process MakeNewUnityProcess(string pathToUnityExe = null) {
        if (string.IsNullOrWhiteSpace(pathToUnityExe)) {
            pathToUnityExe = Settings.Load().pathToUnityExe;
        }

        if (!CheckUnityProcessPath(pathToUnityExe)) {
            // try to find the editor for them!
            if (!UnityEditorList.FoundValidUnityEditor()) {
                VRCLibLogger.Log.Error($"Cannot find Unity Editor at {pathToUnityExe}, so cannot open Unity.");
                return null;
            }
            pathToUnityExe = Settings.Load().pathToUnityExe;
            VRCLibLogger.LogInfo($"Unity path was not set, found it at {pathToUnityExe}, saving to settings.");
        }
        return new Process {
            StartInfo = {
                FileName = pathToUnityExe,
            }
        };
    }

    

    /// <summary>
    /// Appends batch-mode flags so Unity runs without a window, accepts API updates, quits when
    /// done and writes its log to stdout. For example, args "-projectPath X" become "-projectPath X
    /// -batchmode -accept-apiupdate -quit -logFile -". Returns null, not a failed result, when the
    /// editor path doesn't exist, and does no auto-detection.
    /// </summary>
    public static async Task<ProcessAsyncHelper.Result> MakeUnityAsyncProcess(string args, string pathToUnityExe, Action<object, CustomDataReceivedEventArgs> logCallback = null) {
        
        var settings = Settings.Load();
        string unityEditorPath = string.IsNullOrWhiteSpace(pathToUnityExe) ? settings.pathToUnityExe : pathToUnityExe;
        if (!CheckUnityProcessPath(unityEditorPath)) {
            VRCLibLogger.Log.Error($"Cannot find Unity Editor at path {unityEditorPath}, so cannot open the project.");
            return null;
        }
        
        string flags = "-batchmode -accept-apiupdate -quit -logFile -";
        
        args = $"{args} {flags}";
        
        return await ProcessAsyncHelper.RunAsync(new ProcessStartInfo {
                FileName = unityEditorPath,
                Arguments = args,
                RedirectStandardOutput = true, RedirectStandardError = true, UseShellExecute = false,
            }, logCallback);
    }
    
   
}
