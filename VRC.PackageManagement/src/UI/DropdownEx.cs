using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using UnityEngine.Events;
using UnityEngine.UI;

namespace VRC.PackageManagement.UI
{
    /// <summary>
    /// A dropdown that selects several options at once. Its value is a bit mask: option i is bit i.
    /// </summary>
    public class DropdownEx : MonoBehaviour
    {
        public class DropdownExEvent : UnityEvent<uint>
        {
        }

        public Text captionText;
        public DropdownExEvent onValueChanged = new DropdownExEvent();

        readonly List<string> _options = new List<string>();
        uint _value;

        public IReadOnlyList<string> options => _options;

        /// <summary>
        /// Raises onValueChanged with the mask when it changes.
        /// </summary>
        public uint value
        {
            get => _value;
            set
            {
                if (_value == value) return;
                _value = value;
                RefreshShownValue();
                onValueChanged.Invoke(value);
            }
        }

        public void ClearOptions()
        {
            _options.Clear();
            _value = 0;
            RefreshShownValue();
        }

        public void AddOptions(List<string> options)
        {
            _options.AddRange(options);
            RefreshShownValue();
        }

        void RefreshShownValue()
        {
            if (captionText == null) return;
            var selected = _options.Where((option, i) => (_value & (1u << i)) != 0).ToList();
            captionText.text = selected.Count == 0 ? "Nothing" : string.Join(", ", selected);
        }
    }
}
