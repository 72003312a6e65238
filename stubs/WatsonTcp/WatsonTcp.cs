// Stand-in for the WatsonTcp library: a small TCP server with the members UnityWindowServer uses.
// Wire format (own to this stand-in): one JSON object per line, UTF-8, '\n'-terminated:
//   {"type":"message"|"request"|"response","id":"<guid; request/response only>","data":"<base64>","metadata":{...}}
// A "request" is answered by a "response" with the same id; a "message" needs no answer.
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using Newtonsoft.Json;

namespace WatsonTcp
{
    public enum Severity { Debug, Info, Warn, Error, Alert, Critical, Emergency }

    public enum DisconnectReason { Normal, Removed, Timeout, Shutdown }

    public class ConnectionEventArgs : EventArgs
    {
        public string IpPort { get; internal set; }
    }

    public class DisconnectionEventArgs : EventArgs
    {
        public string IpPort { get; internal set; }
        public DisconnectReason Reason { get; internal set; }
    }

    public class MessageReceivedEventArgs : EventArgs
    {
        public string IpPort { get; internal set; }
        public byte[] Data { get; internal set; }
        public Dictionary<object, object> Metadata { get; internal set; }
    }

    public class SyncRequest
    {
        public string IpPort { get; internal set; }
        public byte[] Data { get; internal set; }
        public Dictionary<object, object> Metadata { get; internal set; }
    }

    public class SyncResponse
    {
        public byte[] Data { get; }
        public Dictionary<object, object> Metadata { get; }

        /// <summary>
        /// req is ignored here, because Handle matches a reply to its request by the frame id;
        /// WatsonTcp takes the conversation details from req.
        /// </summary>
        public SyncResponse(SyncRequest req, Dictionary<object, object> metadata, string data)
            : this(Encoding.UTF8.GetBytes(data ?? ""), metadata)
        {
        }

        internal SyncResponse(byte[] data, Dictionary<object, object> metadata)
        {
            Data = data;
            Metadata = metadata;
        }
    }

    public class WatsonTcpServerEvents
    {
        public event EventHandler<ConnectionEventArgs> ClientConnected;
        public event EventHandler<DisconnectionEventArgs> ClientDisconnected;
        public event EventHandler<MessageReceivedEventArgs> MessageReceived;
        public event EventHandler ServerStarted;
        public event EventHandler ServerStopped;

        internal void Connected(object s, ConnectionEventArgs e) => ClientConnected?.Invoke(s, e);
        internal void Disconnected(object s, DisconnectionEventArgs e) => ClientDisconnected?.Invoke(s, e);
        internal void Message(object s, MessageReceivedEventArgs e) => MessageReceived?.Invoke(s, e);
        internal void Started(object s) => ServerStarted?.Invoke(s, EventArgs.Empty);
        internal void Stopped(object s) => ServerStopped?.Invoke(s, EventArgs.Empty);
    }

    public class WatsonTcpServerCallbacks
    {
        public Func<SyncRequest, SyncResponse> SyncRequestReceived { get; set; }
    }

    public class WatsonTcpServerSettings
    {
        public Action<Severity, string> Logger { get; set; }
        public bool DebugMessages { get; set; }
    }

    public class WatsonTcpKeepaliveSettings
    {
        public bool EnableTcpKeepAlives { get; set; }
        public int TcpKeepAliveInterval { get; set; } = 5; // seconds between probes
        public int TcpKeepAliveTime { get; set; } = 5; // idle seconds before the first probe
        public int TcpKeepAliveRetryCount { get; set; } = 5; // not settable on .NET Framework; the OS default applies
    }

    public class WatsonTcpServer : IDisposable
    {
        class Frame
        {
            [JsonProperty("type")] public string Type;
            [JsonProperty("id")] public string Id;
            [JsonProperty("data")] public byte[] Data;
            [JsonProperty("metadata")] public Dictionary<object, object> Metadata;
        }

        class Client
        {
            public TcpClient Tcp;
            public StreamWriter Writer;
            public DisconnectReason Reason = DisconnectReason.Normal;
        }

        readonly TcpListener _listener;
        readonly ConcurrentDictionary<string, Client> _clients = new ConcurrentDictionary<string, Client>();
        readonly ConcurrentDictionary<string, TaskCompletionSource<SyncResponse>> _pending =
            new ConcurrentDictionary<string, TaskCompletionSource<SyncResponse>>();

        public WatsonTcpServerEvents Events { get; } = new WatsonTcpServerEvents();
        public WatsonTcpServerCallbacks Callbacks { get; } = new WatsonTcpServerCallbacks();
        public WatsonTcpServerSettings Settings { get; } = new WatsonTcpServerSettings();
        public WatsonTcpKeepaliveSettings Keepalive { get; } = new WatsonTcpKeepaliveSettings();

        public WatsonTcpServer(string ip, int port)
        {
            _listener = new TcpListener(IPAddress.Parse(ip), port);
        }

        public void Start()
        {
            _listener.Start();
            new Thread(AcceptLoop) { IsBackground = true }.Start();
            Log(Severity.Info, "Listening on " + _listener.LocalEndpoint);
            Events.Started(this);
        }

