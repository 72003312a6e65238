/*
 * Controls the start screen that lists known Unity projects and lets the user open one, remove
 * one, add folders, or go on to create a new project. Entering the state hooks the two main
 * buttons and rebuilds the list from settings, and exiting unhooks them. Every rebuild drops
 * invalid entries, sorts by folder modification time and wires each row to open or remove its
 * path. Added folders must be Unity projects of an accepted SDK type before they are saved to
 * settings.
 */
using System.IO;
using System.Linq;
using UnityEngine;
using SFB;
using VRC.PackageManagement.Core;
using VRC.PackageManagement.Core.Types;
using VRC.PackageManagement.FSM;
using VRC.PackageManagement.UI;

namespace VRC.PackageManagement.UI
{
    
    
    public class NewOrExisting : StateControllerBase
    {
        private NewOrExistingView _view;
        
        public override void OnEnter()
        {
            base.OnEnter();
            _view.newProjectButton.onClick.AddListener(OnNewProjectClicked);
            _view.addProjectButton.onClick.AddListener(OnAddProjectClicked);
            RefreshProjectList();
        }

        private void ClearProjectList()
        {
            // Unity defers Destroy to the end of the frame, so the old rows still exist while new
            // ones are added during the same refresh.
            foreach (Transform t in _view.projectListContainer.transform)
            {
                Object.Destroy(t.gameObject);
            }
        }

        private void RefreshProjectList()
        {
            ClearProjectList();
            settings.RemoveInvalidProjects();
            // Newest first: a project whose folder was written to an hour ago is listed above one
            // untouched for a week.
            foreach (var projectPath in settings.userProjects.OrderByDescending(p => new DirectoryInfo(p).LastWriteTime))
            {
                var projectItem = Object
                    .Instantiate(_view.projectItemPrefab, _view.projectListContainer).GetComponent<ExistingProjectItem>();
                var di = new DirectoryInfo(projectPath);
                var folderName = di.Name;
                projectItem.projectButtonLabel.text = folderName;
                // Each closure captures its own projectPath, so a row's buttons act on that row's
                // project.
                projectItem.selectProjectButton.onClick.AddListener(() => OnExistingProjectClicked(projectPath));
                projectItem.removeProjectButton.onClick.AddListener(() => OnRemoveProjectClicked(projectPath));
            }
        }
        
        private void OnExistingProjectClicked(string path)
        {
            // Only a path the shared data accepts is remembered as the last selection; a rejected
            // path transitions back to this same state.
            if (data.SetTargetProjectPath(path))
            { 
                settings.SaveLastSelectedProject(path);
                TransitionTo(StateManager.State.ManageProjectPackages);
            }
            else
            {
                VRCLibLogger.LogError($"Project at {path} was not valid, cannot open it.");
                TransitionTo(StateManager.State.NewOrExisting);
            }
        }
        
        private void OnRemoveProjectClicked(string path)
        {
            settings.RemoveProject(path);
            RefreshProjectList();
        }

        public override void OnExit()
        {
            _view.newProjectButton.onClick.RemoveListener(OnNewProjectClicked);
            _view.addProjectButton.onClick.RemoveListener(OnAddProjectClicked);
            base.OnExit();
        }

        private void OnNewProjectClicked()
        {
            TransitionTo(StateManager.State.ChooseTemplate);
        }
        
        public void OnAddProjectClicked()
        {
            
            
            // Only one folder can be selected. An empty result means nothing was chosen, and the
            // list is still refreshed below.
            var browserPath = StandaloneFileBrowser.OpenFolderPanel("Select Project Folder", settings.defaultProjectPath, false);
            if (browserPath.Length > 0)
            {
                var newFolder = browserPath[0];
                if (Utilities.FolderIsUnityProject(newFolder))
                {
                    // Add selected folder as the project
                    AddProject(newFolder);
                }
                else
                {
                    // This folder is not a project, is is the project parent folder?
                    // Get all sub dirs and check if they are projects
                    var di = new DirectoryInfo(newFolder);
                    // If the chosen folder is not itself a project, only its immediate subfolders
                    // are checked, one level deep. For a parent holding three project folders and
                    // one plain folder, the three projects are added.
                    var subDirectories = di.GetDirectories();
                    if (subDirectories.Length > 0)
                    {
                        VRCLogger.LogInfo($"Checking {newFolder} for Unity Projects");
                    }
                    foreach (var subDir in subDirectories)
                    {
                        if (Utilities.FolderIsUnityProject(subDir.FullName))
                        {
                            AddProject(subDir.FullName);
                        }
                    }
                }
                
            }
            
            // This runs whether or not anything was added, and the rebuild also drops projects
            // that have become invalid.
            RefreshProjectList();
        }

        private void AddProject(string folder)
        {
            if (Utilities.FolderIsUnityProject(folder))
            {
                var proj = new UnityProject(folder);
                UnityProject.ProjectSDKType type = proj.GetSDKType();
                
                // Don't add non-WeldaRia projects
                if (!UnityProject.ProjectTypeShouldBeAdded(type))
                {
                    VRCLogger.LogWarning($"Project at {folder} looks like the type {type}, which cannot be added.");
                    return;
                }
                
                VRCLogger.LogInfo($"Adding Project {folder}");
                settings.AddProject(folder);
                // Remembers the parent folder so the next folder browser opens there. Adding
                // C:\Projects\MyWorld sets it to C:\Projects, and a root folder with no parent
                // sets it to null.
                settings.defaultProjectPath = Directory.GetParent(folder)?.FullName;
                settings.Save();
            }
            else
            {
                VRCLogger.LogWarning($"The folder {folder} does not look like a UnityProject");   
            }
        }

        public NewOrExisting(Core.Settings settings, NewOrExistingView view, StateManager.SharedData data) : base(settings, view, data)
        {
            _view = view;
        }
        
    }
}
