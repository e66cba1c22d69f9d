using System;

namespace EltaTia.Net.Protocol
{
    /// <summary>
    /// What the other end sent cannot be carried out: a broken frame, an unknown message or a
    /// field of the wrong shape. The link that carried it is no longer trusted.
    /// </summary>
    public sealed class ProtocolException : Exception
    {
        public ProtocolException(string message) : base(message) { }

        public ProtocolException(string message, Exception inner) : base(message, inner) { }
    }
}
