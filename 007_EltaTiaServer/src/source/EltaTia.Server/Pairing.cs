/*
 * Declares the server's shared building blocks: the match phases, a clock interface with a real
 * implementation and a hand-advanced one, a log interface with a do-nothing implementation, pause
 * constants for computer players, and ServerOptions with its default limits and timeouts.
 */
using System;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using EltaTia.Core.Data;
using EltaTia.Net.Protocol;

namespace EltaTia.Server
{
    public enum MatchPhase { Lobby, Running, Finished }

    /// <summary>The server's source of the current time.</summary>
    public interface IClock { DateTime UtcNow { get; } }
    public sealed class SystemClock : IClock
    {
        /// <summary>
        /// A single shared instance, since the class holds no state.
        /// </summary>
        public static readonly SystemClock Instance = new SystemClock();
        public DateTime UtcNow => DateTime.UtcNow;
    }
    /// <summary>A clock the tests advance by hand.</summary>
    public sealed class ManualClock : IClock
    {
        public DateTime UtcNow { get; set; } = new DateTime(2026, 10, 14, 12, 0, 0, DateTimeKind.Utc);
        /// <summary>
        /// Adds the given span to the current time; a negative span moves the clock back.
        /// </summary>
        public void Advance(TimeSpan by) { UtcNow += by; }
    }

    /// <summary>Where the server speaks, besides to its clients.</summary>
    public interface IServerLog
    {
        void Info(string line);
        void Error(string line);
    }
    public sealed class NullLog : IServerLog
    {
        /// <summary>
        /// Shared instance that discards every line.
        /// </summary>
        public static readonly NullLog Instance = new NullLog();
        public void Info(string line) { }
        public void Error(string line) { }
    }

    public static class ComputerTiming
    {
        public const double Pause = 0.6;
        public const double QuietPause = 0.15;
    }

    public sealed class ServerOptions
    {
        /// <summary>
        /// Has no default and stays null unless it is set.
        /// </summary>
        public Func<ulong> Seeds;
        public string DownloadUrl;
        public string Build = "dev";
        public bool AllowComputer;
        public bool EnforceLimits = true;
        public int MaxConnections = 200;
        public int MaxMatches = 100;
        public int MaxConnectionsPerAddress = 16;
        public int MaxMessagesPerSecond = 20;
        /// <summary>
        /// HelloTimeout and IdleTimeout share one declaration, at 30 and 15 seconds.
        /// </summary>
        public TimeSpan HelloTimeout = TimeSpan.FromSeconds(30), IdleTimeout = TimeSpan.FromSeconds(15);
        public TimeSpan LobbyExpiry = TimeSpan.FromMinutes(30);
        public int MaxWrongCodesPerMinute = 10;
        /// <summary>
        /// ReconnectWindow and BothAwayTimeout share one declaration, at 120 seconds and 30
        /// minutes.
        /// </summary>
        public TimeSpan ReconnectWindow = TimeSpan.FromSeconds(120), BothAwayTimeout = TimeSpan.FromMinutes(30);
        public TimeSpan FinishedLinger = TimeSpan.FromMinutes(10);
    }
}
