using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using VRC.PackageManagement.Core;

namespace VRC.PackageManagement
{
    /// <summary>
    /// A running editor that has a given project open.
    /// </summary>
    public class UnityWindow
    {
        /// <summary>
        /// Windows: the editor's main window. Elsewhere: the editor's process id.
        /// </summary>
        public IntPtr handle;

        [DllImport("user32.dll")]
        static extern bool SetForegroundWindow(IntPtr hWnd);

        static bool IsWindows => RuntimeInformation.IsOSPlatform(OSPlatform.Windows);

        /// <summary>
        /// Finds the editor started with -projectPath pointing at path, or null when none runs.
        /// </summary>
        public static UnityWindow GetUnityWindowFromPath(string path)
        {
            string wanted = FullPath(path);
            if (IsWindows)
            {
                // Windows has no cheap way to read another process's command line; the editor's
                // window title names the project folder instead.
                string name = Path.GetFileName(wanted);
                var editor = Process.GetProcessesByName("Unity")
                    .FirstOrDefault(p => p.MainWindowHandle != IntPtr.Zero && p.MainWindowTitle.Contains(name));
                return editor == null ? null : new UnityWindow { handle = editor.MainWindowHandle };
            }

            if (!Directory.Exists("/proc"))
            {
                return null;
            }

            foreach (string dir in Directory.GetDirectories("/proc"))
            {
                if (!int.TryParse(Path.GetFileName(dir), out int pid))
                {
                    continue;
                }

                try
                {
                    string[] args = File.ReadAllText(Path.Combine(dir, "cmdline")).Split('\0');
                    int i = Array.IndexOf(args, "-projectPath") + 1;
                    if (i > 0 && i < args.Length && FullPath(args[i]) == wanted)
                    {
                        return new UnityWindow { handle = new IntPtr(pid) };
                    }
                }
                catch (Exception)
                {
                    // The process ended meanwhile, or its argument is no path.
                }
            }
            return null;
        }

        static string FullPath(string path) =>
            Path.GetFullPath(path).TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar);

        public void BringToFront()
        {
            if (IsWindows)
            {
                SetForegroundWindow(handle);
            }
            else
            {
                VRCLibLogger.LogWarning("Can't bring the editor's window to the front on this system.");
            }
        }
    }
}
