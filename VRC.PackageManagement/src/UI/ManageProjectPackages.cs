/*
 * Drives the screen that lists, adds, removes and updates packages for one Unity project, and that
 * migrates legacy or Git-package projects. OnEnter builds a UnityProject from the shared target
 * path, subscribes to the view's events, loads the providers and package list, and may offer a Git
 * upgrade; OnExit removes the same subscriptions. Selected providers are a bitmask in settings,
 * where bit i picks entry i of _providersList, so RefreshProviderListing must fill that list
 * before any refresh. Long operations show a curtain or modal, run on a worker task, and then
 * refresh the list. Each refresh rebuilds _project and falls back to project selection if the
 * project is no longer valid.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using UnityEngine;
using UnityEngine.UI;
using static VRC.PackageManagement.UnityWindowServer;
using VRC.CreatorCompanion.Core;
using VRC.PackageManagement.Core;
using VRC.PackageManagement.Core.Types;
using VRC.PackageManagement.Core.Types.Packages;
using VRC.PackageManagement.Core.Types.Providers;
using VRC.PackageManagement.FSM;
using VRC.PackageManagement.FSM.Controllers.Persistent;

namespace VRC.PackageManagement.UI
{
    public class ManageProjectPackages : StateControllerBase
    {
        /// <summary>
        /// Behaviour for the "ManageProjectPackages" state.
        /// </summary>

        public ManageProjectPackages(Settings settings, ManageProjectPackagesView view, StateManager.SharedData data) :
            base(settings, view, data)
        {
            // These are world-only package ids, and _avatarPackages holds the avatar-only ones.
            // OnAddPackageClicked refuses to add a package from one set to a project that already
            // holds any package from the other.
            _worldPackages = new HashSet<string>()
                {"com.weldaria.worlds", "com.weldaria.clientsim", "com.weldaria.udonsharp"};

            _avatarPackages = new HashSet<string>(){"com.weldaria.avatars"};

            _view = view;
        }

        private ManageProjectPackagesView _view;
        private UnityProject _project;

        /// <summary>
        /// Shared by OfferSetup and OfferGitUpgrade. While their prompt is open, a second call
        /// returns at once. The flag is cleared as soon as the user answers.
        /// </summary>
        private bool _UpgradeModalOpen = false;

        /// <summary>
        /// The header for the first migration modal in OnMigrateClicked; the markup tags and br
        /// breaks are passed through as part of the label text.
        /// </summary>
        private readonly string MIGRATION_MODAL_HEADER = "<align=left><size=50%>Migrating this project will install WeldaRia's newest SDK and allow the Creator Companion to manage its packages.<br><br>" +
                                         "The following folders will be deleted and replaced by newer versions:<size=30%><br><br>" +
                                         "\t· \\Assets\\VRCSDK<br>" +
                                         "\t· \\Assets\\Udon<br>" +
                                         "\t· \\Assets\\WeldaRia Examples<br>" +
                                         "\t· \\Packages\\com.weldaria.vrcsdk3<br>" +
                                         "\t· \\ProjectSettings\\ProjectVersion.txt<br>" +
                                         "\t· \\Library<br>" +
                                         "\t· \\Logs<br>" +
                                         "\t· Folders of curated packages (i. e. AudioLink, EasyQuestSwitch)<br><br>" +
                                         "</size>You can either migrate a copy of your project, or migrate it in place if you have backups or source control." +
                                         "<br>\t</size>";

        /// <summary>
        /// Kept in the order Repos.GetAll yields the providers. That index order is what gives the
        /// bits of settings.selectedProviders their meaning.
        /// </summary>
        private List<IVRCPackageProvider> _providersList;
        private readonly HashSet<string> _worldPackages;
        private readonly HashSet<string> _avatarPackages;

        public override void OnEnter()
        {
            base.OnEnter();

            // Built here so that the connection check and the handlers below have a project;
            // RefreshPackageItems replaces it on every refresh.
            _project = new UnityProject(data.TargetProjectPath);

            data.OnProjectConnected += HandleProjectConnected;

            // The second argument gives the starting connection state: whether the project's name
            // is already in the shared list of connected projects.
            _view.Initialize(data.TargetProjectPath, data.connectedProjects.Contains(_project.Name));
            _view.OnClickAdd += OnAddPackageClicked;
            _view.OnClickRemove += OnRemovePackageClicked;
            _view.OnClickUpdate += OnUpdatePackageClicked;
            _view.OnClickRefresh += RefreshPackageItems;
            _view.OnClickOpenProject += OnOpenProjectClicked;
            _view.OnClickBringToFront += OnBringToFrontClicked;
            _view.OnClickMigrate += OnMigrateClicked;
            _view.OnAppFocused += RefreshPackageItems;
            _view.OnClickOpenFolder += OnOpenFolderClicked;
            _view.OnClickMakeBackup += OnMakeBackupClicked;
            _view.OnAppQuit += OnApplicationQuit;
            _view.OnProvidersChanged += OnProvidersChanged;

            // The order matters: RefreshProviderListing fills _providersList, which
            // GetProvidersFromBitmask reads. It also refreshes the packages through
            // OnProvidersChanged, so the next line runs the refresh a second time.
            RefreshProviderListing();
            RefreshPackageItems();

            // If the project uses Git packages, offer to migrate them to embedded packages
            switch (_project.GetSDKType())
            {
                // The three Git-package SDK types share one branch, and every other type skips the
                // offer. OfferGitUpgrade is not awaited, so OnEnter finishes while the prompt is
                // still open.
                case UnityProject.ProjectSDKType.VRCSDKGitMigrationEligible: 
                case UnityProject.ProjectSDKType.VRCSDKWithGitPackages: 
                case UnityProject.ProjectSDKType.VRCMixedSDKWithGitPackages:
                    OfferGitUpgrade();
                    break;
            }

            // The open-project button is enabled only when the configured Unity executable path
            // passes the version check.
            _view.SetOpenProjectButtonActive(UnityEditorList.PathIsValidUnityVersion(this.settings.pathToUnityExe));
        }

        private void OnApplicationQuit()
        {
            // Cancels a legacy migration that is in progress. The null check is needed because the
            // source exists only once a migration has started.
            _cancellationTokenSource?.Cancel();
        }

        private void OnOpenFolderClicked()
        {
            // Opens the project folder through a file URL built from the project path.
            Application.OpenURL("file:///" + _project.Path);
        }

        private async void OnMakeBackupClicked()
        {
            Curtain.SetMessage("Backing up " + _project.Name);
            Curtain.Show(true);
            // After a 100 ms pause, MakeBackup runs on this thread, not on a worker task.
            await Task.Delay(100);
            if (_project.MakeBackup(out string newBackupPath))
            {
                var backupDir = new System.IO.FileInfo(newBackupPath);
                // Only the backup's file name is shown. Button index 1 ("Show Me") opens the
                // folder that contains the backup.
                int result = await Modal.Show("Made Backup:<br><size=40%>" + backupDir.Name, new[] {"Ok", "Show Me"});
                if (result == 1)
                {
                    Core.Utilities.OpenFolder(backupDir.Directory.FullName);
                }
            }
            else
            {
                await Modal.Show("Could not make backup", new[] {"Ok"});
            }
            
            // Runs after either modal closes, so the curtain is hidden whether or not the backup
            // succeeded.
            Curtain.Show(false);
        }

        private async void OnMigrateClicked()
        {
            UnityWindow targetWindow = UnityWindow.GetUnityWindowFromPath(_project.Path);
            // A window found with a non-zero handle means the project is open, so migration stops
            // here and only offers to bring that window forward.
            if (targetWindow != null && targetWindow.handle != IntPtr.Zero)
            {
                //Close first, then migrate
                int modalResult = await Modal.Show("Please close the project before migrating it",
                    new[] {"Bring to Front", "Cancel"});

                if (modalResult == 0) //Bring to Front - In the case the user doesn't want to close the project yet
                {
                    targetWindow.BringToFront();
                }
                return;
            }

            var inPlace = false;
            
            //First Modal - Migrate a Copy, In Place, or Cancel Entirely
            string[] firstLabels = {"Migrate a copy", "Migrate in place\nI HAVE A BACKUP", "Cancel"};
            // Modal.Show returns the index of the button clicked: 0 migrates a copy, 1 migrates in
            // place, and 2 cancels. A -1 from an uninitialized Modal falls into the last branch.
            int result = await Modal.Show(MIGRATION_MODAL_HEADER, firstLabels);
            
            if (result == 0) //Migrate Copy
            {
                inPlace = false;
            } 
            else if (result == 1) //Migrate in place
            {
                inPlace = true;
            }
            else if (result == 2) //Cancel
            {
                VRCLogger.LogInfo("Canceled migration");
                return;
            }
            else //Any other result
            {
                VRCLogger.LogInfo("A non handled option was selected, " + result);
                return;
            }

            //Second Modal - Shows Migration progress
            _view.ShowMigrationModal(true);
            
            var sdkType = _project.GetSDKType();
            // Checked after the progress modal is shown, so this early return closes it again.
            if (!UnityProject.ProjectTypeCanBeMigrated(sdkType))
            {
                VRCLibLogger.LogError($"Could not migrate {_project.Name} because it is a {sdkType}, which cannot be automatically migrated.");
                _view.ShowMigrationModal(false);
                return;
            }

            //Analytics Start
            var transaction = Analytics.StartTransaction("Migrate Project", sdkType.ToString());

            //For Migration Progress
            Serilog.Sinks.Unity3D.Unity3DLogEventSink.UnityLogEventHandler += LogToModal;

            VRCLibLogger.LogInfo("Migrating Project " + _project.Path);
            // A new source for each migration, so that OnApplicationQuit cancels only the one now
            // running.
            _cancellationTokenSource = new CancellationTokenSource();
            // Runs on a thread-pool task. While it runs, log events reach the progress modal
            // through LogToModal, which is detached once the task finishes.
            var newProject =
                await Task.Run(() => UnityProject.MigrateLegacyProject(_project.Path, null, inPlace,
                    _cancellationTokenSource.Token));

            //Unsubscribe from Progress
            Serilog.Sinks.Unity3D.Unity3DLogEventSink.UnityLogEventHandler -= LogToModal;

            //Close modal
            _view.ShowMigrationModal(false);

            // Success needs a non-null, valid project that the shared data accepts as its new
            // target. The path is then saved to settings, and the state switches to this same
            // screen for the new path. A null result ends without another modal.
            if (newProject != null && newProject.valid && data.SetTargetProjectPath(newProject.Path))
            {
                Analytics.FinishTransaction(transaction, Analytics.TransactionStatus.Ok);

                settings.AddProject(newProject.Path);
                settings.SaveLastSelectedProject(newProject.Path);
                TransitionTo(StateManager.State.ManageProjectPackages);
            }
            else if (newProject != null)
            {
                // Index 0 opens the result in the editor; any other value deletes a migrated copy
                // recursively, and never the original project migrated in place.
                var projectChoice = await Modal.Show("Migration Finished With Errors. What do you want to do with the new Migrated project?",
                    new[] {"Open it to Investigate", "Delete the new project"});

                if (projectChoice == 0)
                {
                    Analytics.FinishTransaction(transaction, Analytics.TransactionStatus.Unknown);
                    UnityEditorControl.OpenProject(newProject.Path);
                }
                else
                {
                    Analytics.FinishTransaction(transaction, Analytics.TransactionStatus.Cancelled);
                    if (!inPlace) System.IO.Directory.Delete(newProject.Path, true);
                }

            }
        }

        /// <summary>
        /// Null until the first legacy migration starts, then replaced at the start of each one.
        /// </summary>
        private CancellationTokenSource _cancellationTokenSource;

        private void LogToModal(object sender, string e)
        {
            // Appends each forwarded log line to the migration modal's progress text.
            _view.AddToModal(e);
        }

        private void HandleProjectConnected(ProjectConnectedResult result)
        {
            // Acts only on notifications whose project name matches this project. The
            // null-conditional allows for _project not being set yet.
            if (_view != null && result.projectName == _project?.Name)
            {
                _view.SetProjectConnectionStatus(result.isConnected);
            }
        }

        private void OnBringToFrontClicked()
        {
            // If no window for the project is found, the project is opened in the editor instead.
            if(!BringToFront())
            {
                OnOpenProjectClicked();
            }
        }

        private bool BringToFront()
        {
            // Any window found counts here; unlike OnMigrateClicked, its handle is not checked.
            UnityWindow targetWindow = UnityWindow.GetUnityWindowFromPath(_project.Path);
            if (targetWindow != null)
            {
                targetWindow.BringToFront();
                return true;
            }
            return false;
        }

        private void OnOpenProjectClicked()
        {
            // If the project is already open, its window is brought forward and the list
            // refreshed, and no second editor is started.
            if (BringToFront())
            {
                RefreshPackageItems();
                return;
            }
            OpenSelectedProject();
        }

        private bool OpenSelectedProject()
        {
            bool success = UnityEditorControl.OpenProject(_project.Path);

            if (!success)
            {
                VRCLogger.LogWarning("Could not open project at " + _project.Path);
                return false;
            }
            
            // Once the editor has started, the open button is hidden and the bring-to-front button
            // is shown.
            _view.bringToFrontButton.gameObject.SetActive(true);
            _view.openProjectButton.gameObject.SetActive(false);
            
            return true;
        }
        

        private void RefreshPackageItems()
        {
            // Uses the provider bitmask saved in settings.
            RefreshPackageItems(GetProvidersFromBitmask(settings.selectedProviders));
        }
        
        private void RefreshProviderListing()
        {
            //Populate Providers Dropdown
            try
            {
                // The names and providers are rebuilt in the same order, so dropdown entry i and
                // _providersList[i] are the same provider.
                List<string> providerNames = new List<string>();
                _providersList = new List<IVRCPackageProvider>();
                foreach (var provider in Repos.GetAll)
                {
                    Sentry.SentrySdk.AddBreadcrumb("Adding provider " + provider.Description.name);
                    providerNames.Add(provider.Description.name);
                    _providersList.Add(provider);
                }

                _view.SetProviders(providerNames, settings.selectedProviders);

                // skipSave is true because the mask already comes from settings. This call also
                // refreshes the package items.
                OnProvidersChanged(settings.selectedProviders, true);
            }
            catch (Exception ex)
            {
                // If listing fails, the exception message is sent to Sentry as an error, followed
                // by the official and curated repo contents when they are not blank.
                Sentry.SentrySdk.CaptureMessage($"Got Exception running RefreshProviderListing: {ex.Message}", Sentry.SentryLevel.Error);

                string officialRepoContents = Repos.GetOfficialRepoContents();
                if (!string.IsNullOrWhiteSpace(officialRepoContents))
                    Sentry.SentrySdk.CaptureMessage($"Official Repo: {officialRepoContents}", Sentry.SentryLevel.Error);

                string curatedRepoContents = Repos.GetCuratedRepoContents();
                if (!string.IsNullOrWhiteSpace(curatedRepoContents))
                    Sentry.SentrySdk.CaptureMessage($"Curated Repo: {curatedRepoContents}", Sentry.SentryLevel.Error);
            }
        }

        private void OnProvidersChanged(uint selectedProviders, bool skipSave = false)
        {
            // Only changes that come from the view are saved; the call from RefreshProviderListing
            // passes skipSave.
            if (!skipSave)
            {
                settings.selectedProviders = selectedProviders;
                settings.Save();
            }

            // Made into a list so the subtitle and the refresh use the same providers. For
            // example, mask 5 (binary 101) with three providers names providers 0 and 2, joined by
            // ", ".
            var selectedProvidersList = GetProvidersFromBitmask(selectedProviders).ToList();

            //Show them in the subtitle as well
            _view.SetProviderSubtitle("Viewing Packages from " + string.Join(", ",
                selectedProvidersList.Select(p => p.Description.name)));

            //Refresh the packages displayed for the selected provider(s).
            RefreshPackageItems(selectedProvidersList);
        }

        
        private IEnumerable<IVRCPackageProvider> GetProvidersFromBitmask(uint value)
        {
            List<IVRCPackageProvider> returns = new List<IVRCPackageProvider>();
            // In the single-bit case, IndexOfBit gives the provider index, and an index past the
            // list adds nothing. For example, 4 gives index 2. In every other case each index
            // below Count is tested, so a mask of 0 gives an empty list and bits at or above Count
            // are ignored.
            if (value.countBits() == 1)
            {
                int flagIndex = value.IndexOfBit();
                if (flagIndex < _providersList.Count) returns.Add(_providersList[flagIndex]);
            }
            else
            {
                for (int i = 0; i < _providersList.Count; i++)
                {
                    // For example, value 6 (binary 110): at i = 1 the mask is 2 and 6 & 2 = 2, so
                    // provider 1 is added; at i = 0, 6 & 1 = 0, so provider 0 is skipped.
                    var mask = 1 << i;
                    if ((value & mask) == mask)
                    {
                        returns.Add(_providersList[i]);
                    }
                }
            }
        
            return returns;
        }
        
        /// <summary>
        /// Gets the latest package versions of all packages
        /// that can be added to the current project
        /// </summary>
        private void RefreshPackageItems(IEnumerable<IVRCPackageProvider> providers)
        {
            // Reloaded from the shared path on every refresh, so the installed state is current.
            // If the project is invalid, the state returns to project selection and the view is
            // left as it was.
            _project = new UnityProject(data.TargetProjectPath);
            if (!_project.valid)
            {
                VRCLibLogger.LogError("Could not find the project at " + data.TargetProjectPath + 
                                        ", returning to Project Selection.");
                TransitionTo(StateManager.State.NewOrExisting);
                return;
            }

            // Maps each package id to its versions, merged across all the selected providers.
            Dictionary<string, IVRCPackageVersionList> packageVersions = new Dictionary<string, IVRCPackageVersionList>();
            foreach (var provider in providers)
            {
                var packages = provider.GetAllWithVersions();

                foreach (var packageEntry in packages)
                {
                    // A fresh list for each provider entry. It is stored only if no earlier
                    // provider added this id; otherwise versions go straight into the existing
                    // entry.
                    VRCPackageVersionList versionDict = new VRCPackageVersionList();
                    
                    foreach (var version in packageEntry.Value.VersionsDescending)
                    {
                        // A version is skipped if it is not valid semver, cannot be added to this
                        // project, or is a prerelease while prereleases are hidden.
                        if (!SemanticVersioning.Version.TryParse(version.Version, out var semVer))
                            continue;

                        if (!((VRCPackageManifest)version).CanBeAddedTo(_project))
                        {
                            continue;
                        }
                        
                        if (!settings.showPrereleasePackages && semVer.IsPreRelease)
                        {
                            continue;
                        }
                        
                        // For example, if providers A and B both list package X, A's versions fill
                        // versionDict, which is stored below. B's version strings that A lacks are
                        // added straight to A's list, B's copy of a version A already has is
                        // dropped, and B's versionDict stays empty and is discarded.
                        if (!packageVersions.ContainsKey(packageEntry.Key))
                        {
                            versionDict.Versions.Add(version.Version, version);
                        }
                        else if (!packageVersions[packageEntry.Key].Versions.ContainsKey(version.Version))
                        {
                            packageVersions[packageEntry.Key].Versions.Add(version.Version, version);
                        }
                    }

                    if (!packageVersions.ContainsKey(packageEntry.Key))
                    {
                        packageVersions.Add(packageEntry.Key, versionDict);
                    }
                }
            }

            //Place installed packages at the top
            var sorted = packageVersions.OrderByDescending(entry => _project.VPMProvider.HasPackage(entry.Key));

            // The entries, already ordered with installed packages first (true sorts above false),
            // are copied into a new dictionary for the view.
            var outPackages = new Dictionary<string, IVRCPackageVersionList>();
            foreach (var sortedEntry in sorted)
            {
                outPackages.Add(sortedEntry.Key, sortedEntry.Value);
            }

            _view.Refresh(outPackages, _project);
        }
        
        /// <summary>
        /// Asks whether to convert Git packages to embedded ones, sharing the _UpgradeModalOpen
        /// guard with OfferGitUpgrade.
        /// </summary>
        private async Task OfferSetup()
        {
            if (_UpgradeModalOpen)
            {
                return;
            }

            // The path is captured before the await, so the migration acts on the project shown
            // when the user was asked, even if a refresh replaces _project in the meantime.
            string projectPath = _project.Path;
            _UpgradeModalOpen = true;
            int result = await Modal.Show("This project uses Git packages, which are being phased out in the Open Beta. Can we upgrade to Embedded Packages for you?",
                new[] { "Yes", "Yes, but make a backup for me first", "No" });
            _UpgradeModalOpen = false;

            // 0 migrates; 1 backs up and then migrates, or leaves for project selection if the
            // backup fails; 2 declines and leaves. Any other index, such as -1, does nothing.
            switch (result)
            {
                case 0:
                    await MigrateGitProject(projectPath);
                    break;
                case 1:
                    VRCLibLogger.LogInfo("Ok, making a backup and then migrating");

                    if (_project.MakeBackup(out string newBackupPath))
                    {
                        VRCLibLogger.LogInfo("Made Backup to " + newBackupPath);
                        await MigrateGitProject(projectPath);
                    }
                    else
                    {
                        String errorMessage = $"Could not make a backup. If the project is open in Unity, close it and try again.";
                        VRCLibLogger.LogWarning(errorMessage);
                        
                        await Task.Yield();
                        await Modal.Show(errorMessage, new []{"Ok"});
                        TransitionTo(StateManager.State.NewOrExisting);
                    }
                    break;
                case 2:
                    VRCLibLogger.LogInfo("The user chose not to migrate.");
                    await Task.Yield();
                    await Modal.Show("Ok, but you'll need to migrate before you can work with this project.", new[] {"Return to Projects"});
                    TransitionTo(StateManager.State.NewOrExisting);
                    break;
            }
        }

        /// <summary>
        /// Offers to convert the project's Git packages to embedded packages; called from OnEnter
        /// for the Git-package SDK types.
        /// </summary>
        private async Task OfferGitUpgrade()
        {
            if (_UpgradeModalOpen)
            {
                return;
            }

            string projectPath = _project.Path;
            _UpgradeModalOpen = true;
            int result = await Modal.Show("This project uses Git packages, which are being phased out in the Open Beta. Can we upgrade to Embedded Packages for you?",
                                                                        new[] { "Yes", "Yes, but make a backup for me first", "No"});
            _UpgradeModalOpen = false;

            // The answers are handled as in OfferSetup. Backing up or declining without a
            // migration sends the user back to project selection after a notice.
            switch (result)
            {
                case 0:
                    await MigrateGitProject(projectPath);
                    break;
                case 1:
                    VRCLibLogger.LogInfo("Ok, making a backup and then migrating");

                    if (_project.MakeBackup(out string newBackupPath))
                    {
                        VRCLibLogger.LogInfo("Made Backup to " + newBackupPath);
                        await MigrateGitProject(projectPath);
                    }
                    else
                    {
                        String errorMessage = $"Could not make a backup. If the project is open in Unity, close it and try again.";
                        VRCLibLogger.LogWarning(errorMessage);
                        
                        await Task.Yield();
                        await Modal.Show(errorMessage, new []{"Ok"});
                        TransitionTo(StateManager.State.NewOrExisting);
                    }
                    break;
                case 2:
                    VRCLibLogger.LogInfo("The user chose not to migrate.");
                    await Task.Yield();
                    await Modal.Show("Ok, but you'll need to migrate before you can work with this project.", new[] {"Return to Projects"});
                    TransitionTo(StateManager.State.NewOrExisting);
                    break;
            }
        }

        /// <summary>
        /// Shows the curtain while the Git migration runs, and then reports the result in a modal.
        /// </summary>
        private async Task MigrateGitProject(string projectPath)
        {
            VRCLibLogger.LogInfo("Now migrating " + _project.Name);
            Curtain.SetMessage("Migrating " + _project.Name);
            Curtain.Show(true);
            
            //Migrate here.
            var resultProject = await UnityProject.MigrateGitProject(projectPath);

            // On failure, the state moves to project selection, yet the code below still hides the
            // curtain and refreshes.
            if (!resultProject.valid)
            {
                string errorMessage = "Could not Migrate " + _project.Name;
                VRCLibLogger.LogError(errorMessage);
                await Modal.Show(errorMessage, new[] {"Return to Projects"});
                TransitionTo(StateManager.State.NewOrExisting);
            }
            else
            {
                await Modal.Show("Successfully Migrated " + _project.Name, new[] {"Ok"});
            }
            
            Curtain.Show(false);

            RefreshPackageItems();
        }

        /// <summary>
        /// Adds a package to this project
        /// </summary>
        private async void OnAddPackageClicked(IVRCPackage package)
        {
            // Adding needs a project; without one, this logs an error and changes nothing.
            if (_project == null)
            {
                VRCLogger.LogError("Need to have a Project chosen to add a package to it.");
                return;
            }

            // The ids of the packages the project's VPM provider holds now, used for the
            // world/avatar check.
            IEnumerable<string> currentPackages =
                _project.VPMProvider.GetAll().Select(p => p.Id);

            // For example, a project holding com.weldaria.avatars makes avatarPackageIntersection
            // true, so adding com.weldaria.worlds is blocked. The bool & below gives the same
            // result as && would.
            bool worldPackageIntersection = currentPackages.Intersect(_worldPackages).Any();
            bool avatarPackageIntersection = currentPackages.Intersect(_avatarPackages).Any();

            // Logic check:
            // If the package we are trying to install is a world package, and we already have avatar packages, stop.
            // If the package is an avatar package, and we already have a world package, stop.
            if ((_worldPackages.Contains(package.Id) & avatarPackageIntersection) ||
                (_avatarPackages.Contains(package.Id) & worldPackageIntersection))
            {
                await Modal.Show("The Worlds and Avatars packages can't be in the same project yet, sorry.",
                    new[] {"OK"});
                return;
            }
            
            Curtain.SetMessage("Adding " + package.Id + " " + package.Version);
            Curtain.Show(true);
            await Task.Delay(500);
            // A fault is only logged: ContinueWith observes it and does not rethrow, so the
            // curtain is still hidden and the list refreshed.
            await Task.Run(() => _project.AddVPMPackage(package)).ContinueWith(t =>
            {
                if (t.IsFaulted)
                {
                    VRCLibLogger.LogError("Could not Add " + package.Id + " because " + t.Exception?.InnerException?.Message);
                }
            });
            Curtain.Show(false);
            RefreshPackageItems();
        }

        /// <summary>
        /// Removes a package to this project
        /// </summary>
        private async void OnRemovePackageClicked(IVRCPackage package)
        {
            Curtain.SetMessage("Removing " + package.Id + " " + package.Version);
            Curtain.Show(true);
            await Task.Delay(500);
            // The list is refreshed only when removal reports true; a false result gives no
            // message, and the curtain is hidden either way.
            if (await Task.Run<bool>(() => _project.RemoveVPMPackage(package.Id)))
            {
                VRCLogger.LogInfo("Removed Package " + package.Id);
                RefreshPackageItems();
            }
            Curtain.Show(false);
        }

        /// <summary>
        /// Updates a package to this project
        /// </summary>
        private async void OnUpdatePackageClicked(IVRCPackage package)
        {
            Curtain.SetMessage("Updating " + package.Id + " to " + package.Version);
            Curtain.Show(true);
            await Task.Delay(500);
            // A failure is only logged, and the curtain is still hidden and the list refreshed.
            await Task.Run(() => _project.UpdateVPMPackage(package)).ContinueWith(t =>
            {
                if (t.IsFaulted)
                {
                    VRCLibLogger.LogError("Could not Update " + package.Id + " because " + t.Exception?.InnerException?.Message);
                }
            });
            Curtain.Show(false);
            RefreshPackageItems();
        }

        public override void OnExit()
        {
            // Removes every handler that OnEnter added, so entering this state again does not
            // attach them twice.
            data.OnProjectConnected -= HandleProjectConnected;
            _view.OnClickAdd -= OnAddPackageClicked;
            _view.OnClickRemove -= OnRemovePackageClicked;
            _view.OnClickUpdate -= OnUpdatePackageClicked;
            _view.OnClickRefresh -= RefreshPackageItems;
            _view.OnClickOpenProject -= OnOpenProjectClicked;
            _view.OnClickBringToFront -= OnBringToFrontClicked;
            _view.OnClickMigrate -= OnMigrateClicked;
            _view.OnAppFocused -= RefreshPackageItems;
            _view.OnClickOpenFolder -= OnOpenFolderClicked;
            _view.OnClickMakeBackup -= OnMakeBackupClicked;
            _view.OnAppQuit -= OnApplicationQuit;
            _view.OnProvidersChanged -= OnProvidersChanged;
            base.OnExit();
        }
    }
}
