/*
 * Holds one CurtainView in a static field and passes message, input-blocking and show calls on to
 * it. Initialize must run first, and a second Initialize is ignored with a warning.
 */
using VRC.PackageManagement.UI;
using UnityEngine;

namespace VRC.PackageManagement.FSM.Controllers.Persistent
{
    // Static class for controlling the blocking window in the app.
    public class Curtain
    {
        static CurtainView _view;

        public static void Initialize(CurtainView view)
        {
            if (_view != null)
            {
                VRCLogger.LogWarning("Curtain already initialized, skipping second Init");
                return; // This was already initialized.
            }

            _view = view;
        }
        
        public static void SetMessage(string value)
        {
            _view.SetText(value);
        }

        public static void BlockInput(bool value)
        {
            _view.BlockInput(value);
        }

        public static void Show(bool value)
        {
            if (_view == null)
            {
                VRCLogger.LogWarning("Cannot control uninitialized curtain");
                return;
            }

            _view.Show(value);
            // Hiding the curtain resets its text, so the next Show starts from the default message
            // and not from the last one set.
            if (!value) SetMessage("Please Wait...");
        }
    }
}
