/*
 * Shows the welcome view's intro text after filling in the version.
 */
using UnityEngine;
using UnityEngine.UI;
using VRC.PackageManagement.FSM;

namespace VRC.PackageManagement.UI
{
    public class WelcomeView : StateViewBase
    {
        
        public GameObject intro;

        public Text introText;

        public void SetText(string value)
        {
            // Every {VERSION} token becomes Application.version.
            introText.text = value.Replace("{VERSION}", Application.version);
        }
    }
}
