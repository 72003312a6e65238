/*
 * Boots the app and runs its screen state machine. Start migrates and loads settings, and builds
 * one SharedData object that it hands to every controller. It creates the persistent header,
 * footer and project list, initializes the modal and curtain, and hooks logging to the footer
 * readout. It then fills a table from State to controller and subscribes to the controllers'
 * transition requests. TransitionTo swaps the active controller and records the state in settings,
 * which Start reads back to reopen the last screen. SharedData also owns the local Unity
 * connection server and a remote SDK config lookup.
 */
using UnityEngine;
using System;
using System.IO;
using System.Net;
using UnityEngine.Events;
using System.Collections.Generic;
using System.Linq;
using VRC.Core;
using VRC.PackageManagement.FSM.Controllers.Persistent;
using Debug = UnityEngine.Debug;
using DialogButton = System.Windows.Forms.DialogResult;
using Utils = VRC.PackageManagement.Core.Utilities;
using VRC.PackageManagement.Core;
using VRC.PackageManagement.Core.Types.Packages;
using VRC.PackageManagement.UI;
using VRC.PackageManagement.FSM;
using static VRC.Core.UpdateDelegator;
using Application = UnityEngine.Application;
using Core = VRC.PackageManagement.Core;
using Modal = VRC.PackageManagement.FSM.Controllers.Persistent.Modal;
using Path = System.IO.Path;
using VRC.PackageManagement.Core.Types.Providers;
using Serilog;
using File = System.IO.File;
using Utilities = VRC.PackageManagement.Core.Utilities;
using Version = SemanticVersioning.Version;
using UnityEngine.Serialization;
using Newtonsoft.Json.Linq;

namespace VRC.PackageManagement.FSM
{
    using State = StateManager.State;

    /// <summary>
    /// StateManager takes in state machine context and assets, then manages navigation of user interface.
    /// This top level class is mostly concerned with navigation and lifecycles of screens.
    /// Standardized EventHandlers exchange information between states (such as setting target paths, templates, etc).
    /// </summary>
    public partial class StateManager: MonoBehaviour
    {
        public WelcomeView welcomeView;

        public HeaderView headerView;

        public FooterView footerView;

        public ChooseTemplateView chooseTemplateView;

        public NewOrExistingView newOrExistingView;

        public NewProjectSetupView newProjectSetupView;

        public ManageProjectPackagesView manageProjectPackagesView;

        public SettingsView settingsView;

        public LearnView learnView;

        public ModalDialog modalDialog;

        public ToolsView toolsView;

        public RequirementsView requirementsView;

        public CurtainView curtainView;

        [Serializable]
        public enum State
        {
            Welcome,
            NewOrExisting,
            NewProjectSetup,
            ChooseTemplate,
            ManageProjectPackages,
            Settings,
            Learn,
            Tools,
            Requirements
        }
        
        Dictionary<State, StateControllerBase> _lookup;
        StateControllerBase _currentState;
        Core.Settings _settings;
        SharedData _data;
        
        private void Awake()
        {
            // Runs in Awake, so analytics is initialized before any of the Start work below.
            Analytics.Initialize();
        }
        
