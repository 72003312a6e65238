/*
 * Lets the user point to a Unity editor executable and shows install progress in a modal. Paths
 * from the dropdown, the text field and the file picker all pass through UpdatePathIfValid, which
 * raises OnPathUpdated only for an existing file named Unity.exe. The install, refresh and restart
 * buttons only raise events for a listener to handle. Button listeners exist only while the
 * component is enabled. Install output enters through AddToModal and is dispatched to
 * AddOnMainThread, which keeps a rolling window of the latest lines.
 */
using System;
using System.Collections.Generic;
using System.IO;
using TMPro;
using UnityEngine;
using UnityEngine.UI;
using VRC.CreatorCompanion.Core;
using VRC.Core;
using VRC.PackageManagement.FSM;
using SFB;

namespace VRC.PackageManagement.UI
{
    public class RequirementsView : StateViewBase
    {
        public GameObject unityChooseSection;
        public InputField unityPathField;
        public Button unityPathUpdateButton;
        public Button unityPathBrowseButton;
        public Dropdown unityPathDropdown;
        public GameObject unityInstallSection;
        public Button buttonInstallUnity;
        public Text buttonInstallUnityText;
        public Button buttonRefreshUnity;
        public Button buttonRestartAsAdmin;
        public Text unityInstallHeader;
        public GameObject modalWindow;
        public Text modalText;
        public Text modalHeader;

        /// <summary>
        /// Visible install output, oldest first; it is created only when the modal opens from
        /// hidden, so ShowInstallModal must run before any AddToModal.
        /// </summary>
        private List<string> _modalLines;
        private int _maxModalLines = 18;
        
        public event Action<string> OnPathUpdated;
        public event Action OnInstallUnityPressed;
        public event Action OnRefreshPressed;
        public event Action OnRestartAsAdminPressed;
        
        /// <summary>
        /// Start runs after the first OnEnable, so the initial Refresh can already raise
        /// OnPathUpdated; subscribers must attach before the first frame.
        /// </summary>
        void Start()
        {
            Refresh();
        }

        /// <summary>
        /// Listeners are attached on every enable and removed in OnDisable, so toggling the object
        /// never stacks duplicate handlers.
        /// </summary>
        private void OnEnable()
        {
            unityPathUpdateButton.onClick.AddListener(OnUpdateClicked);
            unityPathBrowseButton.onClick.AddListener(OnBrowseClicked);
            unityPathDropdown.onValueChanged.AddListener(OnDropdownChanged);
            buttonInstallUnity.onClick.AddListener(() => { OnInstallUnityPressed?.Invoke(); });
            buttonRefreshUnity.onClick.AddListener(() => { OnRefreshPressed?.Invoke(); });
            buttonRestartAsAdmin.onClick.AddListener(() => { OnRestartAsAdminPressed?.Invoke(); });
        }

        /// <summary>
        /// Rebuilds the dropdown from the editors UnityEditorList reports, keeping only accepted
        /// versions, then relabels the install button by whether Hub is installed.
        /// </summary>
        public void Refresh()
        {
            IReadOnlyCollection<string> unityPaths = UnityEditorList.GetAll();
            
            // Refresh list of options
            unityPathDropdown.options = new List<Dropdown.OptionData>();
            foreach (string editor in unityPaths)
            {
                if (!UnityEditorList.PathIsValidUnityVersion(editor)) continue;
                unityPathDropdown.options.Add(new Dropdown.OptionData(editor));
            }
            if (unityPathDropdown.options.Count > 0)
            {
                // The first entry is checked directly, so OnPathUpdated may fire although the
                // dropdown's value never changed; with no valid editors nothing is raised.
                OnDropdownChanged(0);
            }

            buttonInstallUnityText.text = UnityEditorList.HubIsInstalled()
                ? "Install Best Unity Editor"
                : "Install Hub and Unity";
        }

        public void ShowUnityChoose(bool value)
        {
            unityChooseSection.SetActive(value);
        }       
        public void ShowUnityInstall(bool value)
        {
            unityInstallSection.SetActive(value);
        }     
        public void ShowRestartAsAdmin(bool value)
        {
            buttonRestartAsAdmin.gameObject.SetActive(value);
        }
        
