/*
 * Wraps one ModalDialog as a static prompt that code can await. Initialize hooks the dialog's
 * click event once, and Show sets the labels, displays the dialog and completes with the clicked
 * button's index. Show and the click handler share a per-call TaskCompletionSource. Show returns
 * -1 at once if Initialize has not run.
 */
using System.Threading.Tasks;
using UnityEngine;
using VRC.PackageManagement.UI;

namespace VRC.PackageManagement.FSM.Controllers.Persistent
{
    public class Modal
    {
        public static void Initialize(ModalDialog dialog)
        {
            // A second call keeps the first dialog and its handler, so clicks are never forwarded
            // twice.
            if (_dialog != null)
            {
                VRCLogger.LogWarning("Modal already initialized, skipping second Init");
                return;
            }
            
            _dialog = dialog;
            _dialog.OnButtonClicked += DialogOnOnButtonClicked;
        }
        
        private static ModalDialog _dialog;

        private static TaskCompletionSource<int> _source;

        private static void DialogOnOnButtonClicked(int value)
        {
            _source.SetResult(value);
        }

        public async static Task<int> Show(string headerLabel, string[] buttonLabels)
        {
            if (_dialog == null)
            {
                VRCLogger.LogError("Need to Initialize Modal before first use");
                return -1;
            }
            
            // Each call replaces the source, so the next click completes only the most recent
            // Show.
            _source = new TaskCompletionSource<int>();
            _dialog.SetLabels(headerLabel, buttonLabels);
            _dialog.Show(true);
            await Task.Delay(500);
            return await _source.Task;
        }
    }
}