        void Start()
        {
            // Both migrations run before Settings.Load, so any move of files happens before the
            // load.
            Core.Settings.MigrateSettingsFromDocsToAppdataIfNeeded();
            Templates.MigrateTemplatesFromDocsToAppdataIfNeeded();

            _settings = Core.Settings.Load();
            Utilities.ApplyWindowSize();
            
            // Init all controllers
            _data = new SharedData();
            // Official and curated providers come from Repos; providerUser is not set here.
            _data.providerOfficial = Repos.Official;
            _data.providerCurated = Repos.Curated;
            
            // Copy Official Templates to users folder to prepare for a save out.
            Requirements.TryCopyOfficialTemplates();
            
            // Init Header
            _data.header = new Header(_settings, headerView, _data);

            // Init Footer
            _data.footer = new Footer(_settings, footerView, _data);
            
            // Kept in SharedData so the header can call into it, and reused as the NewOrExisting
            // entry of the lookup table below.
            _data.projectListController =new NewOrExisting(_settings, newOrExistingView, _data);
            
            // Init persistent views
            Modal.Initialize(modalDialog);
            Curtain.Initialize(curtainView);
            // Depends on the footer built above, because its readout receives the log output.
            VRCLogger.SetupUnityLogsAndField(_data.footer.Readout);
            VRCLibLogger.DeleteOldLogFiles();

            // Create State Lookup Table
            _lookup = new Dictionary<State, StateControllerBase>
            {
                { State.Welcome, new Welcome(_settings, welcomeView, _data) },
                { State.ChooseTemplate, new ChooseTemplate(_settings, chooseTemplateView, _data) },
                { State.NewOrExisting, _data.projectListController },
                { State.NewProjectSetup, new NewProjectSetup(_settings, newProjectSetupView, _data) },
                { State.ManageProjectPackages, new ManageProjectPackages(_settings, manageProjectPackagesView, _data) },
                { State.Settings, new SettingsController(_settings, settingsView, _data) },
                { State.Learn, new Learn(_settings, learnView, _data) },
                { State.Tools, new Tools(_settings, toolsView, _data) },
                { State.Requirements, new Requirements(_settings, requirementsView, _data) },
            };

            // Subscribed only after the table exists, since TransitionTo looks states up in it.
            StateControllerBase.OnTransitionRequest += TransitionTo;
            
            // The saved value is an int; a number with no entry in the lookup is ignored by
            // TransitionTo, so no screen is entered.
            var state = (State) _settings.lastUIState;

            if (state == State.ManageProjectPackages)
            {
                // The package screen needs a target project, so it reopens only if the saved
                // project folder is still a Unity project; otherwise Welcome is shown.
                if (_data.SetTargetProjectPath(_settings.lastSelectedProject))
                {
                    TransitionTo(State.ManageProjectPackages);
                    return;
                }

                TransitionTo(State.Welcome);
            }
            else
            {
                TransitionTo(state); //goto last known state.
            }
        }

        /// <summary>
        /// Transition says
        /// - "Use OnExit code for old view"
        /// - "Switch internal state"
        /// - "Use OnEnter code for new view"
        /// </summary>
        /// <param name="state"></param>
        public void TransitionTo(State state)
        {
            // An unknown state changes nothing: the old screen stays open and nothing is saved.
            if (_lookup.TryGetValue(state, out StateControllerBase matchedState))
            {
                _currentState?.OnExit(); // closing old state
                _currentState = matchedState; // set internal state.
                matchedState.OnEnter(); // opening new state
                _settings.lastUIState = (int) state; // Save the UI state so we can come back to it.
                // Settings are written on every successful transition, so the last screen survives
                // a restart.
                _settings.Save();
            }
        }
        
        private void OnDestroy()
        {
            if (_data != null)
            {
                // Clears the shared references to the persistent header and footer controllers.
                _data.header = null;
                _data.footer = null;
            }

            // The event is static, so without this it would keep a reference to this destroyed
            // manager and keep calling it.
            StateControllerBase.OnTransitionRequest -= TransitionTo;
        }
        
        // Shared Properties between all controllers via Controller.data
        public class SharedData
        {
            public string chosenTemplatePath;
            string _targetProjectPath;
            
            public string TargetProjectPath => _targetProjectPath;
            
            /// <summary>
            /// Rejects paths that are not Unity project folders, leaving the previous target in
            /// place, and reports which case happened.
            /// </summary>
            public bool SetTargetProjectPath(string path)
            {
                if (Utils.FolderIsUnityProject(path))
                {
                    _targetProjectPath = path;
                    return true;
                }

                return false;
            }

            public IReadOnlyCollection<string> connectedProjects => _connectedProjects;

