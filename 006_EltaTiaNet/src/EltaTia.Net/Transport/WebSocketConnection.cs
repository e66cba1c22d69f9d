using System;
using System.IO;
using System.Net.WebSockets;
using System.Threading;
using System.Threading.Tasks;

namespace EltaTia.Net.Transport
{
    /// <summary>
    /// One WebSocket link; every binary message is one frame. Reading starts when the first
    /// <see cref="Received"/> handler is added, and frames and <see cref="Closed"/> are raised on
    /// the link's own task, so the owner takes them under its lock or queues them for its tick.
    /// Sends are queued and go out in order without blocking the caller.
    /// </summary>
    public sealed class WebSocketConnection : IConnection
    {
        /// <summary>How long a close waits for the other end's answer before the link is cut.</summary>
        private static readonly TimeSpan CloseWait = TimeSpan.FromSeconds(5);

        private readonly WebSocket _socket;
        private readonly int _maxBytes;
        private readonly IDisposable _underlying;
        private readonly object _gate = new object();
        private Task _sending = Task.CompletedTask;
        private Task _reading = Task.CompletedTask;
        private Action<byte[]> _received;
        private int _started, _closed;

        public string Remote { get; }
        public bool IsOpen => Volatile.Read(ref _closed) == 0;

        public event Action<byte[]>? Received
        {
            add
            {
                _received += value;
                if (Interlocked.Exchange(ref _started, 1) == 0) _reading = Task.Run(ReadLoop);
            }
            remove => _received -= value;
        }

        public event Action<CloseReason>? Closed;

        internal WebSocketConnection(WebSocket socket, string remote, int maxBytes, IDisposable underlying = null)
        {
            _socket = socket;
            Remote = remote;
            _maxBytes = maxBytes;
            _underlying = underlying;
        }

        /// <summary>
        /// Opens a link to a listener (<c>ws://host:port/ws</c>) that refuses incoming frames over
        /// <paramref name="maxBytes"/>. Fails with a WebSocketException, or an
        /// OperationCanceledException when <paramref name="timeout"/> passes first.
        /// </summary>
        public static async Task<WebSocketConnection> ConnectAsync(Uri uri, int maxBytes, TimeSpan timeout)
        {
            var socket = new ClientWebSocket();
            try
            {
                using (var cancel = new CancellationTokenSource(timeout))
                    await socket.ConnectAsync(uri, cancel.Token).ConfigureAwait(false);
            }
            catch
            {
                socket.Dispose();
                throw;
            }
            return new WebSocketConnection(socket, uri.Host + ":" + uri.Port, maxBytes);
        }

        public void Send(byte[] frame)
        {
            if (IsOpen) Queue(() => _socket.SendAsync(new ArraySegment<byte>(frame), WebSocketMessageType.Binary, true, CancellationToken.None));
        }

        public void Close(CloseReason reason = CloseReason.Closed) => Shut(reason, reason.ToString());

        private void Shut(CloseReason reason, string why)
        {
            if (!Ended(reason)) return;
            WebSocketCloseStatus status = reason == CloseReason.Shutdown ? WebSocketCloseStatus.EndpointUnavailable
                : reason == CloseReason.ProtocolError ? WebSocketCloseStatus.ProtocolError
                : WebSocketCloseStatus.NormalClosure;
            Queue(async () =>
            {
                await _socket.CloseOutputAsync(status, why, CancellationToken.None).ConfigureAwait(false);
                await Task.WhenAny(_reading, Task.Delay(CloseWait)).ConfigureAwait(false);
                Dispose();
            });
        }

        private bool Ended(CloseReason reason)
        {
            if (Interlocked.Exchange(ref _closed, 1) != 0) return false;
            Closed?.Invoke(reason);
            return true;
        }

        /// <summary>Runs socket writes one after another; a failed write means the link is lost.</summary>
        private void Queue(Func<Task> write)
        {
            lock (_gate)
            {
                _sending = _sending.ContinueWith(async _ =>
                {
                    try
                    {
                        await write().ConfigureAwait(false);
                    }
                    catch (Exception e) when (e is WebSocketException || e is IOException || e is ObjectDisposedException || e is InvalidOperationException)
                    {
                        Ended(CloseReason.Lost);
                        Dispose();
                    }
                }, TaskScheduler.Default).Unwrap();
            }
        }

        private async Task ReadLoop()
        {
            var buffer = new byte[16 * 1024];
            var message = new MemoryStream();
            try
            {
                while (true)
                {
                    WebSocketReceiveResult r = await _socket.ReceiveAsync(new ArraySegment<byte>(buffer), CancellationToken.None).ConfigureAwait(false);
                    if (r.MessageType == WebSocketMessageType.Close)
                    {
                        // The other end closed; answer it unless this end began the close.
                        Shut(r.CloseStatus == WebSocketCloseStatus.NormalClosure ? CloseReason.ClosedByPeer
                            : r.CloseStatus == WebSocketCloseStatus.EndpointUnavailable ? CloseReason.Shutdown
                            : CloseReason.ProtocolError, "");
                        return;
                    }
                    if (!IsOpen) continue;
                    if (r.MessageType != WebSocketMessageType.Binary)
                    {
                        Shut(CloseReason.ProtocolError, "frames are binary messages.");
                        continue;
                    }
                    if (message.Length + r.Count > _maxBytes)
                    {
                        Shut(CloseReason.ProtocolError, "frame larger than " + _maxBytes + " bytes.");
                        continue;
                    }
                    message.Write(buffer, 0, r.Count);
                    if (!r.EndOfMessage) continue;
                    byte[] frame = message.ToArray();
                    message.SetLength(0);
                    _received?.Invoke(frame);
                }
            }
            catch (Exception e) when (e is WebSocketException || e is IOException || e is ObjectDisposedException || e is OperationCanceledException)
            {
                if (Ended(CloseReason.Lost)) Dispose();
            }
        }

        private void Dispose()
        {
            _socket.Dispose();
            _underlying?.Dispose();
        }
    }
}
