/*
 * Binds the tools view and settings to the state machine and adds no behaviour beyond what the
 * base controller provides.
 */
using VRC.PackageManagement.Core;
using VRC.PackageManagement.Core.Types.Packages;
using VRC.PackageManagement.FSM;
using VRC.PackageManagement.FSM.Controllers.Persistent;
using VRC.PackageManagement.UI;

namespace VRC.PackageManagement.UI
{
    public class Tools : StateControllerBase
    {
        private ToolsView _view;
        private Core.Settings _settings;
        public Tools(Core.Settings settings, ToolsView view, StateManager.SharedData data) : base(settings, view, data)
        {
            _settings = settings;
            _view = view;
        }
    }
}
