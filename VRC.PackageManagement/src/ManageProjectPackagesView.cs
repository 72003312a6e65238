/*
 * Drives a project's package management screen. Initialize fills the labels, wires each button to
 * a matching event, and hides the package section for pre-UPM or no-SDK projects. Refresh rebuilds
 * the package rows and updates the type label and the connection controls. The view acts on
 * nothing itself: it raises events, and relays each row's add, remove and update clicks outward.
 * Migration messages pass through a concurrent queue drained via UpdateDelegator.Dispatch, and
 * only the newest 18 lines are kept. The file also holds small helpers: an animated input field, a
 * looping slider bar and a timed notification spawner.
 */
using TMPro;
using UnityEngine;
using UnityEngine.Events;
using UnityEngine.UI;
using VRC.PackageManagement.Core.Types;
using VRC.PackageManagement.Core.Types.Packages;
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using VRC.PackageManagement.UI;
using VRC.PackageManagement;
using VRC.Core;
using UnityEngine.EventSystems;
using System.IO;
using VRC.PackageManagement.FSM;
using VRC.PackageManagement.FSM.Controllers.Persistent;

public class ManageProjectPackagesView : StateViewBase {
    public Text projectPathLabel;
    public Text projectNameLabel;
    public Text projectTypeLabel;
    public RectTransform packageListContainer;
    public GameObject vrcPackagesSection;
    public GameObject packageItemPrefab;
    public Button refreshButton;
    public Button openProjectButton;
    public Button bringToFrontButton;
    public Button migrateButton;
    public Button openFolderButton;
    public Button makeBackupButton;
    public Image projectConnectionStatusImage;
    public Color projectConnectedColor = Color.green;
    public Color projectDisconnectedColor = Color.white;
    public GameObject modalWindow;
    public Text modalText;
    public Text modalHeader;
    public DropdownEx providerDropdown;
    public Text selectedReposSubtitle;

    private bool _modalDirty = false;
    private System.Text.StringBuilder _modalStringBuilder = new System.Text.StringBuilder();
    /// <summary>
    /// Holds modal messages until ProcessQueue drains them. It is a concurrent queue, so Enqueue
    /// and TryDequeue may run on different threads.
    /// </summary>
    private System.Collections.Concurrent.ConcurrentQueue<string> _queuedMessages = new System.Collections.Concurrent.ConcurrentQueue<string>();
    private string _projectPath;
    private bool _isPreUPMProject = false;
    /// <summary>
    /// _projectIsConnected is the latest reported state. _projectWasConnected turns true once
    /// SetProjectConnectionStatus has reported anything; after that, RefreshProjectConnectionStatus
    /// trusts these flags instead of looking for a Unity window.
    /// </summary>
    private bool _projectWasConnected = false;
    private bool _projectIsConnected = false;
    public event Action<IVRCPackage> OnClickUpdate;
    public event Action<IVRCPackage> OnClickAdd;
    public event Action<IVRCPackage> OnClickRemove;
    public event Action OnClickRefresh;
    public event Action OnClickOpenProject;
    public event Action OnClickBringToFront;
    public event Action OnClickMigrate;
    public event Action OnAppFocused;
    public event Action OnAppQuit;
    public event Action OnClickOpenFolder;
    public event Action OnClickMakeBackup;
    public event Action<uint, bool> OnProvidersChanged;
    /// <summary>
    /// Cap on lines shown in the migration modal; the oldest lines are dropped first.
    /// </summary>
    private int _maxModalLines = 18;
    /// <summary>
    /// Created by ShowMigrationModal, which must run before any queued message is processed,
    /// because AddOnMainThread adds to this list.
    /// </summary>
    private List<string> _modalLines;

