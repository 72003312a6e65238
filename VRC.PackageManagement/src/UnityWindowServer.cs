/*
 * Runs a WatsonTcp server on the loopback address that open Unity editor projects connect to, and
 * keeps a map from each project's name to its ip:port. When a client connects, the server asks for
 * its project name with a synchronous request, records it and raises OnProjectConnected. A
 * disconnect removes the entry and raises the event with isConnected false. SendMessage pushes
 * text to every recorded project. If something already answers on the port, the constructor leaves
 * the server unset, so no events fire and Dispose does nothing.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using Serilog;
using UnityEngine;
using WatsonTcp;
using System.Text;
using System.Net;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using VRC.PackageManagement.Core;
using static VRC.Core.UpdateDelegator;
using Debug = UnityEngine.Debug;
using Encoding = System.Text.Encoding;

namespace VRC.PackageManagement
{
    public class UnityWindowServer
    {
        public class ProjectConnectedResult: EventArgs
        {
            /// <summary>
            /// True for a connect report, false for a disconnect.
            /// </summary>
            public bool isConnected;
            public string projectName;

            public ProjectConnectedResult(bool isConnected, string projectName)
            {
                this.isConnected = isConnected;
                this.projectName = projectName;
            }
        }

        /// <summary>
        /// Keyed by project name; a second client that reports a name already mapped takes its
        /// place. Shared with the server's threads, so it is a concurrent map.
        /// </summary>
        ConcurrentDictionary<string, string> _unityProjectClients = new ConcurrentDictionary<string, string>(); // <projectName, ipPort>
        readonly bool _DebugMessages = false;

        // Server configuration
        WatsonTcpServer _server;
        int _serverPort;
        public const int DEFAULT_PORT = 10101;

        bool _enableLogging = false;

        // Other classes can subscribe to this to get notified when a project connects / disconnects.
        public Action<ProjectConnectedResult> OnProjectConnected;

        public UnityWindowServer(int serverPort = DEFAULT_PORT)
        {
            // Loopback only connects to the local machine.
            string host = IPAddress.Loopback.ToString();

            // A connection that succeeds within three seconds means another process already
            // listens on this port, so this instance stays without a server.
            if (IsPortTaken(host, serverPort, TimeSpan.FromSeconds(3)))
            {
                return;
            }

            try
            {
                // Errors during setup or start are only logged, and the constructor still
                // completes.
                _server = new WatsonTcpServer(host, serverPort);

                _server.Events.ClientConnected += ClientConnected;
                _server.Events.ClientDisconnected += ClientDisconnected;
                _server.Events.MessageReceived += MessageReceived;
                _server.Events.ServerStarted += ServerStarted;
                _server.Events.ServerStopped += ServerStopped;

                _server.Callbacks.SyncRequestReceived = SyncRequestReceived;
                _server.Settings.Logger = Logger;
                _server.Settings.DebugMessages = _DebugMessages;

                // With a one-second keepalive time and interval and three retries, an unresponsive
                // editor is dropped within a few seconds and reported as disconnected.
                _server.Keepalive.EnableTcpKeepAlives = true;
                _server.Keepalive.TcpKeepAliveInterval = 1; // seconds to wait before sending subsequent keepalive
                _server.Keepalive.TcpKeepAliveTime = 1; // seconds to wait before sending a keepalive
                _server.Keepalive.TcpKeepAliveRetryCount = 3; // number of failed keepalive probes before terminating connection
                
                _server.Start();
            }
            catch (Exception e)
            {
                VRCLogger.LogError(e.ToString());
            }
        }

        private void ClientConnected(object sender, ConnectionEventArgs args)
        {
            Logger(Severity.Info, "Client connected: " + args.IpPort);

            int timeout = 5000; // in milliseconds
            var syncRequest = new Dictionary<object, object>() {
                    { "command", "RPC" },
                };
            try
            {
                // Blocks this connection callback for up to 5000 ms while the client answers with
                // its project name as UTF-8 bytes.
                var res = _server.SendAndWait(timeout, args.IpPort, "GetUnityProjectName", syncRequest);
                string projectName = Encoding.UTF8.GetString(res.Data);
                // An empty answer is not registered, so that client is never reported as connected
                // or disconnected.
                if (projectName.Length > 0)
                {
                    _unityProjectClients[projectName] = args.IpPort;
                    OnProjectConnected?.Invoke(new ProjectConnectedResult(true, projectName));
                    Logger(Severity.Info, "Found project " + projectName + " at " + args.IpPort);
                }
                else
                {
                    Debug.LogWarning("Couldn't get project name from " + args.IpPort);
                }
            }
            catch (TimeoutException)
            {
                // On timeout the client stays connected but unregistered; other exceptions from
                // SendAndWait are not caught here.
                Logger(Severity.Error, "Too slow...");
            }
        }

        private void ClientDisconnected(object sender, DisconnectionEventArgs args)
        {
            // Reverse lookup from ip:port to project name; null means the client was never
            // registered, so no event is raised, though the disconnect is still logged.
            var unityProject = _unityProjectClients.FindFirstKeyByValue(args.IpPort);
            if (unityProject != null)
            {
                _unityProjectClients.TryRemove(unityProject, out _);
                OnProjectConnected?.Invoke(new ProjectConnectedResult(false, unityProject));
            }
            Logger(Severity.Info, "Client with project " + unityProject + " disconnected: " + args.IpPort + ": " + args.Reason.ToString());
        }

        private void MessageReceived(object sender, MessageReceivedEventArgs args)
        {
            // Incoming messages are only logged; nothing is stored or answered.
            Console.Write("Message from " + args.IpPort + ": ");
            if (args.Data != null)
                Logger(Severity.Info, Encoding.UTF8.GetString(args.Data));
            else
                Logger(Severity.Warn, "[null]");

            if (args.Metadata != null && args.Metadata.Count > 0)
            {
                Logger(Severity.Info, "Metadata:");
                foreach (KeyValuePair<object, object> curr in args.Metadata)
                {
                    Logger(Severity.Info, "  " + curr.Key + ": " + curr.Value);
                }
            }
        }

        private void ServerStarted(object sender, EventArgs args)
        {
            Logger(Severity.Info, "Server started");
        }

        private void ServerStopped(object sender, EventArgs args)
        {
            Logger(Severity.Info, "Server stopped");
        }

        private SyncResponse SyncRequestReceived(SyncRequest req)
        {
            Logger(Severity.Info, "Synchronous request received from " + req.IpPort + ": ");
            if (req.Data != null)
                Logger(Severity.Info, Encoding.UTF8.GetString(req.Data));
            else
                Logger(Severity.Warn, "[null]");

            if (req.Metadata != null && req.Metadata.Count > 0)
            {
                Logger(Severity.Info, "Metadata:");
                foreach (KeyValuePair<object, object> curr in req.Metadata)
                {
                    Logger(Severity.Info, "  " + curr.Key + ": " + curr.Value);
                }
            }

            // Every synchronous request gets the same fixed metadata and text reply, whatever it
            // contained.
            var metadata = new Dictionary<object, object>() {
                    { "foo", "bar" },
                    { "bar", "baz" }
                };

            Logger(Severity.Info, "Sending synchronous response");
            return new SyncResponse(
                req,
                metadata,
                "Here is your response!");
        }

        private void Send()
        {
            // Sends the fixed text to each registered client; a failure for one is logged and the
            // loop goes on.
            foreach (var unityProject in _unityProjectClients.Values)
            {
                if (!_server.Send(unityProject, "userInput"))
                    Logger(Severity.Warn, "Could not send to " + unityProject);
            }
        }

        public void SendMessage(string message)
        {
            // Every message carries this command entry as metadata along with the text.
            Dictionary<object, object> options = new Dictionary<object, object>
            {
                {"command", "and-conquer"}
            };

            // Iterates the concurrent map's values, so projects that connect or leave during the
            // loop cannot break it.
            foreach (var unityProject in _unityProjectClients.Values)
            {
                if (!_server.Send(unityProject, message, options))
                    Logger(Severity.Warn, "Could not send to " + unityProject);
            }
        }

        public void Dispose()
        {
            // _server is null when the port was taken or construction failed early.
            if (_server != null)
            {
                _server.DisconnectClients();
                _server.Dispose();
            }
        }

        private void Logger(Severity sev, string msg)
        {
            // _enableLogging starts false and nothing in this class sets it, so with that value
            // every Logger call returns here.
            if (!_enableLogging)
                return;

            // Maps WatsonTcp severities to three VRCLogger levels and passes each call to Dispatch
            // instead of logging directly; any other severity is dropped.
            switch (sev)
            {
                case Severity.Warn:
                    Dispatch(() => VRCLogger.LogWarning(msg));
                    break;
                case Severity.Error:
                case Severity.Alert:
                case Severity.Critical:
                case Severity.Emergency:
                    Dispatch(() => VRCLogger.LogError(msg));
                    break;
                case Severity.Debug:
                case Severity.Info:
                    Dispatch(() => VRCLogger.LogInfo(msg));
                    break;
                default:
                    return;
            }
        }

        // Checks whether another server is already listening on this port.
        private static bool IsPortTaken(string host, int port, TimeSpan timeout)
        {
            try
            {
                using (var client = new TcpClient())
                {
                    // BeginConnect plus a bounded wait gives the check a timeout that a plain
                    // Connect lacks.
                    var result = client.BeginConnect(host, port, null, null);

                    bool success = result.AsyncWaitHandle.WaitOne(timeout);
                    // A refused connection makes EndConnect throw, and the catch turns that into
                    // false.
                    client.EndConnect(result);
                    return success;
                }
            }
            catch
            {
                return false;
            }
        }
    }
}
