/*
 * Lets the user manage the Unity editor choice, local package folders, backup location, window
 * size, the PII setting and shortcuts to app folders, writing each change to the shared Settings
 * object and saving at once. Refresh(Settings) must run before the user acts, since every handler
 * reads _settings and it also wires the PII toggle. OnShow attaches the other listeners and OnHide
 * removes all of them. Picking an editor flows through SetUnityPath, which saves, rebuilds the
 * dropdown through RefreshEditors and then raises OnEditorPathUpdated.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using TMPro;
using UnityEngine;
using UnityEngine.UI;
using SFB;
using VRC.CreatorCompanion.Core;
using VRC.PackageManagement.Core;
using VRC.PackageManagement.FSM;
using Utilities = VRC.PackageManagement.Core.Utilities;

namespace VRC.PackageManagement.UI
{
    public class SettingsView : StateViewBase
    {
        // Runtime references
        private Settings _settings;

        // Serialized fields
        [SerializeField]
        Dropdown _unityEditorsDropdown;
        [SerializeField]
        Button _refreshEditorsButton;
        [SerializeField]
        Button _browseForEditorButton;
        [SerializeField]
        Button _settingsButton;
        [SerializeField]
        Button _logsButton;
        [SerializeField]
        Button _templatesButton;
        [SerializeField]
        Toggle _piiToggle;
        [SerializeField]
        Button _addLocalPackageFolderButton;
        [SerializeField]
        RectTransform _localPackageListContainer;
        [SerializeField]
        GameObject _localPackageItemPrefab;
        [SerializeField] 
        Button _windowSizeButton0;
        [SerializeField] 
        Button _windowSizeButton1;
        [SerializeField] 
        Button _windowSizeButton2;
        [SerializeField] 
        Button _windowSizeButton3;
        [SerializeField] 
        Button _backupLocationButton;
        [SerializeField] 
        Text _backupLocationText;

        // Events
        public Action<string> OnEditorPathUpdated;
        
        /// <summary>
        /// Every listener added here is removed in OnHide; the PII toggle is wired in Refresh
        /// instead.
        /// </summary>
        protected override void OnShow()
        {
            _unityEditorsDropdown.onValueChanged.AddListener(OnUnityEditorSelected);
            _refreshEditorsButton.onClick.AddListener(() => RefreshEditors());
            _browseForEditorButton.onClick.AddListener(ShowFindUnityPicker);
            _settingsButton.onClick.AddListener(() => OpenFileLocation(Settings.DefaultPath));
            // Opens the folder holding the log file rather than the file itself.
            _logsButton.onClick.AddListener(() => OpenFileLocation(Directory.GetParent(VRCLogger.LogPath)?.FullName));
            _templatesButton.onClick.AddListener(() => OpenFileLocation(Core.Templates.UserTemplatePath));
            _addLocalPackageFolderButton.onClick.AddListener(ShowAddLocalPackagePicker);
            _backupLocationButton.onClick.AddListener(SetBackupLocation);
            // Each button passes its own fixed index, 0 to 3, which becomes the stored window
            // size.
            _windowSizeButton0.onClick.AddListener(() => OnWindowSizeSelected(0));
            _windowSizeButton1.onClick.AddListener(() => OnWindowSizeSelected(1));
            _windowSizeButton2.onClick.AddListener(() => OnWindowSizeSelected(2));
            _windowSizeButton3.onClick.AddListener(() => OnWindowSizeSelected(3));
        }

        private void SetBackupLocation()
        {
            var paths = StandaloneFileBrowser.OpenFolderPanel("Select Backup Folder", _settings.projectBackupPath, false);
            // Only a single selected folder is accepted; an empty result leaves the setting
            // untouched.
            if (paths.Length == 1) {
                _settings.projectBackupPath = paths[0];
                _settings.Save();
                RefreshBackupLocationFromSettings();
            }
        }

        private void RefreshBackupLocationFromSettings()
        {
            _backupLocationText.text = _settings.projectBackupPath;
        }

        private void ShowAddLocalPackagePicker()
        {
            string[] paths = StandaloneFileBrowser.OpenFolderPanel("Select Package Folder", _settings.defaultProjectPath, false);
            if (paths.Length > 0)
            {
                var packagePath = paths[0];
                // A folder that is itself a package is added directly and the subfolder scan is
                // skipped.
                if (Core.Utilities.FolderIsVPMPackage(packagePath))
                {
                    AddPackage(packagePath);
                    return;
                }
                
                VRCLibLogger.LogWarning($"Directory {packagePath} does not appear to be a valid package, checking subfolders.");
                // Only immediate subfolders are checked: picking a folder holding package A and
                // plain folder B adds A and logs a warning for B.
                var subDirs = new DirectoryInfo(packagePath).GetDirectories();
                if(subDirs.Length != 0)
                {
                    //we want to check subfolders for packages
                    foreach(DirectoryInfo subDir in subDirs)
                    {
                        if(Core.Utilities.FolderIsVPMPackage(subDir.FullName))
                        {
                            AddPackage(subDir.FullName);
                        }
                        else
                        {
                            VRCLibLogger.LogWarning($"Directory {subDir.FullName} does not appear to be a valid package");
                        }
                    }
                }
            }
        }

        private void AddPackage(string path)
        {
            // The list is rebuilt only when Settings accepts the path; a refusal only logs a
            // warning.
            if (_settings.AddLocalPackage(path))
            {
                RefreshLocalPackageList();
            }
            else
            {
                VRCLibLogger.LogWarning($"Could not add package from {path}");
            }
        }

        private void ShowFindUnityPicker()
        {
            string[] paths = StandaloneFileBrowser.OpenFilePanel("Find Unity Editor", Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles), "exe", false);
            if (paths.Length > 0)
            {
                var path = paths[0];
                // This is the allowed-version check, not just a file-name match; a rejected path
                // gets the sorted allowed versions in the warning.
                if (UnityEditorList.PathIsValidUnityVersion(path))
                {
                    SetUnityPath(path);
                }
                else
                {
                    var allowedVersions = string.Join(", ", Settings.AllowedUnityVersions.OrderBy(s => s));
                    VRCLibLogger.LogWarning($"Sorry, the Editor at {path} is not one of the allowed versions: {allowedVersions}");
                }
            }
        }

        private void SetUnityPath(string path)
        {
            // Saved before RefreshEditors, which reads pathToUnityExe to decide what to add and
            // select; OnEditorPathUpdated listeners then see the saved value.
            _settings.pathToUnityExe = path;
            _settings.Save();
            VRCLibLogger.LogInfo($"Updated preferred Unity path to {_settings.pathToUnityExe}");
            RefreshEditors();
            OnEditorPathUpdated?.Invoke(path);
        }

        private void OnUnityEditorSelected(int index)
        {
            // Rejects an index past the current options, which would otherwise throw on the lookup
            // below.
            if (_unityEditorsDropdown.options.Count <= index)
            {
                VRCLibLogger.LogError($"The Unity Editor with the index {index} was selected, but the dropdown doesn't have that one.");
                return;
            }
            string selectedPath = _unityEditorsDropdown.options[index].text;
            SetUnityPath(selectedPath);
        }

        private void OnWindowSizeSelected(int index)
        {
            _settings.windowSize = index;
            _settings.Save();
            Utilities.ApplyWindowSize();
            VRCLibLogger.LogInfo($"Updated preferred Window size to {Utilities.GetWindowSize()}");
        }

        private void OpenFileLocation(string path)
        {
            // When Utilities.IsPathDirectory accepts the path and no directory exists there, it is
            // created first so the opened location is present.
            if (Utilities.IsPathDirectory(path) && !Directory.Exists(path)) {
                Directory.CreateDirectory(path);
                VRCLibLogger.LogInfo($"Created empty directory at {path}");
            }
            Application.OpenURL("file:///" + path);
        }
        
        private void OnPiiToggled(bool value)
        {
            // Saved immediately, then the user is asked to restart, as the prompt says the setting
            // needs one.
            _settings.allowPii = value;
            _settings.Save();
            ShowRestartApplication();
        }
        
        /// <summary>
        /// Async void, so the caller returns at once and the answer is handled when the modal
        /// resolves; only index 0, Restart now, acts.
        /// </summary>
        async void ShowRestartApplication()
        {
            string[] buttons = new[]
            {
                "Restart now",
                "Later"
            };
            if (await FSM.Controllers.Persistent.Modal.Show($"This setting requires a restart to be applied", buttons) == 0)
            {
                // User selected restart now
                Process.Start(Application.dataPath.Replace("_Data", ".exe"));
                // Unity's data folder sits beside the executable as <name>_Data next to
                // <name>.exe, so the suffix swap above starts the same program before this
                // instance quits.
                Application.Quit();
            }
        }

        /// <summary>
        /// The toggle's listener is attached only after isOn is set, so loading the saved value
        /// does not trigger the restart prompt.
        /// </summary>
        public void Refresh(Settings settings)
        {
            _settings = settings;
            RefreshEditors();
            RefreshLocalPackageList();
            RefreshBackupLocationFromSettings();
            _piiToggle.isOn = _settings.allowPii;
            _piiToggle.onValueChanged.AddListener(OnPiiToggled);
        }

        private void RefreshEditors(bool forceFullRefresh = false)
        {
            // Checked up front so a manually chosen editor outside the stored list still counts.
            bool isCurrentEditorValid = UnityEditorList.PathIsValidUnityVersion(_settings.pathToUnityExe);

            // Get a list of valid Editors
            var validEditors = _settings.unityEditors.Where(path => UnityEditorList.PathIsValidUnityVersion(path)).ToList();
            
            if (validEditors.Count == 0)
            {
                // User needs to rescan paths
                validEditors = UnityEditorList.GetAll().Where(path => UnityEditorList.PathIsValidUnityVersion(path)).ToList();

                // With no editors found and no valid current path, the first call retries once as
                // RefreshEditors(true), which repeats the scan and then only logs; either way the
                // dropdown and settings stay unchanged.
                if (!isCurrentEditorValid && validEditors.Count == 0)
                {
                    if (forceFullRefresh)
                    {
                        VRCLibLogger.Log.Warning("Could not find any Unity Editors. You'll need to install one before you can use the VCC");
                    }
                    else
                    {
                        RefreshEditors(true);
                    }
                    return;
                }
            }

            if (isCurrentEditorValid && !validEditors.Contains(_settings.pathToUnityExe))
            {
                // The user has manually selected a Unity version, add that to the dropdown
                validEditors.Add(_settings.pathToUnityExe);
            }
            
            // Sorted by whole path text and reversed into descending order; the pruned list is
            // saved back so invalid paths leave the settings.
            validEditors.Sort(); // Sort editors       
            validEditors.Reverse(); // Show newest version at the top
            _settings.unityEditors = validEditors;
            _settings.Save();
            
            // Add found editors to dropdown
            _unityEditorsDropdown.options = new List<Dropdown.OptionData>();
            // editorIndex is a position in validEditors, which matches the dropdown position only
            // while the recheck below skips no entry.
            int editorIndex = -1;
            for (int index = 0; index < validEditors.Count(); index++)
            {
                string editor = validEditors[index];
                if (!UnityEditorList.PathIsValidUnityVersion(editor)) continue;
                _unityEditorsDropdown.options.Add(new Dropdown.OptionData(editor));

                if (!string.IsNullOrWhiteSpace(_settings.pathToUnityExe) && // This check avoids a messy exception
                    string.Compare(_settings.pathToUnityExe, editor, StringComparison.CurrentCultureIgnoreCase) == 0)
                {
                    editorIndex = index;
                }
            }

            // Select the current path as chosen one (if it exists)
            if (editorIndex > -1)
            {
                // Selecting without notify keeps onValueChanged from calling SetUnityPath, which
                // would call RefreshEditors again.
                _unityEditorsDropdown.SetValueWithoutNotify(editorIndex);
                _unityEditorsDropdown.RefreshShownValue();
            }
            else
            {
                // This is probably first launch and we're going to try to select the first valid Unity
                VRCLibLogger.LogWarning("No Editor selected, selecting the first item instead.");
                _unityEditorsDropdown.value = 0;
                _unityEditorsDropdown.RefreshShownValue();
                // Trace: no saved path matches, so entry 0 goes to SetUnityPath, which saves it
                // and calls RefreshEditors; that call finds the path and takes the branch above,
                // ending the recursion.
                OnUnityEditorSelected(0);
            }
        }
        
        private void RefreshLocalPackageList()
        {
            // The whole list is rebuilt each time rather than patching single rows.
            ClearLocalPackageList();
            
            // Remove non-existent folders from the local package path array
            _settings.RemoveInvalidPackages();
            
            // Each lambda captures its own folder, since a foreach variable is fresh on every
            // pass, so every row opens or removes its own path.
            foreach (string folder in _settings.userPackageFolders)
            {
                Transform newItem = Instantiate(_localPackageItemPrefab, _localPackageListContainer).transform;
                LocalPackageFolderItem folderObject = newItem.GetComponent<LocalPackageFolderItem>();
                DirectoryInfo folderInfo = new DirectoryInfo(folder);
                string currentFolderString = folderInfo.Name;
                // A folder such as D:\Packages\MyTool is labelled MyTool (D:\Packages).
                folderObject.packageButtonLabel.text = $"{currentFolderString} ({folderInfo.Parent?.FullName})";
                folderObject.selectPackageButton.onClick.AddListener(() =>
                {
                    OpenFileLocation(folder);
                });
                folderObject.removePackageButton.onClick.AddListener(() =>
                {
                    OnRemovePackageClicked(folder);
                });
            }
        }
        
        private void OnRemovePackageClicked(string folder)
        {
            // Rebuilt only when Settings reports a removal; the rebuild destroys the clicked row,
            // whose listeners LocalPackageFolderItem.OnDestroy drops.
            if (_settings.RemoveLocalPackage(folder))
            {
                RefreshLocalPackageList();
            }
        }
        
        private void ClearLocalPackageList()
        {
            // Any new buttons we create will be added at the top, so just destroy everything listed
            foreach(Transform child in _localPackageListContainer.transform) {
                // Destroy is deferred to the end of the frame, so the child enumeration is not
                // disturbed and rows instantiated right after this loop are not among the
                // destroyed.
                Destroy(child.gameObject);
            }
        }

        protected override void OnHide()
        {
            // Clears every listener, including the toggle's from Refresh, so after a later OnShow
            // the toggle stays unwired until Refresh runs again.
            _unityEditorsDropdown.onValueChanged.RemoveAllListeners();
            _refreshEditorsButton.onClick.RemoveAllListeners();
            _browseForEditorButton.onClick.RemoveAllListeners();
            _settingsButton.onClick.RemoveAllListeners();
            _logsButton.onClick.RemoveAllListeners();
            _templatesButton.onClick.RemoveAllListeners();
            _addLocalPackageFolderButton.onClick.RemoveAllListeners();
            _backupLocationButton.onClick.RemoveAllListeners();
            _windowSizeButton0.onClick.RemoveAllListeners();
            _windowSizeButton1.onClick.RemoveAllListeners();
            _windowSizeButton2.onClick.RemoveAllListeners();
            _windowSizeButton3.onClick.RemoveAllListeners();
            _piiToggle.onValueChanged.RemoveAllListeners();
        }
    }
}
