/*
 * A footer view that raises OnViewClicked when its one button is clicked and shows itself in
 * Start; the click listener added in Start is removed again in OnDestroy.
 */
using UnityEngine;
using UnityEngine.UI;
using TMPro;
using UnityEngine.SceneManagement;
using UnityEngine.EventSystems;
using VRC.PackageManagement.Core.Types;
using VRC.PackageManagement.Core.Types.Packages;
using VRC.PackageManagement.UI;
using System;
using VRC.PackageManagement;
using VRC.PackageManagement.FSM;
using VRC.PackageManagement.FSM.Controllers.Persistent;
using VRC.Core;

public class FooterView : StateViewBase {
    public TextFieldController readout;
    public Button overallButton;
    public Action OnViewClicked;

    private void Start() {
        overallButton.onClick.AddListener(ButtonClickHandler);
        Show(true);
    }

    private void ButtonClickHandler() {
        // With no callback assigned, the null-conditional call makes a click do nothing.
        OnViewClicked?.Invoke();
    }

    private void OnDestroy() {
        overallButton.onClick.RemoveListener(ButtonClickHandler);
    }
}
