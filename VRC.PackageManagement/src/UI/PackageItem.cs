/*
 * A list-row view for one package: it shows the package's title and description, whether the
 * project already has it, and a dropdown of the versions that can be installed. It raises add,
 * remove and update events for the chosen package version. Initialize must run first, since it
 * stores the version map and project provider that every other step reads. Each button handler
 * raises its event, then calls Refresh, which rereads the project state from the provider and
 * resets the controls.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using SemanticVersioning;
using UnityEngine;
using UnityEngine.UI;
using VRC.PackageManagement.Core.Types.Packages;
using VRC.PackageManagement.Core.Types.Providers;
using Version = SemanticVersioning.Version;

namespace VRC.PackageManagement.UI
{
    public class PackageItem : MonoBehaviour
    {
        //When you press
        public event Action<IVRCPackage> OnClickUpdate;
        public event Action<IVRCPackage> OnClickAdd;
        public event Action<IVRCPackage> OnClickRemove;

        //Base stuff
        public Text packageName;
        public Text packageDescription;
        public Text versionLabel;
        public Button addButton;
        public Button removeButton;

        //Updating
        public Dropdown versionDropdown;
        public Button updateButton;

        public Image itemBg;
        public Graphic indicator;
        private IVRCPackage _packageFromProvider;
        private IVRCPackage _packageInProject;

        private string _versionInProject;
        /// <summary>
        /// Keyed by version string and filled newest first, so the first entry and dropdown index 0
        /// are the latest version.
        /// </summary>
        private Dictionary<string, IVRCPackage> _versions;
        private IVRCPackageProvider _projectPackages;

        private string _selectedVersion;
        private Text _updateButtonText;
        private Graphic _updateButtonImage;

        /// <summary>
        /// The background and indicator colors set by Refresh mark whether the project already
        /// contains the package.
        /// </summary>
        [SerializeField] private Color _bgDefaultColor = new Color(0.83f, 0.91f, 1f, 0.25f); //Baby blue for unversioned
        [SerializeField] private Color _bgGoodColor = new Color(0.83f, 1f, 0.83f, 0.25f); //Light green for versioned
        [SerializeField] private Color _indicatorPositive = Color.green;
        [SerializeField] private Color _indicatorNegative = Color.black;

        [Header("Update Colors")]
        [SerializeField] private ColorBlock updateColors;
        [Header("Downgrade Colors")]
        [SerializeField] private ColorBlock downgradeColors;

        #region Display

        /// <summary>
        /// If either argument is invalid, this logs the error and returns with nothing set up, and
        /// later Refresh or dropdown calls would then fail on the null fields.
        /// </summary>
        public void Initialize(IVRCPackageVersionList list, IVRCPackageProvider projectPackages)
        {
            if (list == null || list.Versions.Count < 1)
            {
                VRCLogger.LogError("Can't initialize a PackageItem view without a valid Package Version list");
                return;
            }

            if (projectPackages == null)
            {
                VRCLogger.LogError("Can't initialize a PackageItem view without a valid Project Packages list");
                return;
            }

            _updateButtonImage = updateButton.GetComponent<Image>();
            _updateButtonText = updateButton.GetComponentInChildren<Text>();

            _projectPackages = projectPackages;
            _versions = new Dictionary<string, IVRCPackage>();

            foreach (IVRCPackage item in list.VersionsDescending)
            {
                // Dictionary.Add throws if the list holds the same version string twice.
                _versions.Add(item.Version, item);
            }

            Refresh();
        }

        private void ShowUpdate(bool value)
        {
            _updateButtonText.enabled = value;
            _updateButtonImage.enabled = value;

            // Compares the versions semantically, so a project at 1.2.0 with 1.3.0 selected shows
            // "Update", and 1.3.0 against 1.2.0 shows "Downgrade". When no project version exists,
            // the comparison is skipped and the downgrade branch runs, which keeps a null selected
            // version from being parsed.
            if (_versionInProject != null && Version.Parse(_versionInProject) < Version.Parse(_selectedVersion))
            {
                _updateButtonText.text = "Update";
                _updateButtonText.color = Color.green;

                updateButton.colors = updateColors;
            }
            else
            {
                _updateButtonText.text = "Downgrade";
                _updateButtonText.color = Color.red;

                updateButton.colors = downgradeColors;
            }
        }

        private void ShowRemove(bool value)
        {
            // Returns early so that a package listed in nonRemovablePackages keeps the hidden
            // state that Refresh set just before.
            if (_packageInProject != null && value == true && VPMPackageProvider.nonRemovablePackages.Contains(_packageInProject.Id))
                return;

            removeButton.gameObject.SetActive(value);
        }

        /// <summary>
        /// Hides every control first, then shows only the ones that fit the project state. When
        /// updatedPackage is true, the dropdown options and the current selection are kept.
        /// </summary>
        private void Refresh(bool updatedPackage = false)
        {
            ShowRemove(false);
            addButton.gameObject.SetActive(false);
            versionLabel.gameObject.SetActive(false);
            ShowUpdate(false);

            // Resets the provider package to the newest version before checking the project for
            // its id.
            _packageFromProvider = _versions.First().Value;

            if (_projectPackages.HasPackage(_packageFromProvider.Id))
            {
                itemBg.color = _bgGoodColor;
                indicator.color = _indicatorPositive;
                _packageInProject = _projectPackages.GetPackage(_packageFromProvider.Id);
                ShowRemove(true);
                RefreshProjectVersion();
            }
            else
            {
                itemBg.color = _bgDefaultColor;
                indicator.color = _indicatorNegative;
                addButton.gameObject.SetActive(true);
                _packageInProject = null;
                RefreshProjectVersion();
            }

            List<Dropdown.OptionData> options = new List<Dropdown.OptionData>();
            foreach (KeyValuePair<string, IVRCPackage> v in _versions)
            {
                options.Add(new Dropdown.OptionData(v.Key));
            }

            if (!updatedPackage)
            {
                versionDropdown.ClearOptions();
                versionDropdown.AddOptions(options);
                versionDropdown.value = 0;

                // Called directly, so that _selectedVersion, _packageFromProvider and the update
                // button match the rebuilt list.
                OnVersionDropdownChange(0);
            }

            packageName.text = _packageFromProvider.Title;
            packageDescription.text = _packageFromProvider.Description;
        }

        private void RefreshProjectVersion()
        {
            if (_packageInProject == null)
            {
                // With no installed copy, the version is cleared, and OnVersionDropdownChange then
                // keeps the update button hidden.
                _versionInProject = null;
                versionLabel.gameObject.SetActive(false);
                return;
            }

            _versionInProject = _packageInProject.Version;
            versionLabel.text = _versionInProject;
            versionLabel.gameObject.SetActive(true);
        }

        #endregion

        #region Button Events

        private void Start()
        {
            updateButton.onClick.AddListener(OnUpdateClicked);
            addButton.onClick.AddListener(OnAddClicked);
            removeButton.onClick.AddListener(OnRemoveClicked);

            versionDropdown.onValueChanged.AddListener(OnVersionDropdownChange);
        }

        private void OnVersionDropdownChange(int newIndex)
        {
            _selectedVersion = versionDropdown.options[newIndex].text;
            _packageFromProvider = _versions[_selectedVersion];

            // The update button appears only when the package is installed and a different version
            // is selected. For example, with 1.0.0 installed, selecting 1.0.0 hides it and
            // selecting 1.1.0 shows it.
            var updating = _versionInProject != null && _versionInProject != _selectedVersion;
            ShowUpdate(updating);
        }

        private void OnAddClicked()
        {
            // Passes the version chosen in the dropdown, not necessarily the newest one. The
            // Refresh that follows resets the dropdown to index 0.
            OnClickAdd?.Invoke(_packageFromProvider);
            Refresh();
        }

        private void OnRemoveClicked()
        {
            OnClickRemove?.Invoke(_packageFromProvider);
            Refresh();
        }

        private void OnUpdateClicked()
        {
            // Looks up the selected version again and raises nothing if it is absent.
            // Refresh(true) then keeps the user's dropdown choice.
            if (_versions.TryGetValue(_selectedVersion, out var version))
            {
                OnClickUpdate?.Invoke(version);
                Refresh(true);
            }
        }

        private void OnDestroy()
        {
            // Removes the listeners that Start added.
            updateButton.onClick.RemoveAllListeners();
            addButton.onClick.RemoveAllListeners();
            removeButton.onClick.RemoveAllListeners();

            versionDropdown.onValueChanged.RemoveAllListeners();
        }

        #endregion

    }
}
