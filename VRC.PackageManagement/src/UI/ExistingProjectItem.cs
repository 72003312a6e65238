/*
 * Holds one project entry's label and its select and remove buttons, and drops both buttons' click
 * listeners when the entry is destroyed.
 */
using UnityEngine;
using UnityEngine.UI;

namespace VRC.PackageManagement.UI
{
    public class ExistingProjectItem : MonoBehaviour
    {
        public Button selectProjectButton;
        public Text projectButtonLabel;
        public Button removeProjectButton;
        
        void OnDestroy()
        {
            removeProjectButton.onClick.RemoveAllListeners();
            selectProjectButton.onClick.RemoveAllListeners();
        }
    }
}
