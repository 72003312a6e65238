/*
 * A state controller that lists the user's templates when the state is entered. It stores the path
 * the user picks in the shared data, then moves to new project setup. The choice handler is
 * attached on enter and detached on exit, so only the active state reacts to a pick.
 */
using VRC.PackageManagement.Core;
using VRC.PackageManagement.FSM;

namespace VRC.PackageManagement.UI
{
    public class ChooseTemplate : StateControllerBase
    {
        /// <summary>
        /// Behaviour for the "ChooseTemplate" state.
        /// </summary>

        public ChooseTemplate(Settings settings, ChooseTemplateView view, StateManager.SharedData data) : 
            base(settings, view, data)
        {
            _view = view;
        }
        
        private ChooseTemplateView _view;

        public override void OnEnter()
        {
            base.OnEnter();

            // The handler is attached before Refresh fills the view, so a pick made from the fresh
            // list is not missed.
            _view.OnTemplateChosen += OnTemplateChosen;
            _view.Refresh(Templates.GetUserTemplates());
        }

        private void OnTemplateChosen(string path)
        {
            // The path has to be in the shared data before the transition, because the next state
            // reads it from there.
            data.chosenTemplatePath = path;
            TransitionTo(StateManager.State.NewProjectSetup);
        }

        public override void OnExit()
        {
            _view.OnTemplateChosen -= OnTemplateChosen;
            base.OnExit();
        }
    }
}
