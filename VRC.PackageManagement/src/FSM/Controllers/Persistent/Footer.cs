/*
 * Activates the footer view, exposes its readout field for log output, and opens the log file with
 * the system's handler when the view is clicked; the finalizer detaches the click handler.
 */
using VRC.PackageManagement.Core;

namespace VRC.PackageManagement.FSM.Controllers.Persistent
{
    using View = FooterView;

    public class Footer : StateControllerBase
    {
        View _view;
        TextFieldController _readout;

        public TextFieldController Readout => _readout;

        public Footer(VRC.PackageManagement.Core.Settings settings, View view, StateManager.SharedData data) : base(settings, view, data)
        {
            _view = view;
            Initialize();
        }

        void Initialize()
        {
            _view.gameObject.SetActive(true);
            _view.OnViewClicked += OnViewClicked;
            _readout = _view.readout;
        }

        void OnViewClicked()
        {
            // Builds a file URL from the log path so that OpenURL hands it to the operating
            // system.
            UnityEngine.Application.OpenURL("file:///" + VRCLogger.LogPath);
        }
        
        ~Footer()
        {
            if(_view != null) _view.OnViewClicked -= OnViewClicked;
        }
    }
}
