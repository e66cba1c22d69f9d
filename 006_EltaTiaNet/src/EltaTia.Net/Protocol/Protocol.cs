/*
 * Declares the networked protocol's message classes as plain public-field data holders with no
 * behaviour. Each class deriving from the empty abstract Message is a standalone message.
 * LobbySeat, HistoryBatch, MatchSettings and ClockState do not derive from it and appear only as
 * payloads inside other messages. Collections and arrays are created in field initializers, so a
 * new message starts with empty lists and two-entry arrays, while reference fields without
 * initializers start null. Resync bundles a GameStarted, an Update and a list of HistoryBatch into
 * one message.
 */
namespace EltaTia.Net.Protocol
{
    /// <summary>
    /// Empty base type that gives every message a common static type and carries no data of its
    /// own.
    /// </summary>
    public abstract class Message
    {
    }

    public sealed class Hello : Message
    {
        public string Build;
        /// <summary>
        /// Both defaults are read from static values when a Hello is constructed, so it reports
        /// this build's engine version and protocol number unless a caller overwrites them.
        /// </summary>
        public string EngineVersion = EltaTia.Core.GameEngine.Version;
        public int Protocol = ProtocolInfo.Version;
        public string Name;
        public int DataVersion;
        public string DataHash;
    }

    public sealed class DataReady : Message
    {
        public int Version;
    }

    public sealed class CreateMatch : Message
    {
        /// <summary>
        /// Initialized to a new instance so Settings is non-null on a fresh CreateMatch, unlike the
        /// Settings fields of Lobby and GameStarted, which have no initializer and start null.
        /// </summary>
        public MatchSettings Settings = new MatchSettings();
        public string DeckId;
        public string Computer;
        public string ComputerDeckId;
        public string ComputerName;
    }

    public sealed class JoinMatch : Message
    {
        public string Code;
        public string DeckId;
    }

    public sealed class SetReady : Message
    {
        public bool Ready;
    }

    public sealed class Submit : Message
    {
        public int Seq;
        public int Basis;
        public EltaTia.Core.Commands.Command Command;
    }

    public sealed class Reconnect : Message
    {
        public string Token;
    }

    public sealed class Leave : Message
    {
    }

    public sealed class Rematch : Message
    {
        public bool Wanted;
    }

    public sealed class Ping : Message
    {
        public long Time;
    }

    public sealed class Welcome : Message
    {
        public string ServerBuild;
        public int DataVersion;
        public string DataHash;
        public string DownloadUrl;
    }

    public sealed class Rejected : Message
    {
        public RejectReason Reason;
        public bool ServerNewer;
        public string DownloadUrl;
        public string Detail;
    }

    public sealed class Data : Message
    {
        public DataPackage Package;
    }

    public sealed class Seated : Message
    {
        public string Code;
        public string Token;
    }

    public sealed class LobbyRefused : Message
    {
        public LobbyError Error;
        public string Detail;
    }

    public sealed class LobbySeat
    {
        public string Name;
        public bool Ready;
        public bool Connected;
    }

    public sealed class Lobby : Message
    {
        public string Code;
        public MatchSettings Settings;
        /// <summary>
        /// Starts as an empty list rather than null, so code can add seats without allocating one
        /// first.
        /// </summary>
        public System.Collections.Generic.List<LobbySeat> Seats = new System.Collections.Generic.List<LobbySeat>();
        public int You;
    }

    public sealed class GameStarted : Message
    {
        public EltaTia.Core.PlayerId Seat;
        public MatchSettings Settings;
        /// <summary>
        /// Allocated with exactly two entries, the same length as the arrays in RematchState and
        /// ClockState.
        /// </summary>
        public string[] Names = new string[2];
        public int DataVersion;
        public bool AgainstComputer;
    }

    public sealed class Update : Message
    {
        public int Seq;
        public EltaTia.Core.Views.PlayerView View;
        public System.Collections.Generic.List<EltaTia.Core.Events.GameEvent> Events = new System.Collections.Generic.List<EltaTia.Core.Events.GameEvent>();
        public System.Collections.Generic.List<EltaTia.Core.Commands.Command> Legal = new System.Collections.Generic.List<EltaTia.Core.Commands.Command>();
        public ClockState Clock;
        /// <summary>
        /// Maps integer keys to CardId and starts empty, and HistoryBatch carries a map of the same
        /// shape beside its own events.
        /// </summary>
        public System.Collections.Generic.Dictionary<int, EltaTia.Core.CardId> Known = new System.Collections.Generic.Dictionary<int, EltaTia.Core.CardId>();
        /// <summary>
        /// Nullable, so an update can leave Answers unset instead of sending zero.
        /// </summary>
        public int? Answers;
    }

    public sealed class SubmitRejected : Message
    {
        /// <summary>
        /// Has the same name and type as Submit.Seq.
        /// </summary>
        public int Seq;
        public string Code;
    }

    public sealed class Resync : Message
    {
        public GameStarted Game;
        public Update Current;
        /// <summary>
        /// Starts empty, and each HistoryBatch pairs a list of events with its own Known map.
        /// </summary>
        public System.Collections.Generic.List<HistoryBatch> History = new System.Collections.Generic.List<HistoryBatch>();
    }

    public sealed class HistoryBatch
    {
        public System.Collections.Generic.List<EltaTia.Core.Events.GameEvent> Events = new System.Collections.Generic.List<EltaTia.Core.Events.GameEvent>();
        public System.Collections.Generic.Dictionary<int, EltaTia.Core.CardId> Known = new System.Collections.Generic.Dictionary<int, EltaTia.Core.CardId>();
    }

    public sealed class OpponentStatus : Message
    {
        public bool Connected;
        /// <summary>
        /// Nullable, so a status can carry no countdown at all, which differs from a value of zero
        /// seconds.
        /// </summary>
        public int? SecondsLeft;
    }

    public sealed class GameOver : Message
    {
        /// <summary>
        /// Nullable, so a GameOver can be sent with no winner, while Reason and Cause stay separate
        /// enum fields.
        /// </summary>
        public EltaTia.Core.PlayerId? Winner;
        public EltaTia.Core.EndReason Reason;
        public GameOverCause Cause;
    }

    public sealed class RematchState : Message
    {
        public bool[] Wanted = new bool[2];
    }

    public sealed class ServerNotice : Message
    {
        public string Kind;
    }

    public sealed class ErrorMessage : Message
    {
        public string Detail;
    }

    public sealed class Pong : Message
    {
        public long Time;
    }

    public sealed class MatchSettings
    {
        public TimeLimit TimeLimit;
    }

    public sealed class ClockState
    {
        /// <summary>
        /// Nullable: a null Running means no player is marked as running.
        /// </summary>
        public EltaTia.Core.PlayerId? Running;
        public int SecondsLeft;
        public int[] Timeouts = new int[2];
    }
}
