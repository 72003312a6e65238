/*
 * Gates the app on having a usable Unity editor. Each status check tries the saved editor path,
 * then automatic detection, then waits for a path from the view, and moves to the welcome state
 * once a valid editor is found. An install flow upgrades or installs Unity Hub when its major
 * version is below 3, then installs Unity, echoing installer output into a modal. Entering
 * subscribes to the refresh, install and restart-as-admin events, and exiting removes those plus
 * the path listener. Static helpers copy the bundled templates and relaunch the app elevated.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using UnityEngine;
using VRC.CreatorCompanion.Core;
using VRC.PackageManagement.Core;
using VRC.PackageManagement.Core.Types;
using VRC.PackageManagement.FSM;
using VRC.PackageManagement.FSM.Controllers.Persistent;
using VRC.PackageManagement.UI;
using Utilities = VRC.PackageManagement.Core.Utilities;

namespace VRC.PackageManagement.UI
{
    public class Requirements : StateControllerBase
    {
        private RequirementsView _view;

        public Requirements(Core.Settings settings, RequirementsView view, StateManager.SharedData data) : base(settings, view, data)
        {
            _view = view;
            // Set once at construction from the shared SDK Unity version, not on each entry.
            _view.SetTargetUnityVersion(data.sdkUnityVersion);
        }

        private void UpdateRequirementsStatus()
        {
            _view.Refresh();
            _view.ShowUnityChoose(true);
            _view.ShowUnityInstall(false);
            // A valid saved path skips detection and the manual path prompt entirely.
            if (!UnityEditorList.PathIsValidUnityVersion(settings.pathToUnityExe))
            {
                if (!FindUnityAutomatically())
                {
                    // Removing before adding keeps a single subscription, however many times the
                    // status is checked.
                    _view.OnPathUpdated -= OnUnityExePathUpdated;
                    _view.OnPathUpdated += OnUnityExePathUpdated;
                    // The install option appears only when no editor path found on the machine is
                    // a valid version.
                    if (UnityEditorList.GetAll().Where(path => UnityEditorList.PathIsValidUnityVersion(path)).Count() == 0)
                    {
                        _view.ShowUnityInstall(true);
                    }
                }
            }
            // Evaluated even after a valid saved path, so both the flag and the transition come
            // from FoundValidUnityEditor.
            data.UnityEditorAvailable = UnityEditorList.FoundValidUnityEditor();
            if (data.UnityEditorAvailable)
            {
                TransitionTo(StateManager.State.Welcome);
            }
        }
        
        public void LogOutput(object sender, CustomDataReceivedEventArgs args)
        {
            _view.AddToModal(args.Data);
        }
        
        public void LogError(object sender, CustomDataReceivedEventArgs args)
        {
            _view.AddToModal(args.Data);
        }

        public void LogToAppAndModal(string message)
        {
            VRCLogger.LogInfo(message);
            _view.AddToModal(message);
        }
        public void LogWarningToAppAndModal(string message)
        {
            VRCLogger.LogWarning(message);
            _view.AddToModal(message);
        }

        private void ResetInstallWindow()
        {
            _view.ShowInstallModal(false);
            // Re-arms the install button, which the install flow unsubscribes from at its start.
            _view.OnInstallUnityPressed += InstallUnityHubAndUnity;
        }

        private async void InstallUnityHubAndUnity()
        {
            // Unsubscribing first means further presses during a long install do not start a
            // second run; the outcomes below call ResetInstallWindow to re-arm it.
            _view.OnInstallUnityPressed -= InstallUnityHubAndUnity;
            
            var installedHubVersion = UnityEditorList.GetHubVersion();
            // Only the part before the first dot counts: "2.4.5" gives 2 and "3.1.0" gives 3. A
            // null or blank version gives -1, meaning no hub is installed.
            int hubMajorVersion = String.IsNullOrWhiteSpace(installedHubVersion) ? -1 : Int32.Parse(installedHubVersion.Split('.')[0]);
            
            if (installedHubVersion != null && hubMajorVersion < 3)
            {
                // Here be UI dragons
                int result = await Modal.Show("We need to upgrade your Unity Hub version. Can we uninstall the old one for you?",
                    new[] { "Yes", "No, I did it myself" });
                
                // Index 0 is the first button, "Yes".
                if (result == 0)
                {
                    // yes, uninstall with our best effort
                    LogToAppAndModal("Uninstalling old Unity Hub");
                    AnalyticsInterface.Send("VCC_Uninstall_Hub_Auto");
                    _view.ShowInstallModal(true);
                    await Task.Delay(250);
                    var uninstalled = await UnityInstaller.UninstallHub(LogOutput, LogError);
                    if (uninstalled)
                    {
                        LogToAppAndModal("Uninstalled old Unity Hub. Now installing new Unity Hub");
                        // Marks the hub as absent so the code below installs a fresh one.
                        hubMajorVersion = -1;
                        await Task.Delay(250);
                    }
                    else
                    {
                        LogToAppAndModal("Could not automatically uninstall old Unity Hub install");
                        AnalyticsInterface.Send("VCC_Uninstall_Hub_Failed");
                        ResetInstallWindow();
                        return;
                    }
                }
                else
                {
                    // no..
                    AnalyticsInterface.Send("VCC_Uninstall_Hub_Manual");
                    await Task.Delay(250);
                    // The rerun reads the installed hub version again, so if the user has removed
                    // the old hub it goes straight to installing the new one.
                    InstallUnityHubAndUnity();
                    return;
                }
            }

            // Reached with -1 when there is no hub or the old one was removed; a hub at version 3
            // or later skips to installing Unity alone.
            if (hubMajorVersion < 3)
            {
                LogToAppAndModal("Installing Hub");
                _view.ShowInstallModal(true);
                await Task.Delay(250);
                // The try covers the hub and Unity installs; a thrown error is logged with the
                // administrator hint and re-arms the button.
                try
                {
                    var hubInstalled = await UnityInstaller.InstallHub(LogOutput, LogError);
                        if (hubInstalled)
                        {
                            LogToAppAndModal("Installed Unity Hub. Now installing Unity.");
                            await Task.Delay(250);
                            var installed = await UnityInstaller.InstallBestUnityForWeldaRia(LogOutput, LogError);
                            if (installed)
                            {
                                LogToAppAndModal("Installed Unity Editor with Android support.");
                            }
                            else
                            {
                                // Even when Unity reports a failure after a successful hub
                                // install, the flow still goes on to the status check.
                                LogToAppAndModal("There may have been a problem installing Unity, going to try using it anyway.");
                            }
                            ResetInstallWindow();
                            // Rechecking may find the new editor and move on to the welcome state.
                            UpdateRequirementsStatus();
                        }
                        else
                        {
                            LogWarningToAppAndModal("Could not install Unity Hub.");
                            ResetInstallWindow();
                        }
                }
                catch (Exception e)
                {
                    VRCLibLogger.LogError($"Could not Install. You may need to run the Creator Companion as an Administrator. Error: {e.Message}");
                    ResetInstallWindow();
                }
            }
            else
            {
                // Install only Unity
                LogToAppAndModal("Installing Unity and Android Build Support.");
                _view.ShowInstallModal(true);
                await Task.Delay(250);
                var installed = await UnityInstaller.InstallBestUnityForWeldaRia(LogOutput, LogError);
                if (installed)
                {
                    LogToAppAndModal("Installed Unity Editor with Android support.");
                    ResetInstallWindow();
                    UpdateRequirementsStatus();
                }
                else
                {
                    LogWarningToAppAndModal("Could not install Unity Editor.");
                    ResetInstallWindow();
                }
            }
            
        }
        
        private bool FindUnityAutomatically()
        {
            // With auto-find turned off this always reports failure, which leads to the manual
            // path prompt.
            if (settings.skipUnityAutoFind) return false;
            return UnityEditorList.FoundValidUnityEditor();
        }

        private void OnUnityExePathUpdated(string path)
        {
            // One-shot: the listener is removed before saving, and the following status check adds
            // it again only if the new path is invalid and detection fails.
            _view.OnPathUpdated -= OnUnityExePathUpdated;
            SaveUnityAndRecheck(path);
            
        }
        
        private void SaveUnityAndRecheck(string path)
        {
            // Saved before rechecking so UpdateRequirementsStatus validates the new value.
            settings.pathToUnityExe = path;
            settings.Save();
            
            VRCLogger.LogInfo("Set new Unity Path to " + path);

            UpdateRequirementsStatus();
        }

        private static bool OfficialTemplatesExist()
        {
            // If any Official Templates are missing, report them as not existing
            foreach (string officialTemplatePath in Templates.GetIncludedTemplates())
            {
                // A template counts as missing if its folder is absent or holds no readable
                // manifest.
                if (!Directory.Exists(officialTemplatePath) || Templates.GetManifestInDir(officialTemplatePath) == null)
                {
                    return false;
                }
            }

            return true;
        }
        
        
        public static void TryCopyOfficialTemplates()
        {

            // If any single template is missing, all named templates are copied, not only the
            // missing ones.
            if (!OfficialTemplatesExist())
            {
                foreach (var name in Templates.Names.List)
                {
                    // The source is a Templates folder one level above Application.dataPath.
                    string sourceDir = Path.Combine(Application.dataPath, "../Templates", name);
                    string destinationDir = Path.Combine(Templates.OfficialTemplatePath, name);
                    Utilities.DirectoryCopy(sourceDir, destinationDir, true);
                    VRCLogger.LogInfo($"Copied Template {name} to {destinationDir}");
                }
            }
            
        }
        
        public override void OnEnter()
        {
            base.OnEnter();
            

            _view.OnRefreshPressed += UpdateRequirementsStatus;
            _view.OnInstallUnityPressed += InstallUnityHubAndUnity;
            _view.OnRestartAsAdminPressed += RestartAsAdmin;
            
            // The restart-as-admin option is offered only when the process is not already
            // elevated.
            if (UACHelper.IsProcessElevated)
            {
                VRCLibLogger.LogInfo("Process Elevated");
                _view.ShowRestartAsAdmin(false);
            }
            else
            {
                VRCLibLogger.LogInfo("Process Not Elevated");
                _view.ShowRestartAsAdmin(true);
            }
            
            UpdateRequirementsStatus();
        }

        public static void RestartAsAdmin()
        {
            VRCLibLogger.LogInfo("Now restarting as Admin");
            // The executable path is built from the current working directory.
            string exePath = Path.Combine(Path.GetFullPath("."), "CreatorCompanion.exe");
            VRCLibLogger.LogInfo("Restarting " + exePath);
            // The runas verb with shell execution asks Windows to start the new process with
            // administrator rights.
            var proc = new Process() { StartInfo = { FileName = exePath, UseShellExecute = true, Verb = "runas" } };
            proc.Start();
            // The current instance quits right after starting the elevated one.
            Application.Quit();
        }
        public override void OnExit()
        {
            _view.OnRefreshPressed -= UpdateRequirementsStatus;
            _view.OnInstallUnityPressed -= InstallUnityHubAndUnity;
            _view.OnRestartAsAdminPressed -= RestartAsAdmin;
            // Also drops the path listener that UpdateRequirementsStatus may have left attached.
            _view.OnPathUpdated -= OnUnityExePathUpdated;
            base.OnExit();
        }

    }
}
