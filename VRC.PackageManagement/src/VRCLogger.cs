using Serilog;
using Serilog.Sinks.Unity3D;
using VRC.PackageManagement.Core;

namespace VRC.PackageManagement
{
    /// <summary>
    /// The app's face of VRCLibLogger: both write to the same log.
    /// </summary>
    public static class VRCLogger
    {
        /// <summary>
        /// This run's log file.
        /// </summary>
        public static string LogPath => VRCLibLogger.LogPath;

        public static void LogInfo(string message) => VRCLibLogger.LogInfo(message);

        public static void LogWarning(string message) => VRCLibLogger.LogWarning(message);

        public static void LogError(string message) => VRCLibLogger.LogError(message);

        /// <summary>
        /// From here on every log line, the core library's included, goes to the log file, to the engine's log
        /// (which is the console here) through Unity3DLogEventSink, and to the given field.
        /// </summary>
        public static void SetupUnityLogsAndField(TextFieldController field)
        {
            VRCLibLogger.Configure(new LoggerConfiguration().WriteTo.Sink(new Unity3DLogEventSink()).WriteTo.Sink(field));
        }
    }
}
