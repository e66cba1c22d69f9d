using System;
using EltaTia.Core;
using EltaTia.Core.Events;
using EltaTia.Core.Views;
using EltaTia.Core.Commands;

namespace EltaTia.Net.Protocol {
    /// <summary>
    /// What two ends share so they can know whether they are talking the same game.
    /// </summary>
    public static class ProtocolInfo {
        /// <summary>Bumped whenever a message's meaning changes.</summary>
        public const int Version = 1;

        /// <summary>Largest message the server accepts (a client's message).</summary>
        public const int MaxClientMessage = 64 * 1024;

        /// <summary>Largest message a client accepts (a server's message).</summary>
        public const int MaxServerMessage = 8 * 1024 * 1024;
    }

    public enum LobbyError {
        UnknownCode, MatchFull, InvalidDeck, NotInLobby, TooManyAttempts,
        AlreadySeated, Closed, NoComputer, ServerFull
    }
    public enum RejectReason { VersionMismatch, ServerFull, Banned, Maintenance, BadHello }
    public enum GameOverCause { Rules, Disconnected, Absent, ServerUpdate, BothAway, Error }
    public enum TimeLimit {
        /// <summary>No clock at all.</summary>
        Off,

        /// <summary>A clock on every decision.</summary>
        Normal
    }
}
