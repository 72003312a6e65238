/*
 * Shows or hides a curtain overlay with a text label, and while it is up stops the main UI canvas
 * group from receiving clicks.
 */
using UnityEngine;
using UnityEngine.UI;

namespace VRC.PackageManagement.UI
{
    public class CurtainView : MonoBehaviour
    {
        public CanvasGroup mainUICanvasGroup;
        public Text label;

        public void Show(bool value)
        {
            BlockInput(value);
            gameObject.SetActive(value);
        }
        
        public void BlockInput(bool value)
        {
            mainUICanvasGroup.blocksRaycasts = !value;
        }

        public void SetText(string value)
        {
            label.text = value;
        }
    }
}
