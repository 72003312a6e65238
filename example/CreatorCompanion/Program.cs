// The start: a short host that plays the engine's part and no more. It loads the scene that the engine would load
// (see Scene), runs the frame loop, and takes one command a line on its standard input:
//   click PATH | type PATH TEXT | enter PATH TEXT | pick PATH N | toggle PATH | screen | wait MS | quit
// PATH is a chain of object names, such as HeaderView/ProjectsButton; a row of a list is picked by its index.
// End of input quits too. The file pickers read their answers from the same input.
using System;
using System.Collections.Concurrent;
using System.Diagnostics;
using System.IO;
using System.Linq;
using UnityEngine;
using UnityEngine.UI;
using VRC.PackageManagement.UI;

static class Program
{
    static void Main()
    {
        var input = new LineQueue(Console.In);
        Console.SetIn(input);
        Engine.LoadScene(Scene.Build);
        Engine.Step();
        // The player's window takes the focus once it is up.
        Engine.SetFocus(true);

        var waitUntil = TimeSpan.Zero;
        var clock = Stopwatch.StartNew();
        while (!Engine.QuitRequested)
        {
            Engine.Step();
            if (clock.Elapsed < waitUntil || !input.TryTake(out string line)) continue;
            if (line == null || line.Trim() == "quit") break;

            var parts = line.Trim().Split(new[] { ' ' }, 3);
            if (parts[0] == "wait") waitUntil = clock.Elapsed + TimeSpan.FromMilliseconds(int.Parse(parts[1]));
            else Console.WriteLine(Run(parts));
        }
        Engine.Shutdown();
    }

    static string Run(string[] parts)
    {
        string command = parts[0];
        if (command == "screen") return Scene.Describe();
        if (command.Length == 0) return "";

        var target = parts.Length > 1 ? Scene.Find(parts[1]) : null;
        if (target == null) return $"{command}: nothing at {(parts.Length > 1 ? parts[1] : "(no path)")}";
        string text = parts.Length > 2 ? parts[2] : "";
        string refused;
        switch (command)
        {
            case "click":
            case "toggle":
                refused = Engine.Click(target);
                break;
            case "type":
            case "enter":
                refused = Engine.Type(target.GetComponent<InputField>(), text, command == "enter");
                break;
            case "pick":
                refused = Engine.ClickBlocker(target);
                if (refused == null && target.GetComponent<DropdownEx>() is DropdownEx multi) multi.value = uint.Parse(text);
                else if (refused == null) target.GetComponent<Dropdown>().value = int.Parse(text);
                break;
            default:
                return "unknown command: " + command;
        }
        return refused == null ? $"{command} {parts[1]}" : $"{command} refused: {parts[1]}: {refused}";
    }

    /// <summary>
    /// Standard input, read on a thread of its own: the frame loop takes lines without waiting, while a file
    /// picker, which blocks the main thread as a native dialog does, waits for the next line.
    /// </summary>
    class LineQueue : TextReader
    {
        readonly BlockingCollection<string> _lines = new BlockingCollection<string>();

        public LineQueue(TextReader source)
        {
            var reader = new System.Threading.Thread(() =>
            {
                string line;
                while ((line = source.ReadLine()) != null) _lines.Add(line);
                _lines.CompleteAdding();
            }) { IsBackground = true };
            reader.Start();
        }

        /// <summary>
        /// False while no line is waiting; true with a null line once input has ended.
        /// </summary>
        public bool TryTake(out string line)
        {
            if (_lines.TryTake(out line)) return true;
            return _lines.IsCompleted;
        }

        public override string ReadLine()
        {
            try
            {
                return _lines.Take();
            }
            catch (InvalidOperationException)
            {
                return null;
            }
        }
    }
}