        void AcceptLoop()
        {
            while (true)
            {
                TcpClient tcp;
                try
                {
                    tcp = _listener.AcceptTcpClient();
                }
                catch (Exception)
                {
                    return; // listener stopped
                }

                if (Keepalive.EnableTcpKeepAlives)
                {
                    SetKeepAlive(tcp.Client);
                }

                var client = new Client
                {
                    Tcp = tcp,
                    Writer = new StreamWriter(tcp.GetStream(), new UTF8Encoding(false)) { NewLine = "\n", AutoFlush = true },
                };
                string ipPort = tcp.Client.RemoteEndPoint.ToString();
                _clients[ipPort] = client;
                new Thread(() => ReadLoop(ipPort, client)) { IsBackground = true }.Start();
                // On its own thread, so a handler may call SendAndWait while ReadLoop delivers the answer.
                Task.Run(() => Events.Connected(this, new ConnectionEventArgs { IpPort = ipPort }));
            }
        }

        void SetKeepAlive(Socket socket)
        {
            socket.SetSocketOption(SocketOptionLevel.Socket, SocketOptionName.KeepAlive, true);
            var values = new byte[12]; // on/off, idle time (ms), probe interval (ms)
            BitConverter.GetBytes(1).CopyTo(values, 0);
            BitConverter.GetBytes(Keepalive.TcpKeepAliveTime * 1000).CopyTo(values, 4);
            BitConverter.GetBytes(Keepalive.TcpKeepAliveInterval * 1000).CopyTo(values, 8);
            try
            {
                socket.IOControl(IOControlCode.KeepAliveValues, values, null);
            }
            catch (Exception e)
            {
                Log(Severity.Warn, "Keepalive times not set: " + e.Message);
            }
        }

        void ReadLoop(string ipPort, Client client)
        {
            try
            {
                var reader = new StreamReader(client.Tcp.GetStream(), Encoding.UTF8);
                string line;
                while ((line = reader.ReadLine()) != null)
                {
                    Handle(ipPort, client, JsonConvert.DeserializeObject<Frame>(line));
                }
            }
            catch (IOException e) when (e.InnerException is SocketException se && se.SocketErrorCode == SocketError.TimedOut)
            {
                client.Reason = DisconnectReason.Timeout;
            }
            catch (Exception e)
            {
                Log(Severity.Debug, "Read from " + ipPort + " ended: " + e.Message);
            }

            client.Tcp.Close();
            _clients.TryRemove(ipPort, out _);
            Log(Severity.Info, "Client disconnected: " + ipPort + " (" + client.Reason + ")");
            Events.Disconnected(this, new DisconnectionEventArgs { IpPort = ipPort, Reason = client.Reason });
        }

        void Handle(string ipPort, Client client, Frame frame)
        {
            if (Settings.DebugMessages)
            {
                Log(Severity.Debug, "Received " + frame.Type + " from " + ipPort);
            }

            switch (frame.Type)
            {
                case "message":
                    Events.Message(this, new MessageReceivedEventArgs { IpPort = ipPort, Data = frame.Data, Metadata = frame.Metadata });
                    break;
                case "request":
                    var request = new SyncRequest { IpPort = ipPort, Data = frame.Data, Metadata = frame.Metadata };
                    var response = Callbacks.SyncRequestReceived?.Invoke(request);
                    Write(client, new Frame { Type = "response", Id = frame.Id, Data = response?.Data, Metadata = response?.Metadata });
                    break;
                case "response":
                    if (frame.Id != null && _pending.TryGetValue(frame.Id, out var waiter))
                    {
                        waiter.TrySetResult(new SyncResponse(frame.Data ?? new byte[0], frame.Metadata));
                    }
                    break;
            }
        }

        static void Write(Client client, Frame frame)
        {
            string line = JsonConvert.SerializeObject(frame);
            lock (client.Writer)
            {
                client.Writer.WriteLine(line);
            }
        }

        public SyncResponse SendAndWait(int timeoutMs, string ipPort, string data, Dictionary<object, object> metadata = null)
        {
            var client = _clients[ipPort];
            string id = Guid.NewGuid().ToString();
            var waiter = new TaskCompletionSource<SyncResponse>();
            _pending[id] = waiter;
            try
            {
                Write(client, new Frame { Type = "request", Id = id, Data = Encoding.UTF8.GetBytes(data), Metadata = metadata });
                if (!waiter.Task.Wait(timeoutMs))
                {
                    throw new TimeoutException("No response from " + ipPort + " within " + timeoutMs + " ms.");
                }
                return waiter.Task.Result;
            }
            finally
            {
                _pending.TryRemove(id, out _);
            }
        }

        public bool Send(string ipPort, string data, Dictionary<object, object> metadata = null)
        {
            if (!_clients.TryGetValue(ipPort, out var client))
            {
                return false;
            }

            try
            {
                Write(client, new Frame { Type = "message", Data = Encoding.UTF8.GetBytes(data), Metadata = metadata });
                return true;
            }
            catch (Exception e)
            {
                Log(Severity.Warn, "Send to " + ipPort + " failed: " + e.Message);
                return false;
            }
        }

        public void DisconnectClients() => DropAll(DisconnectReason.Removed);

        void DropAll(DisconnectReason reason)
        {
            foreach (var client in _clients.Values)
            {
                client.Reason = reason;
                client.Tcp.Close();
            }
        }

        public void Dispose()
        {
            _listener.Stop();
            DropAll(DisconnectReason.Shutdown);
            Events.Stopped(this);
        }

        void Log(Severity severity, string message) => Settings.Logger?.Invoke(severity, "[WatsonTcp] " + message);
    }
}
