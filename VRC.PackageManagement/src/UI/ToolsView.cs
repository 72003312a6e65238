/*
 * Connects two buttons while the view is shown. One opens a launcher executable in a Tools folder,
 * and the other opens a documentation page.
 */
using System.IO;
using UnityEngine;
using UnityEngine.UI;
using VRC.PackageManagement.FSM;

namespace VRC.PackageManagement.UI
{
    public class ToolsView : StateViewBase
    {
        [SerializeField] private Button _VRCQuickLauncherButton;
        [SerializeField] private Button _VRCQuickLauncherLearnMoreButton;

        protected override void OnShow()
        {
            // Listeners are added on every show and cleared on hide, so repeated shows do not
            // stack duplicate handlers.
            _VRCQuickLauncherButton.onClick.AddListener(OpenQuickLauncher);
            _VRCQuickLauncherLearnMoreButton.onClick.AddListener(OpenQuickLauncherDocs);
        }

        private void OpenQuickLauncher()
        {
            // The leading ../ steps out of Application.dataPath, so Tools is looked for as a
            // sibling of that folder.
            var exe = Path.Combine(Application.dataPath, "../Tools/VRC Quick Launcher/VRC Quick Launcher.exe");
            Application.OpenURL("file:///" + exe);
        }
        
        private void OpenQuickLauncherDocs()
        {
            Application.OpenURL("https://docs.vendor.example/docs/quick-launcher");
        }

        protected override void OnHide()
        {
            _VRCQuickLauncherButton.onClick.RemoveAllListeners();
            _VRCQuickLauncherLearnMoreButton.onClick.RemoveAllListeners();
        }
    }
}