        public void SetTargetUnityVersion(string value)
        {
            // Replaces the {VERSION} placeholder in the current text; once replaced it is gone, so
            // later calls leave the header unchanged.
            unityInstallHeader.text = unityInstallHeader.text.Replace("{VERSION}", value);
        }

        private void OnDisable()
        {
            unityPathUpdateButton.onClick.RemoveAllListeners();
            unityPathBrowseButton.onClick.RemoveAllListeners();
            unityPathDropdown.onValueChanged.RemoveAllListeners();
            buttonInstallUnity.onClick.RemoveAllListeners();
            buttonRefreshUnity.onClick.RemoveAllListeners();
            buttonRestartAsAdmin.onClick.RemoveAllListeners();
        }

        public void ShowInstallModal(bool value)
        {
            modalHeader.text = "Installing...";
            // The buffer resets only when the window is currently hidden, so calling this while it
            // is open keeps earlier output; the header resets either way.
            if (!modalWindow.activeSelf)
            {
                _modalLines = new List<string>();
            }
            modalWindow.SetActive(value);
        }
        
        public void AddToModal(string message)
        {
            // Run this function on the main thread to prevent issues
            UpdateDelegator.Dispatch(()=> AddOnMainThread(message));
        } 
        
        private void AddOnMainThread(string message)
        {
            // If the message starts with "\x1b[1A\x1b[0J" (the escape characters to move up one line and clear everything down) remove as many lines as we need
            if (message.StartsWith("\x1b[3A\x1b[0J"))
            {
                // Each clear prefix is eight characters, two four-character escape sequences, so
                // Substring(8) keeps only the text that replaces the removed lines.
                message = message.Substring(8);
                // Drops the last three stored lines so the new message takes their place, as a
                // terminal would redraw them.
                _modalLines.RemoveRange(_modalLines.Count - 3, 3);
            }
            else if (message.StartsWith("\x1b[2A\x1b[0J"))
            {
                message = message.Substring(8);
                _modalLines.RemoveRange(_modalLines.Count - 2, 2);
            }
            else if (message.StartsWith("\x1b[1A\x1b[0J"))
            {
                message = message.Substring(8);
                _modalLines.RemoveRange(_modalLines.Count - 1, 1);
            }

            // Add the new message
            _modalLines.Add(message);
            
            // Remove tail clipped by Unity
            if (_modalLines.Count > _maxModalLines)
            {
                // Trims from the front so the newest lines stay: with 18 allowed and 20 stored,
                // the two oldest are removed.
                _modalLines.RemoveRange(0, _modalLines.Count - _maxModalLines);
            }
            
            // Update
            modalText.text = String.Join(Environment.NewLine, _modalLines);
        }

        private void OnDropdownChanged(int newValue)
        {
            // The option text is used as the path, so every dropdown entry must be a full editor
            // path.
            UpdatePathIfValid(unityPathDropdown.options[newValue].text);
        }

        private void OnUpdateClicked()
        {
            UpdatePathIfValid(unityPathField.text);
        }

        private void OnBrowseClicked()
        {
            // Single-file picker starting in Program Files and filtered to .exe; an empty result
            // is ignored.
            string[] paths = StandaloneFileBrowser.OpenFilePanel("Find Unity Editor", Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles), "exe", false);
            if (paths.Length > 0)
            {
                UpdatePathIfValid(paths[0]);
            }
        }
        
        private void UpdatePathIfValid(string path)
        {
            if (IsPathValidUnityExe(path))
            {
                OnPathUpdated?.Invoke(path);
            }
            else
            {
                VRCLogger.LogWarning($"The path {path} does not point to a valid Unity.exe");
            }
        }

        /// <summary>
        /// True only for an existing file named Unity.exe in any letter case; a path ending in
        /// unity.EXE passes, while a folder fails.
        /// </summary>
        public static bool IsPathValidUnityExe(string path)
        {
            return File.Exists(path) && string.Compare(Path.GetFileName(path), "Unity.exe", StringComparison.CurrentCultureIgnoreCase) == 0;
        }
    }
}
