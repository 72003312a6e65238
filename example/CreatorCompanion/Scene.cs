using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Text;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;
using VRC.Core;
using VRC.PackageManagement.FSM;
using VRC.PackageManagement.UI;

/// <summary>
/// What the app's scene holds: a StateManager; each view it names on an object of its own with a Canvas, under
/// one main UI object whose CanvasGroup the curtain blocks; the modal and the curtain, inactive at load; and the
/// UpdateDelegator. Every engine-object field of a component is filled with a child of that type named after the
/// field (inside its section, where it has one), and each prefab field with a prefab of the row that its caller
/// instantiates.
/// </summary>
public static class Scene
{
    static readonly Dictionary<string, Type> PrefabRows = new Dictionary<string, Type>
    {
        { "packageItemPrefab", typeof(PackageItem) },
        { "projectItemPrefab", typeof(ExistingProjectItem) },
        { "_localPackageItemPrefab", typeof(LocalPackageFolderItem) },
        { "NotificationPrefab", typeof(Notification) },
    };

    /// <summary>
    /// The fields that sit inside a section of their view, which the view shows and hides; a view's modal texts
    /// sit inside its modal window.
    /// </summary>
    static readonly Dictionary<string, string> Sections = new Dictionary<string, string>
    {
        { "packageListContainer", "vrcPackagesSection" },
        { "unityPathField", "unityChooseSection" },
        { "unityPathUpdateButton", "unityChooseSection" },
        { "unityPathBrowseButton", "unityChooseSection" },
        { "unityPathDropdown", "unityChooseSection" },
        { "buttonInstallUnity", "unityInstallSection" },
        { "buttonInstallUnityText", "unityInstallSection" },
    };

    static Transform _prefabs;
    static readonly List<GameObject> Shown = new List<GameObject>();

    public static void Build()
    {
        var manager = new GameObject("StateManager").AddComponent<StateManager>();
        var mainUI = new GameObject("MainUI");
        var mainGroup = mainUI.AddComponent<CanvasGroup>();
        var views = new List<Component>();
        foreach (var field in typeof(StateManager).GetFields().Where(f => typeof(Component).IsAssignableFrom(f.FieldType)))
        {
            var view = new GameObject(field.FieldType.Name);
            if (typeof(StateViewBase).IsAssignableFrom(field.FieldType))
            {
                view.transform.SetParent(mainUI.transform);
                view.AddComponent<Canvas>();
            }
            else
            {
                view.SetActive(false);
            }
            Shown.Add(view);
            views.Add(view.AddComponent(field.FieldType));
            field.SetValue(manager, views.Last());
        }
        manager.curtainView.mainUICanvasGroup = mainGroup;
        new GameObject("UpdateDelegator").AddComponent<UpdateDelegator>();

        views.ForEach(Fill);
    }

