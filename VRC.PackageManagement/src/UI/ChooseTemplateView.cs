/*
 * Presents the template picker. Three fixed buttons each raise OnTemplateChosen with a subfolder
 * of the official template directory. Refresh builds one button per user template directory whose
 * manifest loads, labels it with the manifest's display name, and has it raise the same event with
 * that directory. OnShow and OnHide work as a pair: listeners are added on show and removed on
 * hide, together with every generated button, so showing the view again does not stack duplicate
 * handlers.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using UnityEngine;
using UnityEngine.UI;
using VRC.PackageManagement.Core;
using VRC.PackageManagement.FSM;

namespace VRC.PackageManagement.UI
{
    public class ChooseTemplateView : StateViewBase
    {
        public Button newWorldButton;
        public Button newAvatarButton;
        public Button newUdonSharpButton;
        public GameObject templateButtonPrefab;
        public Transform userTemplateContainer;
        
        /// <summary>
        /// Raised with the full directory path of the picked template, for official and user
        /// templates alike; with no subscribers a click does nothing.
        /// </summary>
        public event Action<string> OnTemplateChosen;

        private List<Button> _userTemplateButtons;
        
        protected override void OnShow()
        {
            // Listeners are added on every show and removed only in OnHide, so each show must be
            // matched by a hide, or one click fires the event more than once.
            newAvatarButton.onClick.AddListener(() =>
            {
                OnTemplateChosen?.Invoke(Path.Combine(Templates.OfficialTemplatePath, "Avatar"));
            });
            newWorldButton.onClick.AddListener(() =>
            {
                OnTemplateChosen?.Invoke(Path.Combine(Templates.OfficialTemplatePath, "World"));
            });
            newUdonSharpButton.onClick.AddListener(() =>
            {
                OnTemplateChosen?.Invoke(Path.Combine(Templates.OfficialTemplatePath, "UdonSharp"));
            });

        }

        /// <summary>
        /// Get a list of user template names and their paths
        /// </summary>
        /// <param name="userTemplatePaths"></param>
        public void Refresh(List<string> userTemplatePaths)
        {
            // Clearing first lets Refresh be called repeatedly without piling up buttons from
            // earlier calls.
            ClearUserTemplateList();
            foreach (var path in userTemplatePaths)
            {
                Templates.Manifest manifest = Templates.GetManifestInDir(path);
                // A directory without a readable manifest gets no button, so a list of three paths
                // can yield fewer than three entries.
                if (manifest == null)
                {
                    VRCLogger.LogWarning("Could not load manifest for template  at " + path);
                    continue;
                }
                var button = Instantiate(templateButtonPrefab, userTemplateContainer).GetComponent<Button>();
                if (button == null)
                {
                    Debug.LogError("Can't get button from User Template Button prefab " + templateButtonPrefab.name);
                    continue;
                }
                // The lambda captures this iteration's path, so each button reports its own
                // directory.
                button.onClick.AddListener(() =>
                {
                    OnTemplateChosen?.Invoke(path);
                });
                Text text = button.GetComponentInChildren<Text>();
                if (text != null)
                {
                    text.text = manifest.displayName;
                }
            }
        }

        public void ClearUserTemplateList()
        {
            foreach (Transform child in userTemplateContainer.transform)
            {
                Button btn = child.GetComponent<Button>();
                if (btn != null)
                {
                    btn.onClick.RemoveAllListeners();
                }
                Destroy(child.gameObject);
            }
        }
        
        protected override void OnHide()
        {   
            ClearUserTemplateList();
            newAvatarButton.onClick.RemoveAllListeners();
            newWorldButton.onClick.RemoveAllListeners();
            newUdonSharpButton.onClick.RemoveAllListeners();
        }
        
    }
}
