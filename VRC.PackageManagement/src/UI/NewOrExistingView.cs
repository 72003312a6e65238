/*
 * Holds the start screen's scene references: the new and add buttons, the row prefab, and the
 * container the rows are created under.
 */
using UnityEngine;
using UnityEngine.UI;
using VRC.PackageManagement.FSM;

namespace VRC.PackageManagement.UI
{
    public class NewOrExistingView : StateViewBase
    {
        public Button newProjectButton;
        
        public RectTransform projectListContainer;
        public GameObject projectItemPrefab;
        
        public Button addProjectButton;
    }
}
