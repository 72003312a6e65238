/*
 * A state controller that stores its settings and view; apart from that, its behaviour comes from
 * StateControllerBase.
 */
using VRC.PackageManagement.FSM;

namespace VRC.PackageManagement.UI
{
    public class Learn : StateControllerBase
    {
        private LearnView _view;
        private Core.Settings _settings;

        public Learn(Core.Settings settings, LearnView view, StateManager.SharedData data) : base(settings, view, data)
        {
            _settings = settings;
            _view = view;
        }
    }
}