    /// <summary>
    /// Fills each empty engine-object field (public or [SerializeField]) of the component.
    /// </summary>
    public static void Fill(Component component)
    {
        for (var type = component.GetType(); type != typeof(MonoBehaviour) && type != typeof(Component); type = type.BaseType)
        {
            var fields = type.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly)
                .Where(f => (f.IsPublic || f.IsDefined(typeof(SerializeField))) && !f.IsNotSerialized)
                .Where(f => f.FieldType == typeof(GameObject) || typeof(Component).IsAssignableFrom(f.FieldType));
            // Sections are made before the fields inside them.
            foreach (var field in fields.OrderBy(f => !Sections.ContainsValue(f.Name)).Where(f => (UnityEngine.Object)f.GetValue(component) == null))
            {
                var section = type.GetField(field.Name.StartsWith("modal") ? "modalWindow" : Sections.TryGetValue(field.Name, out var name) ? name : "")
                    ?.GetValue(component) as GameObject;
                var made = field.Name.IndexOf("prefab", StringComparison.OrdinalIgnoreCase) >= 0
                    ? Make(PrefabContainer(), field.Name, PrefabRows.TryGetValue(field.Name, out var row) ? row : typeof(Button))
                    : Make((section ?? component.gameObject).transform, field.Name, field.FieldType);
                field.SetValue(component, field.FieldType == typeof(GameObject) ? made.gameObject : (object)made);
            }
        }
    }

    static Transform PrefabContainer()
    {
        if (_prefabs == null)
        {
            _prefabs = new GameObject("Prefabs").transform;
            _prefabs.gameObject.SetActive(false);
        }
        return _prefabs;
    }

    static Component Make(Transform parent, string name, Type type)
    {
        var go = new GameObject(name);
        go.transform.SetParent(parent);
        if (name == "modalWindow") go.SetActive(false);
        if (type == typeof(GameObject) || typeof(Transform).IsAssignableFrom(type)) return go.transform;
        if (type == typeof(Button))
        {
            go.AddComponent<Image>();
            var label = new GameObject("Text");
            label.transform.SetParent(go.transform);
            label.AddComponent<Text>().text = name;
            return go.AddComponent<Button>();
        }

        var component = go.AddComponent(type == typeof(Graphic) ? typeof(Image) : type);
        Fill(component);
        return component;
    }

    /// <summary>
    /// The object at the path: its first name is looked up anywhere in the scene, then each next name (or index)
    /// among the children.
    /// </summary>
    public static GameObject Find(string path)
    {
        var names = path.Split('/');
        var current = All(Engine.Roots).FirstOrDefault(o => o.name == names[0]);
        foreach (var name in names.Skip(1))
        {
            if (current == null) return null;
            var children = current.transform.Cast<Transform>().ToList();
            current = int.TryParse(name, out int index)
                ? (index < children.Count ? children[index].gameObject : null)
                : children.Select(c => c.gameObject).FirstOrDefault(c => c.name == name);
        }
        return current;
    }

    static IEnumerable<GameObject> All(IEnumerable<GameObject> roots)
    {
        foreach (var root in roots)
        {
            yield return root;
            foreach (var child in All(root.transform.Cast<Transform>().Select(t => t.gameObject))) yield return child;
        }
    }

    /// <summary>
    /// Every active object that shows text or takes a click, under a shown view, the modal or the curtain:
    /// one line each, as PATH: text, after a "== name" line for each of those; "== end of screen" closes it.
    /// </summary>
    public static string Describe()
    {
        var text = new StringBuilder();
        foreach (var root in Shown.Where(v => v.activeInHierarchy && v.GetComponent<Canvas>()?.enabled != false))
        {
            text.AppendLine($"== {root.name}");
            Describe(root, root.name, text);
        }
        return text.Append("== end of screen").ToString();
    }

    static void Describe(GameObject go, string path, StringBuilder text)
    {
        if (!go.activeSelf) return;
        string shown = Shows(go);
        if (shown != null) text.AppendLine($"{path}: {shown}");
        int index = 0;
        foreach (Transform child in go.transform)
        {
            bool label = (go.GetComponent<Selectable>() != null || go.GetComponent<DropdownEx>() != null) && child.GetComponent<Text>() != null;
            string name = child.name.EndsWith("(Clone)") ? index.ToString() : child.name;
            if (!label) Describe(child.gameObject, path + "/" + name, text);
            index++;
        }
    }

    static string Shows(GameObject go)
    {
        var graphics = go.GetComponents<Graphic>();
        if (graphics.Length > 0 && !graphics.Any(g => g.enabled)) return null;
        if (go.GetComponent<Button>() is Button button)
            return $"[{go.GetComponentInChildren<Text>()?.text}]" + (button.interactable ? "" : " (disabled)");
        if (go.GetComponent<InputField>() is InputField field) return $"<{field.text}>";
        if (go.GetComponent<Toggle>() is Toggle toggle) return toggle.isOn ? "[x]" : "[ ]";
        if (go.GetComponent<Dropdown>() is Dropdown dropdown)
            return string.Join(" | ", dropdown.options.Select((o, i) => (i == dropdown.value ? "*" : "") + o.text));
        if (go.GetComponent<DropdownEx>() is DropdownEx multi)
            return string.Join(" | ", multi.options.Select((o, i) => ((multi.value & (1u << i)) != 0 ? "*" : "") + o));
        if (go.GetComponent<Text>() is Text label && label.text.Length > 0) return label.text;
        if (go.GetComponent<TMPro.TextMeshProUGUI>() is TMPro.TextMeshProUGUI tmp && tmp.text.Length > 0) return tmp.text;
        if (go.GetComponent<IPointerClickHandler>() != null) return "(clickable)";
        return go.GetComponent<Image>() is Image image ? $"(image {image.color})" : null;
    }
}