            /// <summary>
            /// Names of the Unity projects currently connected through the window server, updated
            /// by HandleProjectConnected.
            /// </summary>
            private HashSet<string> _connectedProjects = new HashSet<string>();
            
            public IVRCPackageProvider providerOfficial;
            
            public IVRCPackageProvider providerCurated;
            
            public IVRCPackageProvider providerUser;
            
            public Header header;

            public Footer footer;
            
            // Global data.
            public string sdkUnityVersion = "2019.4.31f1";
            
            /// <summary>
            /// Raised after each connect or disconnect report, once the name set has been updated.
            /// </summary>
            public Action<UnityWindowServer.ProjectConnectedResult> OnProjectConnected;

            public string newProjectPath = "";
            public UI.NewOrExisting projectListController;

            /// <summary>
            /// Static, so only the first SharedData creates the server, and only that instance's
            /// handler is subscribed to it.
            /// </summary>
            static UnityWindowServer _server;
            private bool _unityEditorAvailable;

            public SharedData()
            {
                if (_server == null)
                {
                    _server = new UnityWindowServer();
                    _server.OnProjectConnected += HandleProjectConnected;
                }

                using (var client = new WebClient())
                {
                    string assetJson = null;
                    // Checks that the remote file exists before downloading; a failed download is
                    // caught and handled like a missing one.
                    if (RemoteFileExists("https://config.example/api/1/config"))
                    {
                        try
                        {
                            assetJson = client.DownloadString("https://config.example/api/1/config");
                        }
                        catch (WebException)
                        {
                            // Left empty, so the warning below is logged and the default kept.
                        }
                    }
                    
                    if (string.IsNullOrWhiteSpace(assetJson))
                    {
                        VRCLogger.LogWarning("Could not get WeldaRia SDK Config");
                        return;
                    }
                    
                    try
                    {
                        //Parse asset json to JSON Object
                        var assetObject = JObject.Parse(assetJson);

                        // Get the Unity Version from the configuration JSON
                        if (!assetObject.ContainsKey("sdkUnityVersion"))
                        {
                            VRCLogger.LogWarning("Could not find SDK Unity Version from remote config.");
                        }
                        else
                        {
                            // Only the sdkUnityVersion key is read from the config; a parse
                            // failure is caught below and leaves the default in place.
                            sdkUnityVersion = assetObject["sdkUnityVersion"]?.ToString();
                        }
                    }
                    catch (Exception e)
                    {
                        VRCLogger.LogWarning($"Could not decode SDK Config Object: {e.Message}");
                    }
                }
            }

            private void HandleProjectConnected(UnityWindowServer.ProjectConnectedResult result)
            {
                if (result.isConnected)
                {
                    // A duplicate connect or the removal of an unknown name only logs a warning,
                    // yet the event is still raised for it.
                    if (_connectedProjects.Contains(result.projectName))
                    {
                        VRCLogger.LogWarning("Trying to add " + result.projectName + " but it's already connected");
                    }
                    else
                    {
                        _connectedProjects.Add(result.projectName );
                    }
                }
                else
                {
                    if (!_connectedProjects.Contains(result.projectName))
                    {
                        VRCLogger.LogWarning("Trying to remove " + result.projectName + " but it's not connected");
                    }
                    else
                    {
                        _connectedProjects.Remove(result.projectName);
                    }
                }
                
                OnProjectConnected?.Invoke(result);
            }

            ~SharedData()
            {
                // The server is static, so disposing it here stops it for every SharedData that
                // shares it.
                if (_server != null)
                {
                    _server.OnProjectConnected -= HandleProjectConnected;
                    _server.Dispose();
                }
            }
            
            public event Action<bool> OnUnityEditorAvailable;
            
            public bool UnityEditorAvailable
            {

                get { return _unityEditorAvailable; }
                set
                {
                    _unityEditorAvailable = value; 
                    // Raises the event on every assignment, even when the value is unchanged; the
                    // header uses it to toggle its editor button.
                    OnUnityEditorAvailable?.Invoke(value);
                }
            }
        }
    }
}
