/*
 * Tests the widgets directly on the engine, without the app host. Make builds a GameObject with
 * the widget's required components and passes the widget to Scene.Fill, and Frames advances the
 * engine a set number of frames at a fixed step. The radial fill and loading bar wrap round after
 * full, the input field's animator follows clicks and text, and the modal dialog keeps only its
 * latest buttons. Notifications are destroyed after five seconds.
 */
using System.Linq;
using TMPro;
using UnityEngine;
using UnityEngine.UI;
using VRC.PackageManagement.FSM.Controllers.Persistent;
using VRC.PackageManagement.UI;
using Xunit;

/// <summary>
/// The widgets in RadialFill.cs and ManageProjectPackagesView.cs, and the modal dialog, on the engine's frames, made
/// as the scene would hold them.
/// </summary>
public class WidgetTests : TestHome
{
    static T Make<T>(params System.Type[] with) where T : Component
    {
        var go = new GameObject(typeof(T).Name);
        // Components in with are added before the widget, so they already exist when the widget is
        // added.
        foreach (var type in with) go.AddComponent(type);
        var widget = go.AddComponent<T>();
        Scene.Fill(widget);
        return widget;
    }

    static void Frames(int count, float seconds)
    {
        // captureDeltaTime fixes each frame's Time.deltaTime; resetting it to 0 afterwards stops
        // later frames from running at the fixed step.
        Time.captureDeltaTime = seconds;
        for (int i = 0; i < count; i++) Engine.Step();
        Time.captureDeltaTime = 0;
    }

    [Fact]
    public void FillsRunToFullThenRestart()
    {
        var radial = Make<RadialFill>();
        var bar = Make<LoadingBar>(typeof(Slider));

        // At 0.2 per 0.1-second frame, five frames reach 1 and the sixth wraps to 20%; the bar
        // moves 10% a second, so 10 seconds reach 100% and 12 seconds wrap to 20%.
        Frames(5, 0.1f);
        Assert.Equal(1f, radial.fillImage.fillAmount);
        Frames(1, 0.1f);
        Assert.Equal("20%", radial.percentage.text);

        Frames(5, 2f);
        Assert.Equal("100%", bar.percentage.text);
        Frames(1, 2f);
        Assert.Equal("20%", bar.percentage.text);
    }

    [Fact]
    public void InputFieldAnimationFollowsClicksAndText()
    {
        var field = Make<InputFieldAnimation>(typeof(TMP_InputField), typeof(Animator));
        var animator = field.GetComponent<Animator>();
        Frames(1, 0.1f);
        Assert.True(animator.GetCurrentAnimatorStateInfo(0).IsName("disable"));

        // A click makes the field active and shows the trigger; FieldTrigger hides the trigger and
        // returns to disable, but text in the field keeps it active.
        Assert.Null(Engine.Click(field.gameObject));
        Frames(1, 0.1f);
        Assert.True(animator.GetCurrentAnimatorStateInfo(0).IsName("active"));
        Assert.True(field.Trigger.activeSelf);

        field.FieldTrigger();
        Assert.False(field.Trigger.activeSelf);
        Frames(1, 0.1f);
        Assert.True(animator.GetCurrentAnimatorStateInfo(0).IsName("disable"));
        field.GetComponent<TMP_InputField>().text = "name";
        Frames(1, 0.1f);
        Assert.True(animator.GetCurrentAnimatorStateInfo(0).IsName("active"));
    }

    static string[] Labels(ModalDialog dialog) => Enumerable.Range(0, dialog.buttonsParent.childCount)
        .Select(i => dialog.buttonsParent.GetChild(i).GetComponentInChildren<Text>().text).ToArray();

    [Fact]
    public void ModalDialogShowsOnlyItsLatestButtons()
    {
        Curtain.Initialize(Make<CurtainView>());
        var dialog = Make<ModalDialog>();
        dialog.SetLabels("First", new[] { "A", "B" });
        // The second SetLabels replaces the first one's buttons rather than adding to them.
        dialog.SetLabels("Second", new[] { "Yes", "No" });
        Frames(1, 0.1f);
        Assert.Equal(new[] { "Yes", "No" }, Labels(dialog));

        // A handler that sets new labels during a click leaves only the new single button.
        dialog.OnButtonClicked += i => dialog.SetLabels("Next", new[] { "Ok" });
        Assert.Null(Engine.Click(dialog.buttonsParent.GetChild(0).gameObject));
        Frames(1, 0.1f);
        Assert.Equal(new[] { "Ok" }, Labels(dialog));
    }

    [Fact]
    public void NotificationsSpawnAndGoAfterFiveSeconds()
    {
        var manager = Make<NotificationManager>();
        manager.NotificationPrefab.AddComponent<Animator>();
        manager.Title = "Saved";
        manager.Description = "All done";

        manager.SpawnNotification();
        // The new notification is taken as the manager's last child.
        var spawned = manager.transform.GetChild(manager.transform.childCount - 1).GetComponent<Notification>();
        Assert.Equal("Saved", spawned.Title.text);
        Assert.Equal("All done", spawned.Description.text);
        Assert.True(spawned.GetComponent<Animator>().GetBool("open"));

        // After four one-second frames it still exists, and after six it is destroyed, so Unity's
        // overloaded == reports it as null.
        Frames(4, 1f);
        Assert.True(spawned != null);
        Frames(2, 1f);
        Assert.True(spawned == null);
    }
}
