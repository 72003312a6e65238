/*
 * Holds one local package folder row's label and buttons; SettingsView fills them and attaches
 * listeners, which are removed when the row is destroyed.
 */
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace VRC.PackageManagement.UI
{
    public class LocalPackageFolderItem : MonoBehaviour
    {
        public Button selectPackageButton;
        public TextMeshProUGUI packageButtonLabel;
        public Button removePackageButton;
        
        void OnDestroy()
        {
            removePackageButton.onClick.RemoveAllListeners();
            selectPackageButton.onClick.RemoveAllListeners();
        }
    }
}
