/*
 * Turns clicks on the header's navigation buttons into parameterless C# events and shows or hides
 * parts of the header. Start wires seven buttons once, while the update and editor buttons get
 * their listener only through ShowUpdate and ShowEditor, which rebuild it on every call. OnDestroy
 * then strips the listeners from all nine wired buttons. The frame rate set in Start is switched
 * between two values as the window gains or loses focus.
 */
using System;
using UnityEngine;
using UnityEngine.UI;
using VRC.PackageManagement.FSM;

namespace VRC.PackageManagement.UI
{
    /// <summary>
    /// Persistent header with navigation buttons; it turns clicks into events and throttles the
    /// frame rate when unfocused.
    /// </summary>
    public class HeaderView : StateViewBase
    {
        /// <summary>
        /// Every one of these buttons is dereferenced in Start or OnDestroy, so leaving any
        /// unassigned throws a NullReferenceException there.
        /// </summary>
        public Button LogoButton;
        public Button ProjectsButton;
        public Button AddProjectButton;
        public Button NewProjectButton;
        public Button LearnButton;
        public Button ExploreButton;
        public Button SettingsButton;
        public Button ToolsButton;
        public Button EditorButton;
        public Button UpdateButton;

        public GameObject NavContainer;

        /// <summary>
        /// Each event is raised with ?.Invoke, so a click that nothing has subscribed to does
        /// nothing.
        /// </summary>
        public event Action OnLogoClicked;
        public event Action OnUpdateClicked;
        public event Action OnProjectsClicked;
        public event Action OnSettingsClicked;
        public event Action OnAddProjectClicked;
        public event Action OnNewProjectClicked;
        public event Action OnDocsClicked;
        public event Action OnToolsClicked;
        public event Action OnEditorClicked;

        void Start()
        {
            // Explore is always disabled.
            ExploreButton.interactable = false;
            
            LogoButton.onClick.AddListener(()=> { OnLogoClicked?.Invoke();});
            ProjectsButton.onClick.AddListener(()=> { OnProjectsClicked?.Invoke();});
            SettingsButton.onClick.AddListener(()=> { OnSettingsClicked?.Invoke();});
            AddProjectButton.onClick.AddListener(()=> { OnAddProjectClicked?.Invoke();});
            NewProjectButton.onClick.AddListener(()=> { OnNewProjectClicked?.Invoke();});
            // The Learn button raises OnDocsClicked; no event carries its own name.
            LearnButton.onClick.AddListener(()=> { OnDocsClicked?.Invoke();});
            ToolsButton.onClick.AddListener(()=> { OnToolsClicked?.Invoke();});

            // Caps rendering at 60 fps; OnApplicationFocus lowers it to 5 in the background to
            // save CPU.
            Application.targetFrameRate = 60;
            
            // The update button starts hidden and with no listener from this class until a later
            // ShowUpdate(true).
            ShowUpdate(false);
            Show(true);
        }
        
        public void ShowNav(bool value)
        {
            NavContainer.SetActive(value);
            // The logo is clickable only while the nav is shown.
            LogoButton.interactable = value;
        }

        public void ShowUpdate(bool value)
        {
            
            UpdateButton.gameObject.SetActive(value);
            // Cleared before any add so repeated calls leave at most one listener.
            UpdateButton.onClick.RemoveAllListeners();
            if (value)
            {
                UpdateButton.onClick.AddListener(() =>
                {
                    OnUpdateClicked?.Invoke();
                });
            }
        }

        /// <summary>
        /// Same pattern as ShowUpdate: hiding leaves the button with no listener added here, and
        /// showing leaves it with exactly one, however often it is called.
        /// </summary>
        public void ShowEditor(bool value)
        {
            EditorButton.gameObject.SetActive(value);
            EditorButton.onClick.RemoveAllListeners();
            if (value)
            {
                EditorButton.onClick.AddListener(() =>
                {
                    OnEditorClicked?.Invoke();
                });
            }
            else
            {
                EditorButton.onClick.RemoveAllListeners();
            }
        }
        
        /// <summary>
        /// Unity sends this message whenever the window gains or loses focus, so the rate follows
        /// focus from then on.
        /// </summary>
        void OnApplicationFocus(bool hasFocus)
        {
            if (hasFocus)
            {
                // Now running in foreground.
                Application.targetFrameRate = 60;
            }
            else
            {
                // Now running in background.
                Application.targetFrameRate = 5;
            }
        }
        
        /// <summary>
        /// Removes the button listeners added by Start, ShowUpdate and ShowEditor; subscribers to
        /// this class's events are left attached.
        /// </summary>
        void OnDestroy()
        {
            LogoButton.onClick.RemoveAllListeners();
            ProjectsButton.onClick.RemoveAllListeners();
            SettingsButton.onClick.RemoveAllListeners();
            AddProjectButton.onClick.RemoveAllListeners();
            NewProjectButton.onClick.RemoveAllListeners();
            LearnButton.onClick.RemoveAllListeners();
            ToolsButton.onClick.RemoveAllListeners();
            EditorButton.onClick.RemoveAllListeners();
            UpdateButton.onClick.RemoveAllListeners();
        }
    }
}