    /// <summary>
    /// Listeners are added here and removed in OnHide. Calling Initialize again without an OnHide
    /// in between adds a second listener to each button.
    /// </summary>
    public void Initialize(string targetProjectPath, bool projectIsConnected) {
        projectPathLabel.text = targetProjectPath;
        // DirectoryInfo.Name is the last path segment, so a path ending in Projects/MyWorld gives
        // MyWorld.
        projectNameLabel.text = new DirectoryInfo(targetProjectPath).Name;
        _projectIsConnected = projectIsConnected;
        // Reset so that, until SetProjectConnectionStatus reports, a project that starts
        // disconnected falls back to checking for an open Unity window.
        _projectWasConnected = false;
        _projectPath = targetProjectPath;

        // Set up UI Navigation events
        refreshButton.onClick.AddListener(() => { OnClickRefresh.Invoke(); } );

        openProjectButton.onClick.AddListener(() => {
            OnClickOpenProject?.Invoke();
        } );

        bringToFrontButton.onClick.AddListener(() => {
            OnClickBringToFront?.Invoke();
        } );

        migrateButton.onClick.AddListener(() => {
            OnClickMigrate?.Invoke();
        } );

        openFolderButton.onClick.AddListener(() => {
            OnClickOpenFolder?.Invoke();
        } );
        

        makeBackupButton.onClick.AddListener(() => {
            OnClickMakeBackup?.Invoke();
        } );

        providerDropdown.onValueChanged.AddListener(HandleProviderSelectionChanged);

        // Check project type to see what to show in the UI
        UnityProject.ProjectSDKType projectType = new UnityProject(targetProjectPath).GetSDKType();
        _isPreUPMProject = UnityProject.IsPreUPMProject(targetProjectPath);
        // Either a pre-UPM project or one with no detected SDK type hides the package section.
        // Every other type shows it, which re-enables the section if an earlier project hid it.
        if (_isPreUPMProject || projectType == UnityProject.ProjectSDKType.None) {
            VRCLogger.LogInfo("Hiding Package Management for Non-VPM project");
            vrcPackagesSection.gameObject.SetActive(false);
        }
        else {
            vrcPackagesSection.gameObject.SetActive(true);
        }
    }

    /// <summary>
    /// The options are replaced as a whole, then selected picks one by its index in the new list.
    /// </summary>
    public void SetProviders(List<string> providers, uint selected) {
        providerDropdown.ClearOptions();
        providerDropdown.AddOptions(providers);
        providerDropdown.value = selected;
    }
    
    public void SetProviderSubtitle(string value) {
        selectedReposSubtitle.text = value;
    }

    /// <summary>
    /// Forwards the dropdown index with false as the second argument; the subscriber gives that
    /// bool its meaning.
    /// </summary>
    private void HandleProviderSelectionChanged(uint value) {
        OnProvidersChanged?.Invoke(value, false);
    }

    /// <summary>
    /// Each row's handlers are detached before Destroy, so destroyed rows no longer point at this
    /// view's methods. Unity defers Destroy to the end of the frame, which is why the loop can walk
    /// the children while destroying them.
    /// </summary>
    private void ClearPackageItems() {
        foreach (Transform transform in packageListContainer.transform) {
            GameObject itemObj = transform.gameObject;

            PackageItem item = itemObj.GetComponent<PackageItem>();
            if (item != null) {
                item.OnClickAdd -= OnAddPackageClicked;
                item.OnClickRemove -= OnRemovePackageClicked;
                item.OnClickUpdate -= OnUpdatePackageClicked;
            }

            Destroy(itemObj);
        }
    }

    /// <summary>
    /// Rows are rebuilt from scratch on each call: old rows are cleared, then one row is made per
    /// package with at least one version. For example, three packages where one has an empty
    /// Versions map give two rows.
    /// </summary>
    public void Refresh(Dictionary<string, IVRCPackageVersionList> packagesWithVersions, UnityProject project) {
        ClearPackageItems();

        // Determine what kind of project we have selected
        UnityProject.ProjectSDKType projectSdkType = project.GetSDKType();

        // Show the migrate to project type button if the project type is migratable
        migrateButton.gameObject.SetActive(UnityProject.ProjectTypeCanBeMigrated(projectSdkType));

        // Create the package rows
        foreach (KeyValuePair<string, IVRCPackageVersionList> item in packagesWithVersions) {
            if (item.Value.Versions.Keys.Count == 0) {
                // Skip when there are no available versions in the package collection
                continue;
            }

            // Create a list row for the package
            PackageItem packageRow = Instantiate(packageItemPrefab, packageListContainer).GetComponent<PackageItem>();
            packageRow.Initialize(item.Value, project.VPMProvider);

            // Register events
            packageRow.OnClickAdd += OnAddPackageClicked;
            packageRow.OnClickRemove += OnRemovePackageClicked;
            packageRow.OnClickUpdate += OnUpdatePackageClicked;
        }

        // Set project type label
        projectTypeLabel.text = GetLabelForProjectType(projectSdkType);

        // Update project connection status
        RefreshProjectConnectionStatus();
    }

    /// <summary>
    /// Maps each SDK type to its label. Any value not listed, including None, falls to "Unknown
    /// Project - Migrate First".
    /// </summary>
    string GetLabelForProjectType(UnityProject.ProjectSDKType sdkType) {
        switch (sdkType) {
            case UnityProject.ProjectSDKType.SDK3AvatarGit:
                return "Avatar Project Git";
            case UnityProject.ProjectSDKType.SDK3WorldGit:
                return "Udon World Git";
            case UnityProject.ProjectSDKType.SDK3PackageGit:
                return "VRCSDK Starter Project Git";
            case UnityProject.ProjectSDKType.SDK3Avatar:
                return "Avatar Project";
            case UnityProject.ProjectSDKType.SDK3World:
                return "Udon World";
            case UnityProject.ProjectSDKType.SDK3Package:
                return "VRCSDK Starter Project";
            case UnityProject.ProjectSDKType.SDK2:
                return "SDK2 Project - UNSUPPORTED";
            case UnityProject.ProjectSDKType.SDK3LegacyAvatar:
                return "Legacy SDK3 Avatar Project - Migrate First";
            case UnityProject.ProjectSDKType.SDK3LegacyWorld:
                return "Legacy SDK3 World Project - Migrate First";
            default:
                return "Unknown Project - Migrate First";
        }
    }

