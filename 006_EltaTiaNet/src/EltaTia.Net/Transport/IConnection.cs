using System;

namespace EltaTia.Net.Transport {
    public enum CloseReason {
        /// <summary>We closed it.</summary>
        Closed,
        /// <summary>The other end closed the connection.</summary>
        ClosedByPeer,
        /// <summary>The other end stopped responding.</summary>
        Lost,
        /// <summary>Something exceeded the protocol's limits; the link is unusable.</summary>
        ProtocolError,
        /// <summary>The server is going away.</summary>
        Shutdown
    }

    /// <summary>
    /// One message channel. Every frame carries one application message.
    /// </summary>
    public interface IConnection {
        /// <summary>Where the other end appears to be coming from.</summary>
        string Remote { get; }
        bool IsOpen { get; }

        void Send(byte[] frame);

        /// <summary>Fires once per whole frame.</summary>
        event Action<byte[]>? Received;
        event Action<CloseReason>? Closed;
        void Close(CloseReason reason = CloseReason.Closed);
    }

    public interface IListener : IDisposable {
        event Action<IConnection>? Accepted;
    }
}
