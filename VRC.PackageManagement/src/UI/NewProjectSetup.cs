/*
 * Runs the new-project screen. On entry it falls back to the World template when none was chosen,
 * then waits for the view to report a target folder. MakeNewProject copies the template there,
 * registers and opens the result, and moves to package management, showing a curtain while it
 * works.
 */
using VRC.PackageManagement.Core;
using VRC.PackageManagement.FSM;
using VRC.PackageManagement.UI;

namespace VRC.PackageManagement.UI
{
    public class NewProjectSetup : StateControllerBase
    {
        private NewProjectSetupView _view;

        public override void OnEnter()
        {
            base.OnEnter();

            // A blank or whitespace-only path counts as unchosen.
            data.chosenTemplatePath = string.IsNullOrWhiteSpace(data.chosenTemplatePath) ? Templates.GetTemplatePath("World") : data.chosenTemplatePath; // default to simple world
            
            _view.Initialize(settings, data.chosenTemplatePath);
            _view.OnMakeNewProject += MakeNewProject;
        }

        /// <summary>
        /// Declared async void so it can run straight from the view event; the curtain is lowered
        /// on each of the three outcomes before any transition.
        /// </summary>
        private async void MakeNewProject(string newProjectPath)
        {
            data.newProjectPath = newProjectPath;
            ShowCurtain(true);
            if(await Templates.CreateProjectFromTemplate(data.newProjectPath, data.chosenTemplatePath))
            {
                settings.AddProject(data.newProjectPath);
                // now open it
                if (data.SetTargetProjectPath(data.newProjectPath))
                {
                    settings.SaveLastSelectedProject(data.newProjectPath);
                    ShowCurtain(false);
                    TransitionTo(StateManager.State.ManageProjectPackages);
                }
                else
                {
                    // unable to load project at path
                    VRCLibLogger.LogError($"Could not find valid project at {data.newProjectPath}");
                    ShowCurtain(false);
                    // Stays on this setup screen when the created folder cannot be loaded as a
                    // project.
                    TransitionTo(StateManager.State.NewProjectSetup);
                }
            }
            else
            {
                VRCLogger.LogError($"Could not create project at {data.newProjectPath} from template {data.chosenTemplatePath}");
                // A creation failure leaves the screen as it is, with no transition.
                ShowCurtain(false);
            }
            
        }
        public override void OnExit()
        {
            _view.OnMakeNewProject -= MakeNewProject;
            base.OnExit();
        }

        public NewProjectSetup(Core.Settings settings, NewProjectSetupView view, StateManager.SharedData data) : base(settings, view, data)
        {
            _view = view;
        }

    }
}
