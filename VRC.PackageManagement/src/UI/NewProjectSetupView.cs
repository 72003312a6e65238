using System;
using System.Collections.Generic;
using System.IO;
using UnityEngine;
using UnityEngine.UI;
using SFB;
using VRC.PackageManagement.Core;
using VRC.PackageManagement.FSM;

namespace VRC.PackageManagement.UI
{
    /// <summary>
    /// View for naming a new project and choosing its parent folder; raises OnMakeNewProject with
    /// the combined path once that path is free.
    /// </summary>
    public class NewProjectSetupView : StateViewBase
    {
        public InputField projectNameField;
        public InputField projectFolderField;
        public Text projectPathText;
        public Text projectTemplateText;
        public Button chooseFolderButton;
        public Button makeProjectButton;

        private string _newProjectPath;
        private Settings _settings;
        /// <summary>
        /// Characters accepted in a project name besides letters and digits; everything else is
        /// rejected by OnValidateInput.
        /// </summary>
        private readonly HashSet<char> _allowedSymbols = new()
        {
            '_', '-', ' ', '.'
        };

        public event Action<string> OnMakeNewProject; 
        
        /// <summary>
        /// Each listener added here is removed in OnHide, so showing the view again does not stack
        /// duplicate handlers.
        /// </summary>
        protected override void OnShow()
        {
            chooseFolderButton.onClick.AddListener(ShowProjectFolderPicker);
            projectNameField.onValidateInput += OnValidateInput;
            // The path is built from the folder field, which the folder picker also fills.
            projectFolderField.onEndEdit.AddListener(value =>
            {
                RefreshFullProjectPath();
            });
            projectNameField.onEndEdit.AddListener(value =>
            {
                OnNameEdited(value);
            });
            makeProjectButton.onClick.AddListener(() =>
            {
                OnMakeNewProject?.Invoke(_newProjectPath);
            });
            projectNameField.Select();
        }
        
        /// <summary>
        /// End-edit fires both on Enter and on focus loss, so the Return key check separates
        /// "submit" from simply leaving the field.
        /// </summary>
        private void OnNameEdited(string value)
        {
            RefreshFullProjectPath();
            // Activate if the button is active and the string is Return (enter/linefeed)
            if (makeProjectButton.interactable && Input.GetKey(KeyCode.Return))
            {
                OnMakeNewProject?.Invoke(_newProjectPath);
            }
        }

        private void ShowProjectFolderPicker()
        {
            // An empty result means the picker was cancelled, and the stored default folder is
            // left unchanged.
            var paths = StandaloneFileBrowser.OpenFolderPanel("Select Project Folder", _settings.defaultProjectPath, false);
            if (paths.Length > 0)
            {
                // The chosen folder is saved at once as the default for later projects, before the
                // path preview is rebuilt.
                _settings.defaultProjectPath = paths[0];
                _settings.Save();
                projectFolderField.text = _settings.defaultProjectPath;
                RefreshFullProjectPath();
            }
        }
        
        private void RefreshFullProjectPath()
        {
            if (string.IsNullOrWhiteSpace(projectNameField.text))
            {
                // Nothing entered, so there is no path to build there.
                makeProjectButton.interactable = false;
                return;
            }

            // For example, "C:/Projects" and "My Avatar" give "C:/Projects/My Avatar".
            _newProjectPath = Path.Combine(projectFolderField.text, projectNameField.text);
            // An existing folder of that name disables creation, so an existing project is never
            // built over.
            if (Directory.Exists(_newProjectPath))
            {
                projectPathText.text = $"Directory already exists at {_newProjectPath}, can't build there.";
                makeProjectButton.interactable = false;
                return;
            }
            
            makeProjectButton.interactable = true;
            projectPathText.text = $"Project will be created at {_newProjectPath}";
        }

        /// <summary>
        /// Must run before the user can act, because the picker reads _settings and the path
        /// refresh reads the folder field filled here.
        /// </summary>
        public void Initialize(Settings settings, string templatePath)
        {
            _settings = settings;
            // Only the last folder name of the template path is shown, e.g. "Avatars" for
            // ".../Templates/Avatars".
            projectTemplateText.text = $"Based on template {new DirectoryInfo(templatePath).Name}";
            projectNameField.text = "New Project";
            projectFolderField.text = settings.defaultProjectPath;
            RefreshFullProjectPath();
        }

        protected override void OnHide()
        {
            projectNameField.onValidateInput -= OnValidateInput;
            chooseFolderButton.onClick.RemoveAllListeners();
            projectNameField.onEndEdit.RemoveAllListeners();
            projectFolderField.onEndEdit.RemoveAllListeners();
            makeProjectButton.onClick.RemoveAllListeners();
        }
        
        void Update() {
            if (Input.GetKeyDown(KeyCode.Return) || Input.GetKeyDown(KeyCode.KeypadEnter)) {
                Debug.Log($"Selected: {projectNameField.isFocused}");
            }
        }
        
        /**
         * Whitelist characters to allow for the Project Name field. This is to prevent issues with Unity
         * sanitizing the project names inside Unity Hub, which will not sanitize anything away if the project is added
         * via command line argument.
         * Based on https://answers.unity.com/questions/1769827/disable-certain-special-characters-in-ui-inputfield.html
         */
        private char OnValidateInput(string text, int charindex, char addedchar) {
            // Returning '\0' from onValidateInput makes the input field drop the typed character.
            if (!(char.IsLetterOrDigit(addedchar) || _allowedSymbols.Contains(addedchar))) {
                // Return something that isn't a letter to effectively make the char unable to be added
                return '\0';
            }
            return addedchar;
        }
    }
}
