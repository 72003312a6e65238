// Stand-in for StandaloneFileBrowser (SFB): this machine has no file dialogs, so a panel asks on the console and
// takes the chosen path from the next line of the program's input. An empty line cancels.
using System;

namespace SFB
{
    public static class StandaloneFileBrowser
    {
        public static string[] OpenFolderPanel(string title, string directory, bool multiselect)
        {
            return Ask(title, directory);
        }

        public static string[] OpenFilePanel(string title, string directory, string extension, bool multiselect)
        {
            return Ask($"{title} (*.{extension})", directory);
        }

        static string[] Ask(string title, string directory)
        {
            Console.WriteLine($"{title}, starting at {directory}:");
            string answer = Console.In.ReadLine();
            return string.IsNullOrWhiteSpace(answer) ? new string[0] : new[] { answer.Trim() };
        }
    }
}