    /// <summary>
    /// Shows either Open Project or Bring To Front, always the opposite of each other, except for
    /// pre-UPM projects, where both are hidden.
    /// </summary>
    void RefreshProjectConnectionStatus() {
        // Without a status image nothing is updated here, the buttons included.
        if (projectConnectionStatusImage == null) {
            return;
        }

        projectConnectionStatusImage.color = _projectIsConnected ? projectConnectedColor : projectDisconnectedColor;
        if (_isPreUPMProject) {
            // Hide VCC controls for pre-UPM projects
            SetOpenProjectButtonActive(false);
            SetBringToFrontButtonActive(false);
        }
        else {
            UnityWindow unityWindow = UnityWindow.GetUnityWindowFromPath(_projectPath);

            // If we know we're connected already just reflect that instantly to the user
            if (_projectIsConnected || _projectWasConnected) {
                // Update controls based on connection
                SetOpenProjectButtonActive(!_projectIsConnected);
                SetBringToFrontButtonActive(_projectIsConnected);
            }
            else {
                // A window found with a nonzero handle counts as Unity already having this path
                // open, even before any connection is reported.
                bool unityAlreadyOpen = unityWindow != null && unityWindow.handle != IntPtr.Zero;

                // Update controls based on if unity is already open
                SetOpenProjectButtonActive(!unityAlreadyOpen);
                SetBringToFrontButtonActive(unityAlreadyOpen);
            }
        }
    }

    public void SetOpenProjectButtonActive(bool value) {
        // The null checks turn calls made after the button is destroyed into no-ops.
        if (openProjectButton != null && openProjectButton.gameObject != null) {
            openProjectButton.gameObject.SetActive(value);
        }
    }

    void SetBringToFrontButtonActive(bool value) {
        if (bringToFrontButton != null && bringToFrontButton.gameObject != null) {
            bringToFrontButton.gameObject.SetActive(value);
        }
    }

    // We can have a delay on projects connecting to VCC, so update the state without creating a full object refresh
    public void SetProjectConnectionStatus(bool value) {
        // Marks the status as reported, so later refreshes stop probing for windows. The refresh
        // goes through UpdateDelegator.Dispatch instead of running inline, the same route the
        // modal queue takes to reach AddOnMainThread.
        _projectIsConnected = value;
        _projectWasConnected = true;
        UpdateDelegator.Dispatch(()=> RefreshProjectConnectionStatus());
    }

    void OnAddPackageClicked(IVRCPackage package) {
        OnClickAdd?.Invoke(package);
    }

    void OnRemovePackageClicked(IVRCPackage package) {
        OnClickRemove?.Invoke(package);
    }

    void OnUpdatePackageClicked(IVRCPackage package) {
        OnClickUpdate?.Invoke(package);
    }

    /// <summary>
    /// Only button and dropdown listeners are removed here; ClearPackageItems detaches the package
    /// row handlers.
    /// </summary>
    protected override void OnHide() {
        // Remove listeners so scene switches don't behave funky
        refreshButton.onClick.RemoveAllListeners();
        openProjectButton.onClick.RemoveAllListeners();
        bringToFrontButton.onClick.RemoveAllListeners();
        migrateButton.onClick.RemoveAllListeners();
        openFolderButton.onClick.RemoveAllListeners();
        makeBackupButton.onClick.RemoveAllListeners();
        providerDropdown.onValueChanged.RemoveAllListeners();
    }

    /// <summary>
    /// Each call, whether it shows or hides, resets the header and the buffered lines; the text box
    /// itself is rewritten only on the next message. Curtain input blocking follows the window's
    /// visibility.
    /// </summary>
    public void ShowMigrationModal(bool value) {
        modalHeader.text = "Migrating...";
        _modalStringBuilder.Clear();
        _modalLines = new List<string>();
        modalWindow.SetActive(value);
        Curtain.BlockInput(value);
    }

    /// <summary>
    /// Each call enqueues one message and dispatches one drain. A drain can take messages from
    /// other calls too, leaving later drains with nothing to do.
    /// </summary>
    public void AddToModal(string message) {
        _queuedMessages.Enqueue(message);
        UpdateDelegator.Dispatch(() => ProcessQueue());
    }

