using System.Collections.Concurrent;
using System.Collections.Generic;
using Serilog.Core;
using Serilog.Events;
using UnityEngine;
using UnityEngine.UI;

namespace VRC.PackageManagement
{
    /// <summary>
    /// The footer's log readout: shows the latest log lines. Lines may arrive from any thread and are shown on
    /// the next frame.
    /// </summary>
    public class TextFieldController : MonoBehaviour, ILogEventSink
    {
        public Text textField;
        public int maxLines = 3;

        readonly ConcurrentQueue<string> _incoming = new ConcurrentQueue<string>();
        readonly List<string> _lines = new List<string>();

        public void Emit(LogEvent logEvent) => _incoming.Enqueue(logEvent.RenderMessage());

        void Update()
        {
            if (_incoming.IsEmpty) return;
            while (_incoming.TryDequeue(out string line)) _lines.Add(line);
            if (_lines.Count > maxLines) _lines.RemoveRange(0, _lines.Count - maxLines);
            textField.text = string.Join("\n", _lines);
        }
    }
}
