// Stand-in for Serilog.Sinks.Unity3D: a Serilog sink that writes each event through the engine's Debug.Log, and
// raises UnityLogEventHandler with the rendered message.
using System;
using Serilog.Core;
using Serilog.Events;
using UnityEngine;

namespace Serilog.Sinks.Unity3D
{
    public class Unity3DLogEventSink : ILogEventSink
    {
        public static event EventHandler<string> UnityLogEventHandler;

        public void Emit(LogEvent logEvent)
        {
            string message = logEvent.RenderMessage();
            if (logEvent.Exception != null) message += Environment.NewLine + logEvent.Exception;

            if (logEvent.Level >= LogEventLevel.Error) Debug.LogError(message);
            else if (logEvent.Level == LogEventLevel.Warning) Debug.LogWarning(message);
            else Debug.Log(message);

            UnityLogEventHandler?.Invoke(this, message);
        }
    }
}
