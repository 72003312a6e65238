using System;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace VRC.PackageManagement.UI
{
    /// <summary>
    /// Dialog with a header and a row of buttons; OnButtonClicked reports the index of the pressed
    /// button.
    /// </summary>
    public class ModalDialog : MonoBehaviour
    {
        public TextMeshProUGUI header;
        public Button buttonPrefab;
        public RectTransform buttonsParent;
        [Header("Normal button color")]
        public ColorBlock defaultButtonColor;
        [Header("Cancel button color")]
        public ColorBlock cancelButtonColor;

        private Button[] _buttons = Array.Empty<Button>();

        public event Action<int> OnButtonClicked;
        
        public void Show(bool value)
        {
            // Input to the main UI is blocked through the shared curtain while the dialog is open.
            FSM.Controllers.Persistent.Curtain.BlockInput(value);
            gameObject.SetActive(value);
        }

        /**
         * Updates the modal dialog with the given header text and any number of buttons specified in the
         * buttonLabels argument. Setting an empty buttonLabels set will remove all buttons
         * 
         * For now, it is expected that you call show after setting the header text on requirements that it is already visible
         */
        public void SetLabels(string headerLabel, string[] buttonLabels)
        {
            header.text = headerLabel;
            
            // Earlier buttons are removed before the new ones are created.
            ClearButtons();
            _buttons = new Button[buttonLabels.Length];
            
            // Create buttons
            for (var i = 0; i < _buttons.Length; i++)
            {
                _buttons[i] = Instantiate(buttonPrefab, buttonsParent);
                _buttons[i].GetComponentInChildren<Text>().text = buttonLabels[i];
                
                // Copied into a local so each listener keeps its own index rather than the final
                // value of i.
                var buttonValue = i;
                _buttons[i].onClick.AddListener(() =>
                {
                    // The dialog hides and clears its buttons before listeners run, so a handler
                    // can open a follow-up dialog.
                    Show(false);
                    ClearButtons();
                    OnButtonClicked?.Invoke(buttonValue);
                });

                // A single button always uses the normal color; with two or more, the last one
                // gets the cancel color.
                if (_buttons.Length > 1 && i == _buttons.Length - 1)
                {
                    // If there are more than one buttons and this is the last one we assume it is the cancel button
                    _buttons[i].colors = cancelButtonColor;
                }
                else
                {
                    _buttons[i].colors = defaultButtonColor;
                }
            }
        }

        private void ClearButtons()
        {
            for (var i = 0; i < _buttons.Length; i++)
            {
                Destroy(_buttons[i].gameObject);
            }

            _buttons = Array.Empty<Button>();
        }
    }
}
