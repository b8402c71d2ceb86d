// Replacement for websocket-sharp (namespace WebSocketSharp), which no registry here serves: the members SolnoDex
// calls, a WebSocket client over System.Net.WebSockets.ClientWebSocket. Every Connect opens a new ClientWebSocket,
// so one WebSocket object can be closed and connected again.
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Net.WebSockets;
using System.Security.Authentication;
using System.Text;
using System.Threading;
using System.Threading.Tasks;

namespace WebSocketSharp
{
    public class WebSocket : IDisposable
    {
        private sealed class Connection
        {
            public ClientWebSocket Socket;
            public Task Loop = Task.CompletedTask;
            public Task Sends = Task.CompletedTask; // ClientWebSocket allows one send at a time: sends are chained
            public volatile bool ClosedByUs;
            public volatile int HandlerThread;      // thread running an event handler of the receive loop, or 0
        }

        private readonly object connectLock = new object();
        private readonly object sync = new object();
        private Connection current;
        private TimeSpan waitTime = TimeSpan.FromSeconds(5);

        public WebSocket(string url)
        {
            if (url == null) throw new ArgumentNullException(nameof(url));
            Url = new Uri(url);
            if (Url.Scheme != "ws" && Url.Scheme != "wss") throw new ArgumentException("The scheme must be ws or wss: " + url, nameof(url));
        }

        public Uri Url { get; }

        /// <summary>
        /// Only the socket state is read here, whereas websocket-sharp's IsAlive sends a ping and
        /// waits for the answer.
        /// </summary>
        public bool IsAlive
        {
            get
            {
                Connection c = current;
                return c != null && c.Socket.State == WebSocketState.Open;
            }
        }

        /// <summary>Headers sent with the next handshake. Headers ClientWebSocket refuses (e.g. User-Agent) are skipped.</summary>
        public IEnumerable<KeyValuePair<string, string>> CustomHeaders { get; set; }

        /// <summary>Kept for callers. ClientWebSocket answers pings itself and never reports them, so no ping message is raised.</summary>
        public bool EmitOnPing { get; set; }

        /// <summary>How long Connect, Close and Send wait.</summary>
        public TimeSpan WaitTime
        {
            get => waitTime;
            set
            {
                if (value <= TimeSpan.Zero) throw new ArgumentOutOfRangeException(nameof(value), "WaitTime must be positive.");
                waitTime = value;
            }
        }

        public Logger Log { get; } = new Logger();

        public ClientSslConfiguration SslConfiguration { get; } = new ClientSslConfiguration();

        public event EventHandler<MessageEventArgs> OnMessage;
        public event EventHandler<ErrorEventArgs> OnError;
        public event EventHandler<CloseEventArgs> OnClose;

        public void Connect()
        {
            lock (connectLock)
            {
                if (IsAlive)
                {
                    Log.Info("The connection to " + Url + " is already open.");
                    return;
                }
                var socket = new ClientWebSocket();
                try
                {
                    ApplyHeaders(socket);
                    if (Url.Scheme == "wss") ApplySslProtocols();
                    Log.Debug("Connecting to " + Url);
                    using (var cts = new CancellationTokenSource(WaitTime))
                        Task.Run(() => socket.ConnectAsync(Url, cts.Token)).GetAwaiter().GetResult();
                }
                catch (Exception ex)
                {
                    socket.Dispose();
                    Fail("An error has occurred during a connect to " + Url + ".", ex);
                    return;
                }
                Log.Info("Connected to " + Url);
                var c = new Connection { Socket = socket };
                lock (sync)
                {
                    current = c;
                    c.Loop = Task.Run(() => ReceiveLoop(c));
                }
            }
        }

        public void ConnectAsync()
        {
            Task.Run(() => Connect());
        }

        public void Close()
        {
            Connection c = Detach();
            if (c != null) CloseConnection(c);
        }

        public void CloseAsync()
        {
            // Detaching at once makes IsAlive false, so a ConnectAsync right after opens a new connection.
            Connection c = Detach();
            if (c != null) Task.Run(() => CloseConnection(c));
        }

        public void Send(string data)
        {
            Task send = StartSend(data);
            if (send != null) FinishSend(send);
        }

        public void SendAsync(string data, Action<bool> completed)
        {
            Task send = StartSend(data);
            if (send == null)
            {
                completed?.Invoke(false);
                return;
            }
            send.ContinueWith(t =>
            {
                bool ok = FinishSend(t);
                try { completed?.Invoke(ok); }
                catch (Exception ex) { Fail("An exception has occurred in the completed callback of SendAsync.", ex); }
            }, TaskScheduler.Default);
        }

