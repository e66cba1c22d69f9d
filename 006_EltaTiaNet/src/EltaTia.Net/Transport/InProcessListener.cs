using System;
using System.Threading;
using EltaTia.Net.Protocol;

namespace EltaTia.Net.Transport
{
    /// <summary>
    /// A listener inside this process: <see cref="Connect"/> makes a connected pair with no
    /// socket between. A frame sent on one end is raised as <c>Received</c> on the other at
    /// once, on the sender's thread; the size limits are those of the WebSocket links.
    /// </summary>
    public sealed class InProcessListener : IListener
    {
        public event Action<IConnection>? Accepted;

        /// <summary>
        /// Raises <see cref="Accepted"/> with the listening end, whose <c>Remote</c> is
        /// <paramref name="remote"/>, and returns the caller's end.
        /// </summary>
        public IConnection Connect(string remote)
        {
            var caller = new End("in-process", ProtocolInfo.MaxServerMessage);
            var listening = new End(remote, ProtocolInfo.MaxClientMessage);
            caller.Peer = listening;
            listening.Peer = caller;
            Accepted?.Invoke(listening);
            return caller;
        }

        public void Dispose() { }

        private sealed class End : IConnection
        {
            private readonly int _maxBytes;
            private int _closed;
            internal End Peer;

            public string Remote { get; }
            public bool IsOpen => Volatile.Read(ref _closed) == 0;

            public event Action<byte[]>? Received;
            public event Action<CloseReason>? Closed;

            public End(string remote, int maxBytes)
            {
                Remote = remote;
                _maxBytes = maxBytes;
            }

            public void Send(byte[] frame)
            {
                if (IsOpen) Peer.Deliver(frame);
            }

            private void Deliver(byte[] frame)
            {
                if (!IsOpen) return;
                if (frame.Length > _maxBytes) Close(CloseReason.ProtocolError);
                else Received?.Invoke(frame);
            }

            public void Close(CloseReason reason = CloseReason.Closed)
            {
                if (Ended(reason)) Peer.Ended(reason == CloseReason.Closed ? CloseReason.ClosedByPeer : reason);
            }

            private bool Ended(CloseReason reason)
            {
                if (Interlocked.Exchange(ref _closed, 1) != 0) return false;
                Closed?.Invoke(reason);
                return true;
            }
        }
    }
}
