/*
 * Drives the top bar. It activates the header view, wires each button to a state transition
 * through the base controller, and keeps the editor button's visibility in step with whether a
 * valid Unity editor exists. A coroutine restarts itself every 600 seconds and asks the updater
 * whether a newer version than the running one, or than an override read from a file, is
 * available; it shows the update button to match. Clicking update asks for confirmation through a
 * modal, then downloads while showing log lines on the curtain. It then either launches the
 * installer and quits or restores the UI.
 */
using System;
using System.Collections;
using System.Diagnostics;
using System.IO;
using VRC.CreatorCompanion.Core;
using VRC.Core;
using VRC.PackageManagement.Core;
using VRC.PackageManagement.UI;
using Application = UnityEngine.Application;
using Process = System.Diagnostics.Process;

namespace VRC.PackageManagement.FSM.Controllers.Persistent {
    using View = HeaderView;
    public class Header : StateControllerBase {
        HeaderView _view;
        const string versionOverrideFilename = "version-override.txt";
        /// <summary>
        /// Starts as the running app version; CheckForUpdatesTimer may replace it with the file's
        /// contents before each check.
        /// </summary>
        string versionToCheck = Application.version;

        public Header(VRC.PackageManagement.Core.Settings settings, HeaderView view, StateManager.SharedData data) : base(settings, view,
            data) {
            _view = view;
            Initialize();
        }

        public void Initialize() {
            _view.gameObject.SetActive(true);
            _view.OnLogoClicked += OnLogoClicked;
            _view.OnUpdateClicked += OnUpdateClicked;
            _view.OnSettingsClicked += OnSettingsClicked;
            _view.OnAddProjectClicked += OnAddProjectClicked;
            _view.OnNewProjectClicked += OnNewProjectClicked;
            _view.OnDocsClicked += OnLearnClicked;
            _view.OnToolsClicked += OnToolsClicked;
            _view.OnEditorClicked += OnEditorClicked;
            _view.OnProjectsClicked += OnProjectsClicked;
            // Applies the current editor state once here, since the event subscribed below only
            // reports later changes.
            OnEditorAvailable(UnityEditorList.FoundValidUnityEditor());
            data.OnUnityEditorAvailable += OnEditorAvailable;
            _view.StartCoroutine(CheckForUpdatesTimer());
        }

        private void OnEditorAvailable(bool value)
        {
            // The editor button shows only when no valid editor was found, and it leads the user
            // to the requirements screen.
            _view.ShowEditor(!value);
        }
        
        async void CheckForUpdates() {
            _view.ShowUpdate(await VCCUpdater.UpdateAvailable(versionToCheck));
        }

        IEnumerator CheckForUpdatesTimer() {
            // The override file sits in the parent folder of Application.dataPath; when that
            // folder has no parent, the path falls back to just the file name.
            var fileName = Path.Combine(new DirectoryInfo(Application.dataPath).Parent?.FullName ?? string.Empty,
                versionOverrideFilename);

            if (File.Exists(fileName))
                versionToCheck = File.ReadAllText(fileName);
            
            CheckForUpdates();
            yield return new UnityEngine.WaitForSeconds(600);
            // Each run starts a fresh coroutine instead of looping, so the override file is read
            // again before every check.
            _view.StartCoroutine(CheckForUpdatesTimer());
        }
        
        async void OnUpdateClicked() {
            var menuResult = await Modal.Show("Update Available!", new[] { "Download and Install", "Ignore for Now" });

            if (menuResult == 0) {
                // While downloading, each Unity log line becomes the curtain's message; the
                // handler is removed on both outcomes below.
                Serilog.Sinks.Unity3D.Unity3DLogEventSink.UnityLogEventHandler += LogToCurtain;
                VRCLibLogger.LogInfo("Downloading VCC Update");
                ShowCurtain(true);
                var result = await VCCUpdater.DownloadUpdate();
                
                // An empty or whitespace result means the download failed; any other result is
                // taken as the installer path and run with /SILENT.
                if (!string.IsNullOrWhiteSpace(result)) {
                    VRCLibLogger.Log.Information("Creator Companion should now quit while Installer Runs.");
                    Serilog.Sinks.Unity3D.Unity3DLogEventSink.UnityLogEventHandler -= LogToCurtain;
                    Process.Start(result, "/SILENT");
                    Application.Quit();
                } else {
                    VRCLibLogger.LogWarning("There was a problem while downloading the update,sorry");
                    Serilog.Sinks.Unity3D.Unity3DLogEventSink.UnityLogEventHandler -= LogToCurtain;
                    ShowCurtain(false);
                }
            }
        }

        private void LogToCurtain(object sender, string e) {
            Curtain.SetMessage(e);
        }

        void OnLearnClicked() { TransitionTo(StateManager.State.Learn); }

        void OnLogoClicked() { TransitionTo(StateManager.State.Welcome); }

        void OnAddProjectClicked() {
            TransitionTo(StateManager.State.NewOrExisting);
            // The transition comes first, so the project list is the active state when its
            // add-project handler runs.
            data.projectListController.OnAddProjectClicked();
        }

        void OnNewProjectClicked() { TransitionTo(StateManager.State.ChooseTemplate); }
        void OnProjectsClicked() { TransitionTo(StateManager.State.NewOrExisting); }
        void OnSettingsClicked() { TransitionTo(StateManager.State.Settings); }
        void OnToolsClicked() { TransitionTo(StateManager.State.Tools); }
        void OnEditorClicked() { TransitionTo(StateManager.State.Requirements); }

        ~Header() {
            _view.OnLogoClicked -= OnLogoClicked;
            _view.OnUpdateClicked -= OnUpdateClicked;
            _view.OnSettingsClicked -= OnSettingsClicked;
            _view.OnAddProjectClicked -= OnAddProjectClicked;
            _view.OnProjectsClicked -= OnProjectsClicked;
            _view.OnNewProjectClicked -= OnNewProjectClicked;
            _view.OnDocsClicked -= OnLearnClicked;
            _view.OnToolsClicked -= OnToolsClicked;
            _view.OnEditorClicked -= OnEditorClicked;
            _view.OnProjectsClicked -= OnProjectsClicked;
            data.OnUnityEditorAvailable -= OnEditorAvailable;
        }
    }
}