        /// <summary>ClientWebSocket cannot send a ping frame (it keeps the connection alive itself), so this only
        /// reports whether the connection is open.</summary>
        public bool Ping()
        {
            return IsAlive;
        }

        void IDisposable.Dispose()
        {
            Close();
        }

        private void ApplyHeaders(ClientWebSocket socket)
        {
            IEnumerable<KeyValuePair<string, string>> headers = CustomHeaders;
            if (headers == null) return;
            foreach (KeyValuePair<string, string> header in headers)
            {
                try
                {
                    socket.Options.SetRequestHeader(header.Key, header.Value);
                }
                catch (Exception ex)
                {
                    Log.Warn("The header " + header.Key + " is refused and not sent: " + ex.Message);
                }
            }
        }

        private void ApplySslProtocols()
        {
            // ClientWebSocket on .NET Framework takes its TLS versions from ServicePointManager, so the wanted
            // versions are added there (process-wide; they are never removed).
            SslProtocols wanted = SslConfiguration.EnabledSslProtocols;
            SecurityProtocolType add = 0;
            if ((wanted & SslProtocols.Tls12) != 0) add |= SecurityProtocolType.Tls12;
            if ((wanted & SslProtocols.Tls11) != 0) add |= SecurityProtocolType.Tls11;
            if ((wanted & SslProtocols.Tls) != 0) add |= SecurityProtocolType.Tls;
            if (add == 0) return;
            try
            {
                ServicePointManager.SecurityProtocol |= add;
            }
            catch (Exception ex)
            {
                Log.Warn("The TLS versions " + wanted + " could not be enabled: " + ex.Message);
            }
        }

        private async Task ReceiveLoop(Connection c)
        {
            ClientWebSocket socket = c.Socket;
            var buffer = new byte[16384];
            var message = new MemoryStream();
            ushort code = 1006; // abnormal closure, unless a close frame arrives
            string reason = "";
            try
            {
                while (true)
                {
                    WebSocketReceiveResult result = await socket.ReceiveAsync(new ArraySegment<byte>(buffer), CancellationToken.None).ConfigureAwait(false);
                    if (result.MessageType == WebSocketMessageType.Close)
                    {
                        code = (ushort)(result.CloseStatus ?? WebSocketCloseStatus.Empty);
                        reason = result.CloseStatusDescription ?? "";
                        if (!c.ClosedByUs && socket.State == WebSocketState.CloseReceived)
                        {
                            // The server started the close: answer it. (Mono may report CloseReceived even
                            // when this side sent its close first, hence ClosedByUs.)
                            Log.Info("The server closes the connection to " + Url + ": " + code + " " + reason);
                            try
                            {
                                using (var cts = new CancellationTokenSource(WaitTime))
                                    await Enqueue(c, () => socket.CloseOutputAsync(WebSocketCloseStatus.NormalClosure, "", cts.Token)).ConfigureAwait(false);
                            }
                            catch (Exception ex)
                            {
                                Log.Debug("Answering the close of " + Url + " failed: " + ex.Message);
                            }
                        }
                        break;
                    }
                    message.Write(buffer, 0, result.Count);
                    if (!result.EndOfMessage) continue;
                    var args = new MessageEventArgs(result.MessageType == WebSocketMessageType.Text, false, message.ToArray());
                    message.SetLength(0);
                    c.HandlerThread = Thread.CurrentThread.ManagedThreadId;
                    try
                    {
                        OnMessage?.Invoke(this, args);
                    }
                    catch (Exception ex)
                    {
                        Fail("An exception has occurred during an OnMessage event.", ex);
                    }
                    finally
                    {
                        c.HandlerThread = 0;
                    }
                }
            }
            catch (Exception ex)
            {
                if (!c.ClosedByUs) Fail("An exception has occurred while receiving from " + Url + ".", ex);
            }
            finally
            {
                lock (sync)
                {
                    if (current == c) current = null;
                }
                Log.Info("The connection to " + Url + " is closed: " + code + " " + reason);
                try
                {
                    OnClose?.Invoke(this, new CloseEventArgs(code, reason));
                }
                catch (Exception ex)
                {
                    Fail("An exception has occurred during an OnClose event.", ex);
                }
                // A close frame may still be on its way out: dispose once the send chain is done.
                _ = c.Sends.ContinueWith(_ => socket.Dispose(), TaskScheduler.Default);
            }
        }

        private Connection Detach()
        {
            lock (sync)
            {
                Connection c = current;
                current = null;
                if (c != null) c.ClosedByUs = true;
                return c;
            }
        }

