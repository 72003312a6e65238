/*
 * Links four buttons to external help pages. While the view is shown, each button opens its
 * constant address in the system browser through Application.OpenURL, and hiding the view removes
 * those listeners.
 */
using UnityEngine;
using UnityEngine.UI;
using VRC.PackageManagement.FSM;

namespace VRC.PackageManagement.UI
{
    public class LearnView : StateViewBase
    {
        [SerializeField] private Button _vccButton;
        [SerializeField] private Button _udonButton;
        [SerializeField] private Button _avatarsButton;
        [SerializeField] private Button _forumsButton;
        
        

        /// <summary>
        /// These addresses are used only as arguments to OpenDocs from the listeners in OnShow.
        /// </summary>
        const string vccUrl = "https://vcc.docs.example/";
        const string udonUrl = "https://docs.example/docs/getting-started-with-udon";
        const string avatarsUrl = "https://docs.example/docs/avatars-30";
        const string forumsUrl = "https://ask.example";
        
        protected override void OnShow()
        {
            // Added on each show and cleared in OnHide, so one press opens one page as long as
            // shows and hides alternate.
            _vccButton.onClick.AddListener(() => { OpenDocs(vccUrl); });
            _udonButton.onClick.AddListener(() => { OpenDocs(udonUrl); });
            _avatarsButton.onClick.AddListener(() => { OpenDocs(avatarsUrl); });
            _forumsButton.onClick.AddListener(() => { OpenDocs(forumsUrl); });
        }

        void OpenDocs(string url)
        {
            Application.OpenURL(url);
        }
        
        protected override void OnHide()
        {
            _vccButton.onClick.RemoveAllListeners();
            _udonButton.onClick.RemoveAllListeners();
            _avatarsButton.onClick.RemoveAllListeners();
            _forumsButton.onClick.RemoveAllListeners();
        }
        
    }
}