    private void ProcessQueue() {
        for (int i = 0; i < _queuedMessages.Count; i++) {
            // TryDequeue returns false instead of throwing if the queue is already empty.
            if (_queuedMessages.TryDequeue(out string message)) {
                AddOnMainThread(message);
            }
        }
    }

    private void AddOnMainThread(string message) {
        // Happens when moving between scenes in migration testing. Not important outside that
        if (modalText == null) {
            return;
        }

        _modalLines.Add(message);
        // Trims from the front to keep the newest lines. With 20 lines and a cap of 18,
        // RemoveRange(0, 2) drops the two oldest.
        if (_modalLines.Count > _maxModalLines) {
            _modalLines.RemoveRange(0, _modalLines.Count - _maxModalLines);
        }
        // The whole text is rebuilt from the kept lines on every message.
        this.modalText.text = string.Join(Environment.NewLine, _modalLines);    
    }

    /// <summary>
    /// Raised on both gaining and losing focus, since hasFocus is not checked.
    /// </summary>
    private void OnApplicationFocus(bool hasFocus) {
        OnAppFocused?.Invoke();
    }

    private void OnApplicationQuit() {
        OnAppQuit?.Invoke();
    }
}
/// <summary>
/// Plays animator states on a TMP input field. Any text keeps "active"; an empty field plays
/// "disable" unless a click is pending. A click plays "active" and shows Trigger until FieldTrigger
/// hides it and clears the click.
/// </summary>
public class InputFieldAnimation : MonoBehaviour, IPointerClickHandler
{
    public GameObject Trigger;

    private TMP_InputField inputText;
    private bool clicked;

    void Start()
    {
        inputText = gameObject.GetComponent<TMP_InputField>();
    }

    void Update()
    {
        // Runs every frame, so Play is called every frame as well.
        if(inputText.text != "")
        {
            gameObject.GetComponent<Animator>().Play("active");

        } else 
        {
            if(clicked == false)
            gameObject.GetComponent<Animator>().Play("disable"); 
        }
    }

    public void FieldTrigger()
    {
        // Both branches hide Trigger and clear clicked; only an empty field also plays "disable"
        // at once.
        if(inputText.text != "")
        {
            Trigger.SetActive(false);
            clicked = false;
        } else 
        {
            gameObject.GetComponent<Animator>().Play("disable");
            Trigger.SetActive(false);
            clicked = false;
        }
    }

    public void OnPointerClick(PointerEventData eventData) 
     {
          clicked = true;
          gameObject.GetComponent<Animator>().Play("active");          
          Trigger.SetActive(true);
     }
}
/// <summary>
/// Advances the Slider on this GameObject by speed per second and shows its value as a whole
/// percent. For example, a value of 0.456 shows "46%", which assumes a 0 to 1 range.
/// </summary>
public class LoadingBar : MonoBehaviour
{

    public float speed = 0.1f;
    public bool restart = true;
    public TextMeshProUGUI percentage;

    private void LateUpdate()
    {

        // Resets to zero only when value equals maxValue exactly and restart is set. Slider clamps
        // the value to maxValue, so the bar does reach it; without restart it stays full.
        if (GetComponent<Slider>().value == GetComponent<Slider>().maxValue && restart)
        {
            GetComponent<Slider>().value = 0;
        }

        GetComponent<Slider>().value = GetComponent<Slider>().value + speed * Time.deltaTime;
        percentage.text = (GetComponent<Slider>().value * 100).ToString("0") + "%";
    }
}
/// <summary>
/// Holds a notification prefab's title, description and icon so that NotificationManager can fill
/// them.
/// </summary>
public class Notification : MonoBehaviour
{
    public TextMeshProUGUI Title;
    public TextMeshProUGUI Description;

    public Image Icon;
}

public class NotificationManager : MonoBehaviour
{
    public GameObject NotificationPrefab;
    
    public string Title;
    public string Description;
    [SerializeField]
    public Sprite Icon; 

    /// <summary>
    /// Keeps only the most recently spawned notification.
    /// </summary>
    Notification Notification;

    /// <summary>
    /// Each call creates a new instance under this transform and copies Title and Description. The
    /// icon is set only when one is given, so otherwise the prefab's own sprite stays. The call
    /// then fires the "open" trigger and destroys the instance after 5 seconds.
    /// </summary>
    public void SpawnNotification()
    {
        GameObject Spawn = Instantiate(NotificationPrefab, transform);
        Notification = Spawn.GetComponent<Notification>();
        
        
        Notification.Title.text = Title;
        Notification.Description.text = Description;

        if (Icon != null)
        {
            Notification.Icon.sprite = Icon;
        }

        Spawn.GetComponent<Animator>().SetTrigger("open");

        Destroy(Spawn, 5f);
    }
}
