using UnityEngine;
using VRC.Core;

namespace VRC.PackageManagement.FSM
{
    // Any UI element that needs to show/hide when a state controller enters should extend this view base.
    public class StateViewBase : MonoBehaviour
    {
        /// <summary>
        /// Looked up on first access; a Canvas is expected on the same GameObject.
        /// </summary>
        Canvas _canvas;

        public Canvas Canvas
        {
            get
            {
                if(_canvas == null) 
                    _canvas = GetComponent<Canvas>();
                return _canvas;
            }
        }
        
        protected virtual void OnShow() { }

        protected virtual void OnHide() { }

        /// <summary>
        /// Only disables Canvas rendering; the GameObject and its scripts stay active while hidden.
        /// </summary>
        public virtual void Show(bool value)
        {
            Canvas.enabled = value;

            if(value) OnShow();
            else OnHide();
        }
    }
}
