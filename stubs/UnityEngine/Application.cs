// Stand-in for the engine's UnityEngine.Application, Screen, Debug, Time and Input: what the app's scripts call.
using System;
using System.Collections.Generic;
using System.IO;
using System.Reflection;

namespace UnityEngine
{
    public static class Application
    {
        static Assembly Player => Assembly.GetEntryAssembly();

        /// <summary>
        /// The player's version, as its build baked it in: the entry assembly's informational version.
        /// </summary>
        public static string version =>
            Player?.GetCustomAttribute<AssemblyInformationalVersionAttribute>()?.InformationalVersion ?? "0.0.0";

        /// <summary>
        /// The player's data folder, &lt;player&gt;_Data beside the player.
        /// </summary>
        public static string dataPath =>
            Path.Combine(AppDomain.CurrentDomain.BaseDirectory, (Player?.GetName().Name ?? "Player") + "_Data");

        public static int targetFrameRate { get; set; } = -1;

        /// <summary>
        /// Prints the address; this machine has no browser or file manager to hand it to.
        /// </summary>
        public static void OpenURL(string url)
        {
            Console.WriteLine("OpenURL: " + url);
        }

        /// <summary>
        /// Ends the frame loop after the current frame.
        /// </summary>
        public static void Quit()
        {
            Engine.QuitRequested = true;
        }
    }

    public static class Screen
    {
        public static int width { get; private set; } = 1280;
        public static int height { get; private set; } = 800;
        public static void SetResolution(int width, int height, bool fullscreen)
        {
            Screen.width = width;
            Screen.height = height;
        }
    }

    public static class Debug
    {
        public static void Log(object message) => Console.WriteLine(message);

        public static void LogWarning(object message) => Console.WriteLine("Warning: " + message);

        public static void LogError(object message) => Console.WriteLine("Error: " + message);

        public static void LogException(Exception exception) => LogError(exception);
    }

    public static class Time
    {
        /// <summary>
        /// Seconds since the previous frame, or captureDeltaTime when that is set.
        /// </summary>
        public static float deltaTime { get; internal set; }

        /// <summary>
        /// Seconds of game time since the first frame.
        /// </summary>
        public static float time { get; internal set; }

        /// <summary>
        /// When above zero, every frame advances game time by exactly this much.
        /// </summary>
        public static float captureDeltaTime { get; set; }
    }

    public enum KeyCode
    {
        None = 0,
        Return = 13,
        KeypadEnter = 271,
    }

    public static class Input
    {
        internal static readonly HashSet<KeyCode> Held = new HashSet<KeyCode>();
        internal static readonly HashSet<KeyCode> Pressed = new HashSet<KeyCode>();

        public static bool GetKey(KeyCode key) => Held.Contains(key);

        /// <summary>
        /// True during the frame in which the key went down.
        /// </summary>
        public static bool GetKeyDown(KeyCode key) => Pressed.Contains(key);
    }
}
