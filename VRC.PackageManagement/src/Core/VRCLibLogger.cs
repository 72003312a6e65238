using System;
using System.IO;
using Serilog;
using Serilog.Core;
using Serilog.Sinks.SystemConsole.Themes;

namespace VRC.PackageManagement.Core
{
    /// <summary>
    /// The core library's log: the console and a dated log file in the app-data Logs folder.
    /// </summary>
    public static class VRCLibLogger
    {
        const string OutputTemplate = "{Timestamp:HH:mm:ss} [{Level:u3}] {Message:lj}{NewLine}{Exception}";
        static readonly TimeSpan MaxLogAge = TimeSpan.FromDays(7);

        public static string LogFolder => Path.Combine(Settings.AppFolder, "Logs");

        static string _logPath;
        static ILogger _log;

        /// <summary>
        /// This run's log file, named after the time it was first asked for.
        /// </summary>
        public static string LogPath => _logPath ?? (_logPath = Path.Combine(LogFolder, $"log-{DateTime.Now:yyyy-MM-dd_HH-mm-ss-fff}.txt"));

        public static ILogger Log
        {
            get
            {
                if (_log == null) Configure(new LoggerConfiguration().WriteTo.Console(outputTemplate: OutputTemplate, theme: ConsoleTheme.None));
                return _log;
            }
        }

        /// <summary>
        /// Replaces the log with one that writes to the log file and to the given configuration's sinks.
        /// </summary>
        public static void Configure(LoggerConfiguration configuration)
        {
            (_log as IDisposable)?.Dispose();
            _log = configuration.WriteTo.File(LogPath, outputTemplate: OutputTemplate, shared: true).CreateLogger();
        }

        public static void LogInfo(string message) => Log.Information(message);

        public static void LogWarning(string message) => Log.Warning(message);

        public static void LogError(string message) => Log.Error(message);

        public static void StdOut(object sender, CustomDataReceivedEventArgs args) => Log.Information(args.Data);

        public static void StdErr(object sender, CustomDataReceivedEventArgs args) => Log.Warning(args.Data);

        /// <summary>
        /// Writes the text as a log of its own beside the app's log files.
        /// </summary>
        public static string SaveStringAsLog(string text, string name)
        {
            Directory.CreateDirectory(LogFolder);
            string path = Path.Combine(LogFolder, $"{name}-{DateTime.Now:yyyy-MM-dd_HH-mm-ss}.txt");
            File.WriteAllText(path, text ?? "");
            return path;
        }

        public static void DeleteOldLogFiles()
        {
            if (!Directory.Exists(LogFolder)) return;
            foreach (var file in new DirectoryInfo(LogFolder).GetFiles())
            {
                if (file.FullName == LogPath || DateTime.Now - file.LastWriteTime < MaxLogAge) continue;
                try
                {
                    file.Delete();
                }
                catch (IOException e)
                {
                    LogWarning($"Could not delete old log {file.Name}: {e.Message}");
                }
            }
        }
    }
}
