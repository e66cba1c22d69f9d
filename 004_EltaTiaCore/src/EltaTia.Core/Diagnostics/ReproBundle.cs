using System;
using System.Collections.Generic;
using EltaTia.Core.Commands;
using EltaTia.Core.Determinism;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace EltaTia.Core.Diagnostics;

/// <summary>
/// An engine failure, with the reproduction bundle the engine attached.
/// </summary>
public sealed class EngineFailureException : Exception
{
    public ReproBundle Bundle { get; }

    public EngineFailureException(ReproBundle bundle, Exception inner)
        : base("Engine failure (see Bundle for a reproduction): " + inner.Message, inner)
    {
        Bundle = bundle;
    }
}

/// <summary>
/// A game state violated its invariants; carries the list of violations.
/// </summary>
public sealed class InvariantViolationException : Exception
{
    public IReadOnlyList<string> Violations { get; }

    public InvariantViolationException(IReadOnlyList<string> violations)
        : base("Engine invariant violated:\n- " + string.Join("\n- ", violations)) { Violations = violations; }
}

/// <summary>
/// What it takes to reproduce an engine failure: the replay up to the failing command, that command and
/// its player, and the error. Replaying the steps and submitting the command again fails the same way.
/// </summary>
public sealed class ReproBundle
{
    public string EngineVersion { get; }
    /// <summary>The game so far; null for engines that keep no replay (clones, determinized copies).</summary>
    public Replay Replay { get; }
    public PlayerId Player { get; }
    public JObject Command { get; }
    public int TurnNumber { get; }
    public Step Step { get; }
    /// <summary>Exception type and message.</summary>
    public string Error { get; }
    /// <summary>The exception's full text, with its stack trace and inner exceptions.</summary>
    public string Details { get; }

    private ReproBundle(Replay replay, PlayerId player, JObject command, int turnNumber, Step step, Exception error)
    {
        EngineVersion = GameEngine.Version;
        Replay = replay;
        Player = player;
        Command = command;
        TurnNumber = turnNumber;
        Step = step;
        Error = error.GetType().FullName + ": " + error.Message;
        Details = error.ToString();
    }

    public static ReproBundle Create(GameState state, Replay replay, PlayerId player, Command command, Exception error) =>
        new ReproBundle(replay?.Clone(), player, CommandJson.ToJson(command), state.TurnNumber, state.Step, error);

    public string ToJson() => new JObject
    {
        ["engineVersion"] = EngineVersion,
        ["player"] = Player.Index,
        ["command"] = Command,
        ["turn"] = TurnNumber,
        ["step"] = Step.ToString(),
        ["error"] = Error,
        ["details"] = Details,
        ["replay"] = Replay != null ? JObject.Parse(Replay.ToJson()) : null,
    }.ToString(Formatting.Indented);
}