        private void CloseConnection(Connection c)
        {
            ClientWebSocket socket = c.Socket;
            try
            {
                WebSocketState state = socket.State;
                if (state == WebSocketState.Open || state == WebSocketState.CloseReceived)
                {
                    using (var cts = new CancellationTokenSource(WaitTime))
                    {
                        CancellationToken token = cts.Token;
                        Task close = Enqueue(c, () => socket.CloseOutputAsync(WebSocketCloseStatus.NormalClosure, "", token));
                        if (!close.Wait(WaitTime)) Log.Warn("Sending the close frame to " + Url + " timed out.");
                    }
                }
            }
            catch (Exception ex)
            {
                // Mono's ClientWebSocket may fail the close send after the answer has already arrived; a real lack
                // of answer is handled (and warned about) by AwaitLoop.
                Log.Debug("Sending the close frame to " + Url + " failed: " + (ex.InnerException ?? ex).Message);
            }
            // The receive loop ends on the server's answer and raises OnClose. Inside one of its own handlers it
            // cannot be waited for, so that wait goes to the background.
            if (c.HandlerThread == Thread.CurrentThread.ManagedThreadId)
                Task.Run(() => AwaitLoop(c));
            else
                AwaitLoop(c);
        }

        private void AwaitLoop(Connection c)
        {
            bool ended;
            try { ended = c.Loop.Wait(WaitTime); }
            catch { ended = true; }
            if (ended) return;
            Log.Warn("No close answer from " + Url + " in time; the connection is aborted.");
            try { c.Socket.Abort(); } catch { }
            try { c.Loop.Wait(WaitTime); } catch { }
        }

        private static Task Enqueue(Connection c, Func<Task> operation)
        {
            lock (c)
            {
                // Starts after the previous send whatever its outcome, on the thread that ended it.
                Task next = c.Sends.ContinueWith(_ => operation(), CancellationToken.None, TaskContinuationOptions.ExecuteSynchronously, TaskScheduler.Default).Unwrap();
                c.Sends = next;
                return next;
            }
        }

        private Task StartSend(string data)
        {
            Connection c = current;
            if (c == null || c.Socket.State != WebSocketState.Open)
            {
                Fail("The connection to " + Url + " is not open.", null);
                return null;
            }
            if (data == null)
            {
                Fail("The data to send is null.", new ArgumentNullException(nameof(data)));
                return null;
            }
            var bytes = new ArraySegment<byte>(Encoding.UTF8.GetBytes(data));
            return Enqueue(c, () => c.Socket.SendAsync(bytes, WebSocketMessageType.Text, true, CancellationToken.None));
        }

        private bool FinishSend(Task send)
        {
            try
            {
                if (send.Wait(WaitTime)) return true;
                Fail("Sending to " + Url + " timed out.", new TimeoutException());
            }
            catch (AggregateException ex)
            {
                Fail("An exception has occurred while sending to " + Url + ".", ex.InnerException ?? ex);
            }
            return false;
        }

        private void Fail(string message, Exception exception)
        {
            Log.Error(exception == null ? message : message + " " + exception.Message);
            exception = exception ?? new InvalidOperationException(message);
            try
            {
                OnError?.Invoke(this, new ErrorEventArgs(message, exception));
            }
            catch (Exception ex)
            {
                Log.Error("An exception has occurred during an OnError event: " + ex.Message);
            }
        }
    }

    public class ClientSslConfiguration
    {
        /// <summary>TLS versions for wss connections; applied through ServicePointManager.SecurityProtocol.</summary>
        public SslProtocols EnabledSslProtocols { get; set; } = SslProtocols.None;
    }

    public class MessageEventArgs : EventArgs
    {
        private string data;

        internal MessageEventArgs(bool isText, bool isPing, byte[] rawData)
        {
            IsText = isText;
            IsPing = isPing;
            IsBinary = !isText && !isPing;
            RawData = rawData;
        }

        /// <summary>The message as UTF-8 text (also for binary messages).</summary>
        public string Data => data ?? (data = Encoding.UTF8.GetString(RawData));
        public byte[] RawData { get; }
        public bool IsText { get; }
        public bool IsBinary { get; }
        public bool IsPing { get; }
    }

    public class ErrorEventArgs : EventArgs
    {
        internal ErrorEventArgs(string message, Exception exception)
        {
            Message = message;
            Exception = exception;
        }

        public string Message { get; }
        public Exception Exception { get; }
    }

    public class CloseEventArgs : EventArgs
    {
        internal CloseEventArgs(ushort code, string reason)
        {
            Code = code;
            Reason = reason;
        }

        public ushort Code { get; }
        public string Reason { get; }
    }
}
