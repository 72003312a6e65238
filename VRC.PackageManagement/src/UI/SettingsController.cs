/*
 * Drives the settings screen. On entry the view is filled from settings, and while the state is
 * active each edited editor path updates the shared flag that says whether a valid Unity editor is
 * available.
 */
using VRC.CreatorCompanion.Core;
using VRC.PackageManagement.FSM;
using VRC.PackageManagement.UI;

namespace VRC.PackageManagement.UI
{
    public class SettingsController : StateControllerBase
    {
        private SettingsView _view;
        private Core.Settings _settings;

        public override void OnEnter()
        {
            base.OnEnter();
            _view.Refresh(_settings);
            _view.OnEditorPathUpdated += EditorPathUpdated;
        }

        private void EditorPathUpdated(string value)
        {
            // Only the shared flag changes here; this method does not save the path itself.
            data.UnityEditorAvailable = UnityEditorList.PathIsValidUnityVersion(value);
        }

        public override void OnExit()
        {
            _view.OnEditorPathUpdated -= EditorPathUpdated;
            base.OnExit();
        }
        public SettingsController(Core.Settings settings, SettingsView view, StateManager.SharedData data) : base(settings, view, data)
        {
            _settings = settings;
            _view = view;
        }

        
        
    }
}
